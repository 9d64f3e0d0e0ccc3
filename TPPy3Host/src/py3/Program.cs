/*
 * Hosts an embedded CPython runtime and serves it over a named pipe: Main checks four arguments,
 * EnsurePy3EnvExists deploys and starts Python and defines a pickling helper in a shared scope,
 * and ServePython then runs each received UTF-8 script in that scope. Each request has a 4-byte
 * header whose top bit selects exec (no reply) or eval (a reply). An eval reply is a pickled
 * result with a length prefix, or four zero bytes on failure. Setup and connection failures end
 * the process with a ProcessResult exit code.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Pipes;
using System.Threading.Tasks;
using System.Diagnostics;
using System.IO;

using Python.Runtime;
using Python.Deployment;

namespace TPPy3Host
{
	/// <summary>
	/// Process exit codes passed to Environment.Exit; every failure code is negative.
	/// </summary>
	public enum ProcessResult
	{
		SUCCESS = 0,
		NOT_ENOUGH_ARGUMENTS = -1,
		PATH_NOT_FOUND_SOURCE = -2,
		PATH_NOT_FOUND_DEPLOYMENT = -3,
		PATH_NOT_FOUND_DEVICE = -4,
		ENVIRONMENT_SETUP_FAILED = -5,
		CLIENT_DID_NOT_CONNECT = -6
	}

	public class Program
	{
		/// <summary>
		/// Decodes the incoming script bytes; the false argument means no byte order mark is
		/// emitted.
		/// </summary>
		private static readonly UTF8Encoding UTF8NoBom = new (false);
		/// <summary>
		/// Names both the deployment subfolder under deploymentRoot and the zip file looked for in
		/// pythonPath.
		/// </summary>
		private const string PY_VERSION = "python-3.15.2-embed-amd64";

		public static async Task<int> Main(string[] args)
		{
			Trace.Listeners.Add(new TextWriterTraceListener(Path.Combine(Environment.CurrentDirectory, "py3.log")));
			Trace.Listeners.Add(new ConsoleTraceListener());
			// AutoFlush writes each entry as it is logged, so messages survive the
			// Environment.Exit calls below.
			Trace.AutoFlush = true;
			// Any argument count other than exactly four exits, including too many.
			if (args.Length != 4) { Environment.Exit((int)ProcessResult.NOT_ENOUGH_ARGUMENTS); }

			string pythonPath = args[0], deploymentRoot = args[1], devicePath = args[2], pipeGuid = args[3];
			// deploymentRoot is not checked here, because EnsurePy3EnvExists creates its
			// subfolder.
			if (!Directory.Exists(pythonPath)) { Environment.Exit((int)ProcessResult.PATH_NOT_FOUND_SOURCE); }
			if (!Directory.Exists(devicePath)) { Environment.Exit((int)ProcessResult.PATH_NOT_FOUND_DEVICE); }

			PyModule pyScope = await EnsurePy3EnvExists(pythonPath, deploymentRoot, devicePath);
			await ServePython(pipeGuid, pyScope);
			return 0;
		}

		public static async Task<PyModule> EnsurePy3EnvExists(string pythonPath, string deploymentRoot, string devicePath)
		{
			string deploymentPath = Path.Combine(deploymentRoot, PY_VERSION),
				embeddedBase = Path.Combine(pythonPath, $"{PY_VERSION}.zip"),
				dllPath = Path.Combine(deploymentPath, "python315.dll"),
				actualPythonZip = Path.Combine(deploymentPath, "python315.zip"),
				pathFile = Path.Combine(deploymentPath, "python315._pth");

			if (!Directory.Exists(deploymentPath)) { Directory.CreateDirectory(deploymentPath); }
			try
			{
				Installer.Source = new Installer.EmbeddedResourceInstallationSource() { ResourceName = embeddedBase };
				Installer.InstallPath = deploymentRoot;
				await Installer.SetupPython();
				// Embedded Python builds sys.path from the ._pth file, so this lists the stdlib
				// zip, the deployment folder, the working directory and the device folder, making
				// modules in each importable.
				await File.WriteAllLinesAsync(pathFile, [actualPythonZip, deploymentPath, Environment.CurrentDirectory,
					devicePath]);

				await File.ReadAllTextAsync(pathFile);

				// install wheels
				string[] files = Directory.GetFiles(pythonPath, "*.whl");
				// Wheels are installed before the engine is initialized.
				if (files.Length > 0)
				{
					foreach (var file in files)
					{
						await Installer.InstallWheel(file);
					}
				}

				// The DLL path must be set before Initialize loads the runtime.
				Runtime.PythonDLL = dllPath;
				PythonEngine.Initialize();
				// Releases the GIL taken by Initialize, so every later Python call must first
				// acquire it with Py.GIL().
				PythonEngine.BeginAllowThreads();
			}
			catch (Exception ex) {
				Trace.WriteLine("installation failed");
				Trace.WriteLine(ex.Message + "\n" + ex.StackTrace);
				Trace.Flush();
				Environment.Exit((int)ProcessResult.ENVIRONMENT_SETUP_FAILED);
			}
			try
			{

				using (Py.GIL())
				{
					PyModule scope = Py.CreateScope("__main__");

					// to_bytes uses pickle.dumps, to protect us from py->cs conversions, and python's own
					// variance on how that works. It'll take the enitere pickled list and return it in a
					// byte array, along with It's length
					PyObject _to_bytes = PythonEngine.Compile(@"
import clr
from System import Array, Byte
import pickle

def _to_bytes(obj):
    b = pickle.dumps(obj, protocol=2)
    return Array[Byte](len(b).to_bytes(4, 'little') + b)
",
						"__main__", RunFlagType.File);
					// Defines _to_bytes inside the returned scope; ServePython looks it up there
					// by name.
					scope.Execute(_to_bytes);
					return scope;
				}
			}
			catch (PythonException ex)
			{
				Trace.WriteLine("pyscope initialization failed on python error");
				// Rebuilds a Python-style traceback from the exception's stack trace, ending with
				// the exception type name and message.
				List<string> lines = ["Traceback (most recent call last):", .. ex.StackTrace.ReplaceLineEndings().Split(Environment.NewLine)];
				lines.Add($"{ex.Type.GetAttr("__name__")}: {ex.Message}");
				Trace.WriteLine(string.Join(Environment.NewLine, lines));
				Trace.Flush();
				Environment.Exit((int)ProcessResult.ENVIRONMENT_SETUP_FAILED);
				throw;
			}
			catch (Exception ex)
			{
				Trace.WriteLine("pyscope initialization failed on unknown error");
				Trace.WriteLine(ex.Message + "\n" + ex.StackTrace);
				Trace.Flush();
				Environment.Exit((int)ProcessResult.ENVIRONMENT_SETUP_FAILED);
				throw;
			}
		}

		public static async Task ServePython(string pipeGuid, PyModule pyScope)
		{
			PyObject to_bytes;
			using (Py.GILState _ = Py.GIL())
			{
				to_bytes = pyScope.Get("_to_bytes");
			}

			// Only one server instance is allowed, so the process serves a single client for its
			// lifetime.
			await using var server = new NamedPipeServerStream(pipeGuid, PipeDirection.InOut, maxNumberOfServerInstances: 1);
			{
				var connectingToClient = server.WaitForConnectionAsync();
				// If no client connects within 3000 ms, the process exits with
				// CLIENT_DID_NOT_CONNECT.
				if (connectingToClient != await Task.WhenAny(connectingToClient, Task.Delay(3000)))
				{
					Console.Error.WriteLine("Client failed to connect.");
					Environment.Exit((int)ProcessResult.CLIENT_DID_NOT_CONNECT);
				}
				// Messages are limited to 1 MiB; sendBuffer holds each incoming header and doubles
				// as the four-zero-byte failure reply.
				byte[] receiveBuffer = new byte[1048576], sendBuffer = new byte[4];
				byte[]? sendBytes = null;

				while (server.IsConnected)
				{
					// first determine how long the incoming message is
					if (await server.ReadAsync(sendBuffer.AsMemory(0, 4)) == 0) { break; }
					// Header bytes 05 00 00 80 set expectResult, and after masking give length 5.
					bool expectResult = (sendBuffer[3] & 0b10000000) != 0;
					sendBuffer[3] &= 0b01111111;

					// BitConverter reads in machine byte order, which on little-endian hosts
					// matches the little-endian prefix _to_bytes writes.
					int messageLength = BitConverter.ToInt32(sendBuffer, 0);
					// Bad lengths get a zero-length reply only when the client is waiting for one.
					if (messageLength <= 0)
					{
						Console.Error.WriteLine($"Message length must be > 0 (got {messageLength}).");
						if (expectResult)
						{
							server.Flush();
							Array.Clear(sendBuffer, 0, sendBuffer.Length);
							await server.WriteAsync(sendBuffer);
						}
						continue;
					}
					if (messageLength > receiveBuffer.Length)
					{
						Console.Error.WriteLine($"Message length ({messageLength}) exceeds buffer length ({receiveBuffer.Length}).");
						if (expectResult)
						{
							server.Flush();
							Array.Clear(sendBuffer, 0, sendBuffer.Length);
							await server.WriteAsync(sendBuffer);
						}
						continue;
					}
					// Blocks until the whole payload has arrived.
					server.ReadExactly(receiveBuffer.AsSpan(0, messageLength));
					// now just confirm we're using UTF8NoBOM and start the execution
					string message = UTF8NoBom.GetString(receiveBuffer, 0, messageLength);
					Trace.WriteLine((expectResult ? "Eval:" : "Exec:") + message);

					bool success = true;
					using (Py.GILState gil = Py.GIL())
					{
						try
						{
							// Exec requests change the shared scope, so a later request can see
							// the variables they define.
							if (!expectResult) { pyScope.Exec(message); }
							else
							{
								// evaluate result
								PyObject result = pyScope.Eval(message);
								// Unwraps the System.Byte array built in Python: a 4-byte length
								// followed by a protocol 2 pickle.
								sendBytes = to_bytes.Invoke(result).As<byte[]>();
							}
						}
						catch (PythonException ex)
						{
							success = false;
							List<string> lines = ["Traceback (most recent call last):", .. ex.StackTrace.ReplaceLineEndings().Split(Environment.NewLine)];
							lines.Add($"{ex.Type.GetAttr("__name__")}: {ex.Message}");
							Trace.WriteLine(string.Join(Environment.NewLine, lines));
						}
						catch (Exception ex)
						{
							success = false;
							Trace.WriteLine(ex.Message + "\n\n" + ex.StackTrace);
						}
					}
					// Exec requests never receive a reply, whether or not they succeed.
					if (expectResult)
					{
						if (success)
						{
							await server.WriteAsync(sendBytes);
						}
						else
						{
							server.Flush();
							Array.Clear(sendBuffer, 0, sendBuffer.Length);
							await server.WriteAsync(sendBuffer);
						}
					}
				}
			}
		}
	}
}
