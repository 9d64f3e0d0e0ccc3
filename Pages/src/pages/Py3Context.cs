/*
 * Runs Python 3 code for a device in a separate TPPy3Host.exe process. New starts the host with
 * the data, deploy and device directories and a fresh GUID, then connects as a client to the named
 * pipe called by that GUID. Exec and Eval each send one frame: a 4-byte length followed by UTF-8
 * code. Eval also marks the frame and reads back a length-prefixed reply. Dispose kills the host
 * and closes the pipe.
 */
#nullable enable

using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;

namespace Pages;

internal record Py3Context(NamedPipeClientStream Client, Guid PipeGuid, Process Process) : IDisposable
{
	private static readonly UTF8Encoding UTF8NoBom = new(false);

	private bool disposedValue;

	internal async Task Exec(string code)
	{
		int byteCount = UTF8NoBom.GetByteCount(code);
		var buffer = new byte[byteCount + 4];
		UTF8NoBom.TryGetBytes(code, buffer.AsSpan().Slice(4), out _);
		// BitConverter writes in machine byte order. For 10 bytes of code on a little-endian
		// machine, the prefix is 0A 00 00 00.
		BitConverter.TryWriteBytes(buffer.AsSpan()[..4], byteCount);
		await Client.WriteAsync(buffer[..(byteCount + 4)]);
	}

	internal async Task<byte[]> Eval(string code)
	{
		int byteCount = UTF8NoBom.GetByteCount(code);
		var buffer = new byte[byteCount + 4];
		UTF8NoBom.TryGetBytes(code, buffer.AsSpan().Slice(4), out _);
		BitConverter.TryWriteBytes(buffer.AsSpan()[..4], byteCount);
		// On little-endian hardware byte 3 is the high byte of the length, so setting 0x80 turns
		// the 10-byte prefix into 0A 00 00 80. This flag tells the host to reply.
		buffer[3] |= 0x80;
		await Client.WriteAsync(buffer[..(byteCount + 4)]);
		await Client.ReadExactlyAsync(buffer.AsMemory()[..4]);
		// The reply uses the same format: a 4-byte length, then exactly that many payload bytes.
		byteCount = BitConverter.ToInt32(buffer.AsSpan()[..4]);
		buffer = new byte[byteCount];
		await Client.ReadExactlyAsync(buffer.AsMemory());
		return buffer;
	}

	internal static async Task<Py3Context> New(Device device)
	{
		string DeviceDir = device.DeviceInfo.DeviceDirectory;
		var PipeGuid = Guid.NewGuid();

		var startInfo = new ProcessStartInfo("TPPy3Host.exe")
		{
			UseShellExecute = false,
			WindowStyle = ProcessWindowStyle.Normal,
			CreateNoWindow = false,
			WorkingDirectory = FilePaths.AppDir
		};
		startInfo.ArgumentList.Add(FilePaths.Py3DataDir);
		startInfo.ArgumentList.Add(FilePaths.Py3DeployDir);
		startInfo.ArgumentList.Add(DeviceDir);
		startInfo.ArgumentList.Add(PipeGuid.ToString());

		var py3host = new Process() { StartInfo = startInfo };

		py3host.Start();

		var client = new NamedPipeClientStream(".", PipeGuid.ToString(), PipeDirection.InOut);
		// Waits until the started host has created a pipe with the GUID name.
		await client.ConnectAsync();

		return new(client, PipeGuid, py3host);
	}

	#region IDisposable
	protected virtual void Dispose(bool disposing)
	{
		if (!disposedValue)
		{
			if (disposing)
			{
				// Kill(true) also ends any child processes of the host.
				if (!Process.HasExited)
					Process?.Kill(true);
				Process?.Dispose();
				Client?.Close();
				Client?.Dispose();
			}
			disposedValue = true;
		}
	}


	public void Dispose()
	{
		// Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
		Dispose(disposing: true);
		GC.SuppressFinalize(this);
	}
	#endregion

}
#nullable restore
