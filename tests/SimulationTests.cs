/*
 * Opens the Simulation interface and checks that a three-address SPI write or read answers OK with
 * all three addresses processed.
 */
using USBIO;
using Xunit;

namespace Tests;

public class SimulationTests
{
	[Theory]
	[InlineData(MessageCommand.PROTOCOL_WRITE)]
	[InlineData(MessageCommand.PROTOCOL_READ)]
	public void RegisterTransferAnswersOkWithEveryAddressProcessed(MessageCommand command)
	{
		Assert.Equal(ReturnStatus.OK, Simulation.Simulation.Open("", out var ci).Status);
		var m = new RegisterIOMessage(1, command, IOProtocol.SPI, 0, 0, [1, 2, 3], new ulong[3]);
		Assert.Equal(ReturnStatus.OK, ci.Dispatch(m).Status);
		Assert.Equal(3u, m.Processed);
	}
}
