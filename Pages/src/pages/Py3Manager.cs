/*
 * Keeps one Python 3 host context per device in a static dictionary. InitializePy3Process must run
 * for a device before Exec or Eval can reach it. Otherwise those calls raise error 9001 and return
 * without work, and Eval returns null. Eval passes the reply bytes to IronPythonManager to
 * unpickle. DestroyPy3Process removes the context and disposes it.
 */
#nullable enable

using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Pages;

public static class Py3Manager
{
	private static readonly Dictionary<Device, Py3Context> py = [];

	public static async Task InitializePy3Process(Device device)
	{
		// A second initialization for the same device raises error 9001 and keeps the existing
		// process.
		if (py.ContainsKey(device))
		{
			ErrorHandling.RaiseError(9001, $"Device \"" + device.Name + "\" already has a python 3 process initialized.");
			return;
		}

		var context = await Py3Context.New(device);
		if (context is not null)
		{
			py.Add(device, context);
		}
	}
	public static void DestroyPy3Process(Device device)
	{
		// Nothing happens for a device that has no process.
		if (py.Remove(device, out var context))
		{
			context.Dispose();
		}
	}

	public static async Task Exec(Device device, string code)
	{
		if (!py.TryGetValue(device, out var context))
			ErrorHandling.RaiseError(9001, $"Device \"" + device.Name + "\" does not have an associated python 3 process.");
		else
			await context.Exec(code);
	}

	public static async Task<object?> Eval(Device device, string code)
	{
		if (!py.TryGetValue(device, out var context))
		{
			ErrorHandling.RaiseError(9001, $"Device \"" + device.Name + "\" does not have an associated python 3 process.");
			return null;
		}
		IronPythonManager.TryUnpickleObject(await context.Eval(code), device, out object? result);
		return result;
	}
}
#nullable restore
