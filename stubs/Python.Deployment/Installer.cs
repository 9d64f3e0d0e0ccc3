// Stand-in for the Python.Deployment package's Installer, which no registry reachable here serves.
// Written from its only caller, TPPy3Host/src/py3/Program.cs, with the members it uses and no others.
// SetupPython deploys the Python named by the source into <InstallPath>/<name>: the embeddable zip when that file
// exists, else (no Windows embeddable Python on these machines) Debian's libpython3 linked as <name>'s pythonXY.dll,
// whose compiled-in prefix finds Debian's stdlib; as Debian's library reads no ._pth file, the deployed folder is put
// on PYTHONPATH instead, with a sitecustomize.py that puts the folders the ._pth files there list on sys.path, as the
// embeddable Python reads them. InstallWheel unpacks a pure-Python wheel (a zip) into that folder, where Python imports it.
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Python.Deployment;

public static class Installer
{
	public abstract class InstallationSource { }

	public class EmbeddedResourceInstallationSource : InstallationSource
	{
		public string ResourceName { get; set; }
	}

	public static InstallationSource Source { get; set; }

	public static string InstallPath { get; set; }

	static string Name => Path.GetFileNameWithoutExtension(((EmbeddedResourceInstallationSource)Source).ResourceName);

	static string HomePath => Path.Combine(InstallPath, Name);

	public static Task SetupPython()
	{
		string zip = ((EmbeddedResourceInstallationSource)Source).ResourceName;
		Directory.CreateDirectory(HomePath);
		if (File.Exists(zip)) { ZipFile.ExtractToDirectory(zip, HomePath, true); return Task.CompletedTask; }

		Match version = Regex.Match(Name, @"python-(\d+)\.(\d+)");
		string dll = Path.Combine(HomePath, $"python{version.Groups[1]}{version.Groups[2]}.dll");
		string lib = Directory.GetFiles("/usr/lib", "libpython3.*.so.1.0",
			new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 1 }).First();
		if (!File.Exists(dll)) { File.CreateSymbolicLink(dll, lib); }
		File.WriteAllText(Path.Combine(HomePath, "sitecustomize.py"), """
			import glob, os, sys
			for _pth in glob.glob(os.path.join(os.path.dirname(__file__), '*._pth')):
			    for _line in open(_pth, encoding='utf-8').read().splitlines():
			        if _line and not _line.startswith(('#', 'import ')):
			            sys.path.append(os.path.join(os.path.dirname(_pth), _line))
			""");
		setenv("PYTHONPATH", HomePath, 1);
		return Task.CompletedTask;
	}

	public static Task InstallWheel(string path)
	{
		ZipFile.ExtractToDirectory(path, HomePath, true);
		return Task.CompletedTask;
	}

	// CPython reads its environment from libc, which Environment.SetEnvironmentVariable leaves untouched on Linux
	[DllImport("libc")]
	private static extern int setenv(string name, string value, int overwrite);
}
