/*
 * Runs the TPPy3Host host as its own dotnet process and talks to it over a named pipe. Exec and
 * eval requests are answered with pickled results, a failed eval does not stop the host, and bad
 * start arguments end it with their ProcessResult code.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.IO.Pipes;
using System.Text;
using TPPy3Host;
using Xunit;

namespace Tests;

// TPPy3Host started as Py3Context.New starts it: python folder, deployment root, device folder, pipe name.
public class Py3HostTests
{
	static Process Start(string dir, params string[] args)
	{
		// Output and error are redirected and read asynchronously so the child cannot block on a
		// full buffer.
		var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
		start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TPPy3Host.dll"));
		foreach (string arg in args) { start.ArgumentList.Add(arg); }
		var process = Process.Start(start);
		process.BeginOutputReadLine();
		process.BeginErrorReadLine();
		return process;
	}

	static string Folder(params string[] parts)
	{
		string dir = Path.Combine([Path.GetTempPath(), .. parts]);
		Directory.CreateDirectory(dir);
		return dir;
	}

	// a python folder holding one pure-Python wheel, a device folder holding a module, and a host serving them over a
	// connected pipe
	static async Task<(Process, NamedPipeClientStream)> Serve()
	{
		// New GUIDs for the folder and the pipe keep tests running in parallel apart.
		string root = Folder("py3host", Guid.NewGuid().ToString()), pipe = Guid.NewGuid().ToString();
		using (var wheel = ZipFile.Open(Path.Combine(Folder(root, "py3"), "tpmod-1.0-py3-none-any.whl"), ZipArchiveMode.Create))
		using (var writer = new StreamWriter(wheel.CreateEntry("tpmod.py").Open()))
		{
			writer.Write("VALUE = 40\n");
		}
		File.WriteAllText(Path.Combine(Folder(root, "device"), "devmod.py"), "OFFSET = 1\n");
		// The host gets its arguments in this order: python folder, deployment root, device
		// folder, pipe name.
		var process = Start(root, Path.Combine(root, "py3"), Path.Combine(root, "py3_deploy"), Path.Combine(root, "device"), pipe);
		var client = new NamedPipeClientStream(".", pipe, PipeDirection.InOut);
		// Waits up to 30 seconds for the host to open its end of the pipe.
		await client.ConnectAsync(30000);
		return (process, client);
	}

	// the client's side of Py3Context.Exec/Eval: a 4-byte little-endian length, top bit set for an eval, then UTF-8 code
	static async Task<byte[]> Send(Stream client, string code, bool eval)
	{
		byte[] bytes = Encoding.UTF8.GetBytes(code);
		// For "x + 1" (5 bytes, eval) the prefix is 5 | int.MinValue = 0x80000005. An exec expects
		// no reply.
		await client.WriteAsync(BitConverter.GetBytes(bytes.Length | (eval ? int.MinValue : 0)).Concat(bytes).ToArray());
		if (!eval) { return null; }
		byte[] length = new byte[4];
		await client.ReadExactlyAsync(length);
		// A zero length gives an empty reply.
		byte[] reply = new byte[BitConverter.ToInt32(length)];
		await client.ReadExactlyAsync(reply);
		return reply;
	}

	[Fact]
	public async Task ExecThenEvalAnswersThePickledResultAndEndsWhenTheClientLeaves()
	{
		var (process, client) = await Serve();
		// tpmod comes from the wheel and devmod from the device folder, so x = 40 + 1 = 41 and the
		// eval of x + 1 answers 42.
		await Send(client, "import tpmod, devmod\nx = tpmod.VALUE + devmod.OFFSET", false);
		// pickle.dumps(42, protocol=2): PROTO 2, BININT1 42, STOP
		Assert.Equal(new byte[] { 0x80, 2, (byte)'K', 42, (byte)'.' }, await Send(client, "x + 1", true));
		// Closing the client ends the host's session; it then exits with code 0.
		client.Dispose();
		Assert.True(process.WaitForExit(10000));
		Assert.Equal(0, process.ExitCode);
	}

	[Fact]
	public async Task FailingEvalAnswersZeroLengthAndTheNextIsServed()
	{
		var (process, client) = await Serve();
		// The failed eval is answered with a zero length, and the same connection serves the next
		// request.
		Assert.Empty(await Send(client, "undefined_name", true));
		// pickle.dumps('hi', protocol=2): PROTO 2, BINUNICODE len 2 'hi', BINPUT 0, STOP
		Assert.Equal(new byte[] { 0x80, 2, (byte)'X', 2, 0, 0, 0, (byte)'h', (byte)'i', (byte)'q', 0, (byte)'.' },
			await Send(client, "'h' + 'i'", true));
		client.Dispose();
		process.WaitForExit(10000);
	}

	[Theory]
	[InlineData(3, false, false, ProcessResult.NOT_ENOUGH_ARGUMENTS)]
	[InlineData(4, true, false, ProcessResult.PATH_NOT_FOUND_SOURCE)]
	[InlineData(4, false, true, ProcessResult.PATH_NOT_FOUND_DEVICE)]
	public void BadArgumentsExitWithTheirResult(int count, bool noPython, bool noDevice, ProcessResult expected)
	{
		string root = Folder("py3host", Guid.NewGuid().ToString());
		// args[..count] keeps the first count arguments, so with 3 the pipe name is missing. A
		// missing folder stands in for the python or device folder.
		string[] args = [noPython ? Path.Combine(root, "none") : root, root, noDevice ? Path.Combine(root, "none") : root, Guid.NewGuid().ToString()];
		using var process = Start(root, args[..count]);
		Assert.True(process.WaitForExit(30000));
		// Only the low byte of the exit code is compared.
		Assert.Equal((byte)expected, (byte)process.ExitCode);
	}
}
