/*
 * Hosts one shared IronPython engine and gives each Device its own script scope, backed by a plain
 * dictionary so variable lookups can check that dictionary directly. Initialize builds the scope,
 * runs the embedded initialize.py and the device's __init__.py, caches the helper callables that
 * script defines, then collects hook functions. Restart runs the shutdown hook, tears the scope
 * down through Shutdown, rebuilds it, re-adds the device's fields, aliases and variables, and
 * reloads its content scripts and per-variable functions before the startup hook. Most script
 * calls run on the WPF UI dispatcher, and Python errors are either wrapped in TICSProException or
 * reported through HandleException.
 */
using INIParser;
using INIParser.ParserLib;
using IronPython.Hosting;
using IronPython.Runtime.Types;
using Microsoft.Scripting;
using Microsoft.Scripting.Hosting;
using Pages.Logging;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Pages;

/// <summary>
/// Static class that manages IronPython scopes.
/// </summary>
public static class IronPythonManager
{
    /// <summary>
    /// Shared by every device scope; Initialize replaces it whenever it is null or no device scopes
    /// remain, which covers the case where Shutdown has already shut its runtime down.
    /// </summary>
    internal static ScriptEngine? engine;

    /// <summary>
    /// Having a key here is the test every method uses to decide whether a device's scope is
    /// initialized; Initialize and Shutdown are the only places that add or remove keys.
    /// </summary>
    internal static readonly Dictionary<Device, ScriptScope> deviceScopes = [];
    /// <summary>
    /// The dictionary each scope was created on, so it holds exactly the scope's variables;
    /// ContainsVariable and TryGetVariable query it instead of the scope.
    /// </summary>
    internal static readonly Dictionary<Device, Dictionary<string, object>> deviceScopeStorage = [];

    /// <summary>
    /// The next three hold callables read from the scope after initialize.py runs, so the fraction
    /// and unpickle helpers below can call them without a name lookup.
    /// </summary>
    private static readonly Dictionary<Device, object> _asfrac = [];
    private static readonly Dictionary<Device, object> _isfrac = [];
    private static readonly Dictionary<Device, object> _unpickle = [];

    /// <summary>
    /// Filled by LoadHooks with the scope functions whose names match an IPyHooks member; a device
    /// has an entry only after Initialize finishes.
    /// </summary>
    private static readonly Dictionary<Device, Dictionary<IPyHooks, object>> _hooks = [];

    /// <summary>
    /// Per-device map from a field or variable key to the Python functions found for it by
    /// LoadFunctionsForOneVariable.
    /// </summary>
    private static readonly Dictionary<Device, Dictionary<string, IPYVariableFunctions>> _functions = [];

    /// <summary>
    /// Initializes a Device-specific IronPython scope.
    /// </summary>
    /// <param name="device">The <see cref="Device"/> calling for initialization.</param>
    /// <exception cref="InvalidOperationException">Thrown if <paramref name="device"/> already has an IronPython scope.</exception>
    internal static void Initialize(Device device)
    {
        ICollection<string> searchPaths;
        // After the last device is shut down the old runtime is unusable, so a fresh engine is
        // built even though the field still refers to the old one.
        if (engine is null || deviceScopes.Count == 0)
        {
            Dictionary<string, object> engineOptions = new()
            {
                { "LightweightScopes", true }
            };
            engine = Python.CreateEngine(engineOptions);

            // The bundled standard library path is appended to the engine's default search paths
            // so scripts can import it.
            searchPaths = engine.GetSearchPaths();
            searchPaths.Add(FilePaths.StdLib);
            engine.SetSearchPaths(searchPaths);

            // loads hopefully most commonly used referenced libraries
            engine.Runtime.LoadAssembly(typeof(Color).Assembly);
            // Loading these assemblies lets scripts import WPF, the INI parser and this
            // application's types without adding references themselves.
            engine.Runtime.LoadAssembly(typeof(ComboBox).Assembly);
            engine.Runtime.LoadAssembly(typeof(MessageBox).Assembly);

            engine.Runtime.LoadAssembly(typeof(ConfigFileReader).Assembly);
            engine.Runtime.LoadAssembly(typeof(MainWindow).Assembly);
            engine.Runtime.LoadAssembly(typeof(Microsoft.Win32.FileDialog).Assembly);
        }
        // This check runs after any engine creation, so a duplicate call still leaves the engine
        // in place before throwing.
        if (deviceScopes.ContainsKey(device))
        {
            throw new InvalidOperationException($"{device.Type} {device.Name} IronPython script scope is already initialized.");
        }
        Dictionary<string, object> pythonStorageDictionary = [];
        // Creating the scope on this dictionary keeps deviceScopeStorage in step with every
        // variable the scripts define or remove.
        ScriptScope scope = engine.CreateScope(pythonStorageDictionary);
        deviceScopes[device] = scope;
        deviceScopeStorage[device] = pythonStorageDictionary;

        string deviceDir = device.DeviceInfo.DeviceDirectory;
        // Search paths belong to the shared engine, so each device directory is appended for every
        // scope, and each call appends it again.
        searchPaths = engine.GetSearchPaths();
        searchPaths.Add(deviceDir);
        engine.SetSearchPaths(searchPaths);

        // Set before initialize.py runs so the bootstrap script can already reach the owning
        // device.
        scope.SetVariable("_currentDevice", device);

        // Exposing the enums as Python types lets scripts compare values such as GPIOMode members
        // directly.
        scope.SetVariable("GPIOMode", DynamicHelpers.GetPythonTypeFromType(typeof(API.GPIOMode)));
        scope.SetVariable("GPIOState", DynamicHelpers.GetPythonTypeFromType(typeof(API.GPIOState)));
        scope.SetVariable("IOProtocol", DynamicHelpers.GetPythonTypeFromType(typeof(API.IOProtocol)));
        scope.SetVariable("UIUpdateType", DynamicHelpers.GetPythonTypeFromType(typeof(UIUpdateType)));
        scope.SetVariable("DispatcherPriority", DynamicHelpers.GetPythonTypeFromType(typeof(DispatcherPriority)));

        System.Reflection.Assembly assem = System.Reflection.Assembly.GetExecutingAssembly();
        string[] names = assem.GetManifestResourceNames();
        // Single requires exactly one embedded resource name ending in initialize.py and throws if
        // there are none or several.
        string resourceName = names.Single(str => str.EndsWith("initialize.py")) ?? throw new NullReferenceException("this shouldn't happen, it's an embedded resource");
        using (Stream stream = assem.GetManifestResourceStream(resourceName) ?? throw new NullReferenceException("again this shouldn't happen"))
        {
            using StreamReader reader = new(stream);
            // initialize.py must define _ipy_IS_FRACTION, Fraction and _unpickle, because the
            // lines below read all three from the scope.
            engine.Execute(reader.ReadToEnd(), scope);
        }

        _isfrac[device] = scope.GetVariable("_ipy_IS_FRACTION");
        _asfrac[device] = scope.GetVariable("Fraction");

        _unpickle[device] = scope.GetVariable("_unpickle");

        // LoadScript returns quietly when the device has no __init__.py, so a device directory
        // without one is allowed.
        LoadScript(Path.Combine(deviceDir, "__init__.py"), device);

        // initialize these after all "built-in" scripts are loaded
        _hooks[device] = [];
        // LoadHooks writes into _hooks[device], so these dictionaries must exist before it runs.
        _functions[device] = [];

        LoadHooks(device);
    }

    /// <summary>
    /// Shuts down a Device-specific IronPython scope, and clears allocated resources from it.
    /// </summary>
    /// <param name="device">The <see cref="Device"/> calling for shutdown.</param>
    /// <exception cref="InvalidOperationException">Thrown if <paramref name="device"/> hasn't been loaded yet.</exception>
    internal static void Shutdown(Device device)
    {
        // Each helper entry is removed even if it was never set, since Remove on a missing key
        // only returns false.
        if (!deviceScopes.ContainsKey(device))
        {
            throw new InvalidOperationException($"{device.Type} {device.Name} IronPython script scope is not initialized.");
        }

        _isfrac.Remove(device);
        _asfrac.Remove(device);
        _unpickle.Remove(device);

        // Remove with an out value hands back the removed dictionary so it can be cleared; hooks
        // stays null when no entry existed.
        _hooks.Remove(device, out Dictionary<IPyHooks, object>? hooks);
        hooks?.Clear();

        _functions.Remove(device, out Dictionary<string, IPYVariableFunctions>? functions);
        if (functions is not null)
        {
            // Each function entry is disposed before the dictionary is dropped, so no stored
            // callable outlives the scope it came from.
            foreach (IPYVariableFunctions function in functions.Values)
            {
                function.Dispose();
            }
            functions.Clear();
        }

        deviceScopes.Remove(device);
        deviceScopeStorage.Remove(device);
        // The engine runtime is shut down only when the last device scope is gone; other devices
        // keep sharing it.
        if (engine is not null && deviceScopes.Count == 0)
        {
            engine.Runtime.Shutdown();
        }

        // A forced full collection plus waiting for finalizers releases the discarded scope and
        // its objects before the caller goes on, for example straight into Initialize during
        // Restart.
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
        GC.WaitForPendingFinalizers();
    }

    /// <summary>
    /// Restarts a Device-specific IronPython scope.
    /// </summary>
    /// <param name="device">The <see cref="Device"/> calling for the restart.</param>
    /// <param name="suppressLog">Whether to skip writing the restart to the activity log.</param>
    /// <exception cref="InvalidOperationException">Thrown if <paramref name="device"/> hasn't been loaded yet.</exception>
    internal static void Restart(Device device, bool suppressLog = false)
    {
        if (!deviceScopes.ContainsKey(device))
        {
            throw new InvalidOperationException($"{device.Type} {device.Name} IronPython script scope is not initialized.");
        }

        if (!suppressLog)
        {
            ActivityLog.LogMessage($"Restarting IronPython script scope for device {device.Name}...", LogLevel.Activity);
        }

        // The shutdown hook runs while the old scope still exists; passing true lets the script
        // tell a restart from other calls, and its return value is ignored.
        _ = Hook(device, IPyHooks.PythonScope_Shutdown, true);

        Shutdown(device);
        Initialize(device);

        // Shutdown and Initialize leave the new scope holding only bootstrap and __init__.py
        // definitions, so every device field is re-added under its key.
        foreach ((string key, IMappedField variable) in device.Fields)
        {
            AddToScriptScope(variable, key, device);
        }

        // Each alias maps a name to a field key; device.Fields is indexed directly, so an alias
        // whose target key is absent throws KeyNotFoundException and stops the restart.
        foreach ((string key, string uidOfMappedVariable) in device.Aliases)
        {
            AddToScriptScope(device.Fields[uidOfMappedVariable], key, device);
        }

        foreach ((string key, IDV2 variable) in device.Variables)
        {
            // Fraction objects were made by the discarded scope's Fraction class, so
            // fraction-holding variables refresh their values before being re-added.
            if (variable is FractionVariable fracVar)
            {
                fracVar.ReplaceFraction();
            }
            else if (variable is FractionSelectorVariable fracSelVar)
            {
                fracSelVar.ReplaceFraction();
            }

            AddToScriptScope(variable, key, device);
        }

        // Only content files whose Python file exists are loaded; a load failure throws out of
        // Restart, and the startup hook below is then never called.
        foreach (ContentHostFileData file in device.ReadContentHostFileData().Values.Where(x => x.PythonFileExists))
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                LoadScript(file.PythonFilePath, device);
            });
        }

        // Function lookup waits until all content scripts have run, so functions they define for a
        // field or variable are found.
        LoadFunctionsForAllVariables(device);

        _ = Hook(device, IPyHooks.PythonScope_Startup, true);

        if (!suppressLog)
        {
            ActivityLog.LogMessage($"Completed restart of IronPython script scope for device {device.Name}.", LogLevel.Activity);
        }
    }

    /// <summary>
    /// Loads an IronPython file into a <see cref="Device"/>'s <see cref="ScriptScope"/>.
    /// </summary>
    /// <param name="fileName">The file path to load.</param>
    /// <param name="device">The <see cref="Device"/> calling to load the script.</param>
    /// <exception cref="TICSProException">Thrown if the <see cref="Device"/>'s <see cref="ScriptScope"/> is not loaded, or if an exception occurred
    /// while parsing the IronPython script.</exception>
    public static void LoadScript(string fileName, Device device)
    {
        // The scope check comes before the file check, so a missing scope throws even when the
        // file itself does not exist.
        if (engine is null || !deviceScopes.TryGetValue(device, out ScriptScope? scope))
        {
            throw new TICSProException($"Failed to load IronPython file {Path.GetFileName(fileName)}: {device.Type} {device.Name} IronPython script scope is not initialized.", ExceptionSeverity.Unknown);
        }
        if (!File.Exists(fileName))
        {
            return;
        }
        TICSProException? excep = null;
        // Compiling and executing happen on the UI thread; the exception is captured in the
        // closure and thrown after Invoke returns, so the caller receives it on its own thread.
        Application.Current.Dispatcher.Invoke(() =>
        {
            try
            {
                ScriptSource script = engine.CreateScriptSourceFromFile(fileName);
                script.Compile().Execute(scope);
            }
            catch (SyntaxErrorException syntaxEx)
            {
                // FormatException produces the Python-style error text, including the file and
                // line of the syntax error, for the message.
                ExceptionOperations eo = engine.GetService<ExceptionOperations>();
                string messageStr = eo.FormatException(syntaxEx);
                excep = new($"Error while parsing IronPython file (or an import of that file):\r\n[Python] {messageStr}", syntaxEx, ExceptionSeverity.Unknown);
            }
            catch (Exception ex)
            {
                ExceptionOperations eo = engine.GetService<ExceptionOperations>();
                string exMessage = eo.FormatException(ex);

                excep = new($"Error while parsing IronPython file (or an import of that file):\r\n[Python] {exMessage}", ex, ExceptionSeverity.Unknown);
            }
        });
        if (excep is not null)
        {
            throw excep;
        }
    }

    /// <summary>
    /// For each IPyHooks member, a scope variable with the same name (for example a function called
    /// PythonScope_Startup) becomes that device's hook; existing entries are overwritten but never
    /// removed.
    /// </summary>
    public static void LoadHooks(Device device)
    {
        foreach (IPyHooks hook in Enum.GetValues<IPyHooks>())
        {
            if (TryGetVariable(hook.ToString(), device, out object? hookFunc))
            {
                _hooks[device][hook] = hookFunc;
            }
        }
    }

    /// <summary>
    /// Function names follow key plus a suffix; for key gain the candidates are gain_Parse,
    /// gain_Display, gain_UpdateAsync or gain_Update, and gain_UpdateUIAsync or gain_UpdateUI.
    /// </summary>
    public static void LoadFunctionsForOneVariable(Device device, string key)
    {
        IPYVariableFunctions funcStorage = new()
        {
            IsUpdateFunctionAsync = TryGetVariable($"{key}_UpdateAsync", device, out object? updateFunc),
            IsUpdateUIFunctionAsync = TryGetVariable($"{key}_UpdateUIAsync", device, out object? updateUIFunc)
        };

        if (TryGetVariable($"{key}_Parse", device, out object? parseFunc))
        {
            funcStorage.ParseFunction = parseFunc;
        }
        if (TryGetVariable($"{key}_Display", device, out object? displayFunc))
        {
            funcStorage.DisplayFunction = displayFunc;
        }
        // An async update function wins: if gain_UpdateAsync exists it is stored and its flag is
        // true, and gain_Update is only looked up when the async one is missing, leaving the flag
        // false.
        if (updateFunc != null || TryGetVariable($"{key}_Update", device, out updateFunc))
        {
            funcStorage.UpdateFunction = updateFunc;
        }
        if (updateUIFunc != null || TryGetVariable($"{key}_UpdateUI", device, out updateUIFunc))
        {
            funcStorage.UpdateUIFunction = updateUIFunc;
        }

        // A previous entry for the key is disposed before it is replaced, so reloading one
        // variable's functions does not leak the old set.
        if (_functions[device].Remove(key, out IPYVariableFunctions? funcs))
        {
            funcs.Dispose();
        }

        _functions[device][key] = funcStorage;
    }

    /// <summary>
    /// Fields are loaded first and variables second; a key present in both ends up with one entry,
    /// built by the second call after the first is disposed.
    /// </summary>
    public static void LoadFunctionsForAllVariables(Device device)
    {
        foreach (string key in device.Fields.Keys)
        {
            LoadFunctionsForOneVariable(device, key);
        }
        foreach (string key in device.Variables.Keys)
        {
            LoadFunctionsForOneVariable(device, key);
        }
    }

    /// <returns>Whether the variable's parse function took the text, or null when it has none.</returns>
    internal static bool? ExecuteParseFunction(IDV2 dv, string text)
    {
        // Functions are looked up by dv.Name, so this only finds them when the variable's name
        // matches the key they were loaded under.
        if (_functions.TryGetValue(dv.Device, out Dictionary<string, IPYVariableFunctions>? funcsDict) && funcsDict.TryGetValue(dv.Name, out IPYVariableFunctions? funcs))
        {
            if (funcs.ParseFunction != null)
            {
                try
                {
                    dynamic parseFunc = funcs.ParseFunction;
                    // Any return value is ignored; success just means the call finished without an
                    // exception.
                    parseFunc(text);
                    return true;
                }
                catch (Exception ex)
                {
                    HandleException(ex);
                    // The error has already been reported, so false tells the caller the text was
                    // not taken, unlike null, which means there is no parse function.
                    return false;
                }
            }
        }
        return null;
    }

    internal static string? ExecuteDisplayFunction(IDV2 dv)
    {
        if (_functions.TryGetValue(dv.Device, out Dictionary<string, IPYVariableFunctions>? funcsDict) && funcsDict.TryGetValue(dv.Name, out IPYVariableFunctions? funcs))
        {
            if (funcs.DisplayFunction != null)
            {
                try
                {
                    dynamic displayFunc = funcs.DisplayFunction;
                    // A non-string return makes the dynamic cast throw, which is reported below,
                    // and the method then returns null as if no function existed.
                    return (string)displayFunc();
                }
                catch (Exception ex)
                {
                    HandleException(ex);
                }
            }
        }
        return null;
    }

    internal static async Task ExecuteUpdateFunctionAsync(IDV2 dv)
    {
        if (_functions.TryGetValue(dv.Device, out Dictionary<string, IPYVariableFunctions>? funcsDict) && funcsDict.TryGetValue(dv.Name, out IPYVariableFunctions? funcs))
        {
            if (funcs.UpdateFunction != null)
            {
                // The flag was set at load time from which name was found, so a generator function
                // is never called through the synchronous path.
                if (funcs.IsUpdateFunctionAsync)
                {
                    await ExecuteFunctionAsync(funcs.UpdateFunction);
                }
                else
                {
                    ExecuteFunction(funcs.UpdateFunction);
                }
            }
        }
    }

    internal static async Task ExecuteUpdateUIFunctionAsync(IDV2 dv)
    {
        if (_functions.TryGetValue(dv.Device, out Dictionary<string, IPYVariableFunctions>? funcsDict) && funcsDict.TryGetValue(dv.Name, out IPYVariableFunctions? funcs))
        {
            if (funcs.UpdateUIFunction != null)
            {
                if (funcs.IsUpdateUIFunctionAsync)
                {
                    await ExecuteFunctionAsync(funcs.UpdateUIFunction);
                }
                else
                {
                    ExecuteFunction(funcs.UpdateUIFunction);
                }
            }
        }
    }

    /// <summary>
    /// Exceptions from the Python call are reported rather than thrown, so update callers never see
    /// a script failure.
    /// </summary>
    internal static void ExecuteFunction(object func)
    {
        try
        {
            dynamic callable = func;
            callable();
        }
        catch (Exception ex)
        {
            HandleException(ex);
        }
    }

    /// <summary>
    /// The stored function is treated as a Python generator: calling it yields an iterable whose
    /// items must each be a Task, and each Task is awaited before the generator resumes.
    /// </summary>
    internal static async Task ExecuteFunctionAsync(object genFunc)
    {
        try
        {
            dynamic callable = genFunc;
            IEnumerable ienum = callable();
            foreach (dynamic current in ienum)
            {
                // A yielded item that is not a Task makes this cast throw; the error is reported
                // and the remaining steps of the generator are skipped.
                await (Task)current;
            }
        }
        catch (Exception ex)
        {
            HandleException(ex);
        }
    }

    public static void RunScript(string script, Device device)
    {
        // Only the engine is checked; a device without a scope makes deviceScopes[device] throw
        // KeyNotFoundException, which the general catch reports instead of throwing.
        if (engine is null)
        {
            throw new TICSProException($"Failed to load IronPython script: {device.Type} {device.Name} IronPython script scope is not initialized.", ExceptionSeverity.Unknown);
        }
        try
        {
            ScriptSource source = engine.CreateScriptSourceFromString(script);
            CompiledCode compiledCode = source.Compile();
            compiledCode.Execute(deviceScopes[device]);
        }
        catch (SyntaxErrorException syntaxEx)
        {
            ExceptionOperations eo = engine.GetService<ExceptionOperations>();
            string errorDetails = eo.FormatException(syntaxEx);

            throw new TICSProException("Error while parsing IronPython string:\r\n[Python] " + errorDetails, syntaxEx, ExceptionSeverity.Unknown);
        }
        catch (Exception ex)
        {
            HandleException(ex);
        }
    }

    #region Handling and invocation
    /// <summary>
    /// True only when the device has a hook table and the script defined a function for this hook.
    /// </summary>
    internal static bool HasHook(Device device, IPyHooks hook) => _hooks.TryGetValue(device, out Dictionary<IPyHooks, object>? value) && value.ContainsKey(hook);
    internal static object? Hook(Device device, IPyHooks hook, params object?[]? args)
    {
        // Missing hooks return null, so callers cannot tell an absent hook from a hook that
        // returned None or failed.
        if (!_hooks.TryGetValue(device, out Dictionary<IPyHooks, object>? deviceHooks) || !deviceHooks.TryGetValue(hook, out object? method) || method == null)
        {
            return null;
        }
        // IsPythonActive is set for the duration of the call and restored to its prior value in
        // finally, so a hook called from inside another keeps the outer flag set.
        return Application.Current.Dispatcher.Invoke<object?>(() => //function is used elsewhere on the main thread, so this is done synchronously
        {
            bool wasDeviceActive = device.IsPythonActive;
            device.IsPythonActive = true;
            object? retvalue = null;
            try
            {
                switch (hook)
                {
                    case IPyHooks.PythonScope_Startup:
                        {
                            // Arguments are read with as casts, so a wrong type becomes null;
                            // calling a hook that reads an argument with an empty args array
                            // throws IndexOutOfRangeException, which is reported and yields null.
                            retvalue = ((dynamic)method)(args?[0] as bool?);
                            break;
                        }
                    case IPyHooks.PythonScope_Shutdown:
                        {
                            retvalue = ((dynamic)method)(args?[0] as bool?);
                            break;
                        }
                    case IPyHooks.PageSelected_Update:
                        {
                            // This throw happens inside the try, so it is reported through
                            // HandleException and the hook returns null rather than the exception
                            // reaching the caller.
                            throw new NotSupportedException($"Hook {hook} is not supported.");
                        }
                    case IPyHooks.Before_ImportRegisters:
                        {
                            retvalue = ((dynamic)method)(args?[0] as string, args?[1] as bool?);
                            break;
                        }
                    case IPyHooks.After_ImportRegisters:
                        {
                            retvalue = ((dynamic)method)(args?[0] as Exception);
                            break;
                        }
                    case IPyHooks.Before_ExportRegisters:
                        {
                            retvalue = ((dynamic)method)(args?[0] as string);
                            break;
                        }
                    case IPyHooks.After_ExportRegisters:
                        {
                            retvalue = ((dynamic)method)(args?[0] as Exception);
                            break;
                        }
                    case IPyHooks.Before_LoadConfiguration:
                        {
                            retvalue = ((dynamic)method)(args?[0] as ConfigFileReader);
                            break;
                        }
                    case IPyHooks.After_LoadConfiguration:
                        {
                            retvalue = ((dynamic)method)();
                            break;
                        }
                    case IPyHooks.Before_SaveConfiguration:
                        {
                            retvalue = ((dynamic)method)();
                            break;
                        }
                    case IPyHooks.After_SaveConfiguration:
                        {
                            retvalue = ((dynamic)method)();
                            break;
                        }
                    case IPyHooks.Before_WriteAllRegisters:
                        {
                            retvalue = ((dynamic)method)();
                            break;
                        }
                    case IPyHooks.After_WriteAllRegisters:
                        {
                            retvalue = ((dynamic)method)(args?[0] as Exception);
                            break;
                        }
                    case IPyHooks.Before_ReadAllRegisters:
                        {
                            retvalue = ((dynamic)method)(args?[0] as bool?);
                            break;
                        }
                    case IPyHooks.After_ReadAllRegisters:
                        {
                            retvalue = ((dynamic)method)(args?[0] as Exception);
                            break;
                        }
                    case IPyHooks.UpdateVersion_LoadConfiguration:
                        {
                            retvalue = ((dynamic)method)(args?[0] as string);
                            break;
                        }
                    case IPyHooks.Order_WriteAllRegisters:
                        {
                            retvalue = ((dynamic)method)();
                            break;
                        }
                    case IPyHooks.Order_ReadAllRegisters:
                        {
                            retvalue = ((dynamic)method)();
                            break;
                        }
                    case IPyHooks.Order_ExportRegisters:
                        {
                            retvalue = ((dynamic)method)();
                            break;
                        }
                    case IPyHooks.ProtocolChange_Confirm:
                        {
                            retvalue = ((dynamic)method)(args?[0] as string);
                            break;
                        }
                    case IPyHooks.DeviceProtocol_Changed:
                        {
                            retvalue = ((dynamic)method)(args?[0] as string);
                            break;
                        }
                    case IPyHooks.CheckReadback:
                        {
                            retvalue = ((dynamic)method)();
                            break;
                        }
                    case IPyHooks.EnableReadback:
                        {
                            retvalue = ((dynamic)method)();
                            break;
                        }
                    default:
                        // Like the unsupported case above, this exception is caught by the handler
                        // below and reported instead of propagating.
                        throw new ArgumentOutOfRangeException(nameof(hook), hook, "Unknown hook.");
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
                return null;
            }
            finally
            {
                // Invoking an empty action at Background priority from the UI thread lets queued
                // dispatcher work of higher priority, such as rendering changes made by the hook,
                // run before the hook returns.
                Application.Current.Dispatcher.Invoke(() => { }, DispatcherPriority.Background);
                device.IsPythonActive = wasDeviceActive;
            }

            return retvalue;
        });
    }
    #endregion

    #region Error Handling

    internal static void HandleException(Exception exp)
    {
        // Without an engine there is no ExceptionOperations to format the Python traceback, so
        // only a fixed message is raised.
        if (engine is null)
        {
            //we have a problem so severe we can't even log it in-program
            ErrorHandling.RaiseError(1999, "IronPython script scope is not initialized.", null, false);
            return;
        }
        // Recurses to the innermost exception first, so for an outer A wrapping B wrapping C the
        // text reads C, then B, then A, each joined by the separator sentence.
        static string MakeErrorMsg(ExceptionOperations eo, Exception ex)
        {
            if (ex.InnerException is null)
            {
                return eo.FormatException(ex);
            }
            return MakeErrorMsg(eo, ex.InnerException)
                + "\n\nDuring handling of the above exception, another exception occurred:\n\n" + eo.FormatException(ex);
        }
        string message = "[IronPython] " + MakeErrorMsg(engine.GetService<ExceptionOperations>(), exp);
        ErrorHandling.RaiseError(1999, message, exp, false);
    }
    #endregion

    #region Script Scope Operations

    /// <summary>
    /// Looks in the backing dictionary rather than asking the scope, so only names actually stored
    /// in the scope count.
    /// </summary>
    internal static bool ContainsVariable(string name, Device device)
    {
        return !deviceScopes.TryGetValue(device, out _)
            ? throw new TICSProException($"Error checking for variable \"{name}\": {device.Type} {device.Name} IronPython script scope is not initialized.", ExceptionSeverity.Unknown)
            : deviceScopeStorage[device].TryGetValue(name, out _);
    }

    internal static bool TryGetVariable(string name, Device device, [NotNullWhen(true)] out object? variable)
    {
        if (!deviceScopes.TryGetValue(device, out ScriptScope? scope))
        {
            throw new TICSProException($"Error checking for variable \"{name}\": {device.Type} {device.Name} IronPython script scope is not initialized.", ExceptionSeverity.Unknown);
        }
        // The dictionary check guards GetVariable, so a missing name gives false instead of the
        // exception GetVariable would raise.
        if (!deviceScopeStorage[device].TryGetValue(name, out _))
        {
            variable = null;
            return false;
        }
        variable = scope.GetVariable(name);
        return true;
    }

    /// <summary>
    /// An empty buffer returns false without reporting anything; other failures are reported and
    /// also return false.
    /// </summary>
    internal static bool TryUnpickleObject(byte[] buffer, Device device, [NotNullWhen(true)] out object? variable)
    {
        if (buffer.Length == 0)
        {
            variable = null;
            return false;
        }
        // Unlike the other scope helpers, a missing scope is reported as an error and returns
        // false instead of throwing.
        if (!deviceScopes.TryGetValue(device, out _))
        {
            ErrorHandling.RaiseError(1999, "IronPython script scope is not initialized.", null, false);
            variable = null;
            return false;
        }

        try
        {
            dynamic unpickleFunc = _unpickle[device];
            // _unpickle is the function initialize.py defined; whatever it returns becomes the
            // output object.
            variable = unpickleFunc(buffer);
            return true;
        }
        catch (Exception ex)
        {
            HandleException(ex);
            variable = null;
            return false;
        }
    }

    /// <summary>
    /// Converts a <paramref name="variable"/> from .NET to an IronPython object, and adds it to the <see cref="ScriptScope"/>.
    /// </summary>
    /// <typeparam name="T">The type of object that is being added to the script scope.</typeparam>
    /// <param name="variable">The object being added to the script scope.</param>
    /// <param name="asName">The alias of the object in the script scope.</param>
    /// <param name="device">The <see cref="Device"/> calling to add the variable.</param>
    /// <exception cref="TICSProException">Thrown if the <see cref="Device"/>'s <see cref="ScriptScope"/> is not loaded.</exception>
    internal static void AddToScriptScope<T>(T variable, string asName, Device device)
    {
        // SetVariable overwrites any existing variable with the same name, which Restart relies on
        // when aliases and fields share the scope.
        if (!deviceScopes.TryGetValue(device, out ScriptScope? scope))
        {
            throw new TICSProException($"Failed to add {typeof(T)} {asName}: {device.Type} {device.Name} IronPython script scope is not initialized.", ExceptionSeverity.Unknown);
        }
        scope.SetVariable(asName, variable);
    }

    /// <summary>
    /// Removes a variable from this <see cref="Device"/>'s <see cref="ScriptScope"/>.
    /// </summary>
    /// <param name="asName">The alias of the object in the script scope.</param>
    /// <param name="device">The <see cref="Device"/> calling for removal.</param>
    /// <exception cref="TICSProException">Thrown if <paramref name="device"/> hasn't been loaded yet.</exception>
    internal static void RemoveFromScriptScope(string asName, Device device)
    {
        if (!deviceScopes.TryGetValue(device, out ScriptScope? scope))
        {
            throw new TICSProException($"Failed to remove {asName}: {device.Type} {device.Name} IronPython script scope is not initialized.", ExceptionSeverity.Unknown);
        }
        // The result of RemoveVariable is discarded, so removing a name that does not exist is not
        // an error.
        _ = scope.RemoveVariable(asName);
    }

    #endregion

    #region Fraction Handling

    internal static bool IsFraction(Device device, object obj)
    {
        // Delegates to the _ipy_IS_FRACTION function from initialize.py; its dynamic result is
        // converted to bool on return.
        return !deviceScopes.TryGetValue(device, out _)
            ? throw new TICSProException($"Failed to test fraction instance: {device.Type} {device.Name} IronPython script scope is not initialized.", ExceptionSeverity.Unknown)
            : ((dynamic)_isfrac[device])(obj);
    }

    internal static bool IsFraction(Device device, string fracStr)
    {
        if (!deviceScopes.TryGetValue(device, out _))
        {
            throw new TICSProException($"Failed to create Fraction from \"{fracStr}\": {device.Type} {device.Name} IronPython script scope is not initialized.", ExceptionSeverity.Unknown);
        }
        // The scope is only checked for initialization; the test itself is done by the INI parser
        // on the trimmed text, and blank or whitespace text gives false.
        return string.IsNullOrWhiteSpace(fracStr) ? false : Parser.TryParseFractionValue(fracStr.Trim(), out _, out _, BigInteger.Zero, BigInteger.One);
    }

    internal static object AsFraction(Device device, long num, long den)
    {
        return !deviceScopes.TryGetValue(device, out _)
            ? throw new TICSProException($"Failed to create Fraction({num}, {den}): {device.Type} {device.Name} IronPython script scope is not initialized.", ExceptionSeverity.Unknown)
            : ((dynamic)_asfrac[device])(num, den);
    }

    internal static object AsFraction(Device device, (BigInteger Item1, BigInteger Item2) fracTuple)
    {
        return !deviceScopes.TryGetValue(device, out _)
            ? throw new TICSProException($"Failed to create Fraction({fracTuple.Item1}, {fracTuple.Item2}): {device.Type} {device.Name} IronPython script scope is not initialized.", ExceptionSeverity.Unknown)
            : ((dynamic)_asfrac[device])($"{fracTuple.Item1}/{fracTuple.Item2}");
    }

    internal static object AsFraction(Device device, string fracStr)
    {
        if (!deviceScopes.TryGetValue(device, out _))
        {
            throw new TICSProException($"Failed to create Fraction from input \"{fracStr}\": {device.Type} {device.Name} IronPython script scope is not initialized.", ExceptionSeverity.Unknown);
        }
        // Blank input is rejected here before the parser runs; a parse failure below throws with
        // the parser's own message.
        if (string.IsNullOrWhiteSpace(fracStr))
        {
            throw new TICSProException($"Failed to create Fraction from input \"{fracStr}\".", ExceptionSeverity.Unknown);
        }
        // The conditional assignment exists only to throw on failure; on success its value 0 is
        // discarded and fract holds the parsed pair.
        _ = Parser.TryParseFractionValue(fracStr.Trim(), out (BigInteger Item1, BigInteger Item2) fract, out string message, BigInteger.Zero, BigInteger.One)
            ? 0
            : throw new TICSProException(message, ExceptionSeverity.Unknown);

        return ((dynamic)_asfrac[device])($"{fract.Item1}/{fract.Item2}");
    }

    /// <summary>
    /// Fixes a <see cref="Fraction"/> that was loaded under a previous IronPython script scope.
    /// </summary>
    /// <param name="device">The <see cref="Device"/> whose script scope creates the new Fraction.</param>
    /// <param name="oldFraction">The <see cref="Fraction"/> created in the prior script scope.</param>
    /// <returns>A <see cref="Fraction"/> in the new script scope.</returns>
    /// <exception cref="TICSProException">Thrown if the <see cref="Device"/>'s <see cref="ScriptScope"/> is not loaded.</exception>
    internal static object AsFraction(Device device, object oldFraction)
    {
        return !deviceScopes.TryGetValue(device, out _)
            ? throw new TICSProException($"Failed to create Fraction from input \"{((dynamic)oldFraction).__repr__()}\": {device.Type} {device.Name} IronPython script scope is not initialized.", ExceptionSeverity.Unknown)
            : ((dynamic)_asfrac[device])(((dynamic)oldFraction).numerator, ((dynamic)oldFraction).denominator);
    }
    #endregion
}
