/*
 * Lets scripts and the UI act on the devices of the active profile. It covers field and register
 * access, NVM pages, selector index and text, buttons, control styling and properties, page
 * selection, GPIO, bus scanning, saving and loading configurations, and loading and unloading
 * profiles. Most operations come as a pair: a Device overload that does the work, and a
 * device-name overload that resolves the name through GetDeviceFromName and forwards. Register and
 * NVM work goes to the device's RegMap and NVM objects, and GPIO and bus work goes to
 * IOController. Bulk register operations run between Before/After IronPython hooks, and UI work is
 * marshalled through Application.Current.Dispatcher.
 */
using Microsoft.Win32;
using Pages;
using Pages.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using USBIO;

namespace API {
    /// <summary>
    /// The class keeps no instance state. The state it shares is StateMachine.ActiveProfile, which
    /// the name-resolving helpers read. Those overloads therefore throw InvalidOperationException
    /// when no profile is loaded.
    /// </summary>
    public static class InternalAPI {
        #region Variables

        /// <summary>
        /// Resolves a device name through the active profile's DevicesDictionary. There are two
        /// distinct failures: InvalidOperationException when no profile is loaded, and
        /// ArgumentException naming both the device and the profile when the key is absent. The
        /// lookup is exact dictionary matching on the name, so a misspelled or differently cased
        /// name fails here rather than later.
        /// </summary>
        internal static Device GetDeviceFromName(string deviceName) {
            if (StateMachine.ActiveProfile == null) {
                throw new InvalidOperationException("No profile is active.");
            }
            if (!StateMachine.ActiveProfile.DevicesDictionary.TryGetValue(deviceName, out Device d)) {
                throw new ArgumentException($"Device \"{deviceName}\" is not present in the active profile \"{StateMachine.ActiveProfile.Name}\".");
            }
            return d;
        }

        /// <summary>
        /// Normalizes an optional device argument that arrives as a plain object. A null argument
        /// is allowed only for a single-device profile and then resolves to Devices[0]. With two or
        /// more devices it throws ArgumentNullException. A non-null argument must already be a
        /// Device instance; a device name string is rejected with ArgumentException, because names
        /// are resolved by GetDeviceFromName and not here.
        /// </summary>
        internal static Device ResolveDeviceArgument(object device) {
            if (StateMachine.ActiveProfile == null) {
                throw new InvalidOperationException("No profile is active.");
            }
            if (device == null) {
                if (StateMachine.ActiveProfile.Devices.Count == 1) {
                    return StateMachine.ActiveProfile.Devices[0];
                } else {
                    throw new ArgumentNullException(nameof(device), "Multi-device profiles must specify a device argument");
                }
            }
            if (device is Device d) { return d; }
            throw new ArgumentException("device argument is not a device object", nameof(device));
        }


        /// <summary>
        /// Re-applies a field's current cached value by passing field.Value as the new value.
        /// Inside the two-argument overload origVal always equals value on this path. So the RegMap
        /// write happens exactly when field.Device.IsPythonActive is true, and otherwise the call
        /// only reassigns the same number.
        /// </summary>
        public static void WriteFieldValue(IMappedField field) {
            WriteFieldValue(field, field.Value);
        }
        /// <summary>
        /// Unlike the value-taking overloads, this one does not assign a value first. It resolves
        /// the name with TryGetField, whose error text names both fields and aliases, and sends the
        /// field's present value straight to RegMap.WriteFieldValue. The write happens regardless
        /// of IsPythonActive.
        /// </summary>
        public static void WriteFieldValue(Device device, string fieldName) {
            if (!device.TryGetField(fieldName, out IMappedField? field)) {
                throw new ArgumentException($"Field or Alias \"{fieldName}\" is not present in device \"{device.Name}\".");
            }
            device.RegMap.WriteFieldValue(field);
        }

        public static void WriteFieldValue(string deviceName, string fieldName) {
            WriteFieldValue(GetDeviceFromName(deviceName), fieldName);
        }

        /// <summary>
        /// Assigns the new value to the field, then decides whether to issue an explicit RegMap
        /// write. The comparison uses the value captured before the assignment.
        /// </summary>
        public static void WriteFieldValue(IMappedField field, ulong value) {
            ulong origVal = field.Value;
            field.Value = value;
            // The explicit write runs only when the value did not change and the device has Python
            // active. For example, origVal 5 and value 5 with IsPythonActive true gives a write.
            // Value 6 gives no explicit write here, and the same holds for value 5 with Python
            // inactive. SetIndex and SetText use the same "unchanged value" test.
            if (origVal == value && field.Device.IsPythonActive) {
                field.Device.RegMap.WriteFieldValue(field);
            }
        }

        public static void WriteFieldValue(Device device, string fieldName, ulong value) {
            if (!device.TryGetField(fieldName, out IMappedField? field)) {
                throw new ArgumentException($"Field or Alias \"{fieldName}\" is not present in device \"{device.Name}\".");
            }
            WriteFieldValue(field, value);
        }

        public static void WriteFieldValue(string deviceName, string fieldName, ulong value) {
            WriteFieldValue(GetDeviceFromName(deviceName), fieldName, value);
        }


        /// <summary>
        /// Goes through RegMap.ReadFieldValue and returns its result. GetFieldValue, by contrast,
        /// returns the cached field.Value without calling RegMap at all.
        /// </summary>
        public static ulong ReadFieldValue(IMappedField field) {
            return field.Device.RegMap.ReadFieldValue(field);
        }

        /// <summary>
        /// Resolves the field or alias name on the given device first. An unknown name throws
        /// ArgumentException before RegMap is touched.
        /// </summary>
        public static ulong ReadFieldValue(Device device, string fieldName) {
            if (!device.TryGetField(fieldName, out IMappedField? field)) {
                throw new ArgumentException($"Field or Alias \"{fieldName}\" is not present in device \"{device.Name}\".");
            }
            return device.RegMap.ReadFieldValue(field);
        }

        public static ulong ReadFieldValue(string deviceName, string fieldName) {
            return ReadFieldValue(GetDeviceFromName(deviceName), fieldName);
        }


        /// <summary>
        /// Returns only the in-memory field.Value. There is no RegMap call, so the result reflects
        /// whatever was last assigned or read.
        /// </summary>
        public static ulong GetFieldValue(IMappedField field) {
            return field.Value;
        }

        public static ulong GetFieldValue(Device device, string fieldName) {
            if (!device.TryGetField(fieldName, out IMappedField? field)) {
                throw new ArgumentException($"Field or Alias \"{fieldName}\" is not present in device \"{device.Name}\".");
            }
            return field.Value;
        }

        public static ulong GetFieldValue(string deviceName, string fieldName) {
            return GetFieldValue(GetDeviceFromName(deviceName), fieldName);
        }
        #endregion

        #region Registers

        /// <summary>
        /// Passes only the address, so RegMap.WriteRegister works from the value the register map
        /// already holds for that address.
        /// </summary>
        public static void WriteRegister(Device device, uint address) {
            device.RegMap.WriteRegister(address);
        }

        public static void WriteRegister(string deviceName, uint address) {
            GetDeviceFromName(deviceName).RegMap.WriteRegister(address);
        }


        /// <summary>
        /// Writes an explicit value to the address through RegMap. The address is a uint and the
        /// value a ulong, so the register width limit is enforced, if at all, inside RegMap.
        /// </summary>
        public static void WriteRegister(Device device, uint address, ulong value) {
            device.RegMap.WriteRegister(address, value);
        }

        public static void WriteRegister(string deviceName, uint address, ulong value) {
            GetDeviceFromName(deviceName).RegMap.WriteRegister(address, value);
        }


        /// <summary>
        /// Reads through RegMap.ReadRegister. GetRegister below is the RegMap accessor named for
        /// the held value.
        /// </summary>
        public static ulong ReadRegister(Device device, uint address) {
            return device.RegMap.ReadRegister(address);
        }

        public static ulong ReadRegister(string deviceName, uint address) {
            return GetDeviceFromName(deviceName).RegMap.ReadRegister(address);
        }


        /// <summary>
        /// Returns RegMap.GetRegister for the address, the counterpart to ReadRegister that does
        /// not use the Read call.
        /// </summary>
        public static ulong GetRegister(Device device, uint address) {
            return device.RegMap.GetRegister(address);
        }

        public static ulong GetRegister(string deviceName, uint address) {
            return GetDeviceFromName(deviceName).RegMap.GetRegister(address);
        }


        /// <summary>
        /// Script lists arrive as IEnumerable&lt;dynamic&gt; and are converted by
        /// CoercePythonList.ToUInt before RegMap sees them. The parameter name is passed so a
        /// conversion error can point at "addresses".
        /// </summary>
        public static void WriteManyRegisters(Device device, IEnumerable<dynamic> addresses) {
            device.RegMap.WriteManyRegisters(CoercePythonList.ToUInt(addresses, nameof(addresses)));
        }

        public static void WriteManyRegisters(string deviceName, IEnumerable<dynamic> addresses) {
            GetDeviceFromName(deviceName).RegMap.WriteManyRegisters(CoercePythonList.ToUInt(addresses, nameof(addresses)));
        }


        /// <summary>
        /// Addresses and values are coerced separately, to uint and ulong respectively. How the two
        /// sequences are paired, and what happens when their lengths differ, is left to
        /// RegMap.WriteManyRegisters.
        /// </summary>
        public static void WriteManyRegisters(Device device, IEnumerable<dynamic> addresses, IEnumerable<dynamic> values) {
            device.RegMap.WriteManyRegisters(CoercePythonList.ToUInt(addresses, nameof(addresses)), CoercePythonList.ToULong(values, nameof(values)));
        }

        public static void WriteManyRegisters(string deviceName, IEnumerable<dynamic> addresses, IEnumerable<dynamic> values) {
            GetDeviceFromName(deviceName).RegMap.WriteManyRegisters(CoercePythonList.ToUInt(addresses, nameof(addresses)), CoercePythonList.ToULong(values, nameof(values)));
        }


        /// <summary>
        /// Returns one ulong per coerced address, as produced by RegMap.ReadManyRegisters.
        /// </summary>
        public static ulong[] ReadManyRegisters(Device device, IEnumerable<dynamic> addresses) {
            return device.RegMap.ReadManyRegisters(CoercePythonList.ToUInt(addresses, nameof(addresses)));
        }

        public static ulong[] ReadManyRegisters(string deviceName, IEnumerable<dynamic> addresses) {
            return GetDeviceFromName(deviceName).RegMap.ReadManyRegisters(CoercePythonList.ToUInt(addresses, nameof(addresses)));
        }


        public static ulong[] GetManyRegisters(Device device, IEnumerable<dynamic> addresses) {
            return device.RegMap.GetManyRegisters(CoercePythonList.ToUInt(addresses, nameof(addresses)));
        }

        public static ulong[] GetManyRegisters(string deviceName, IEnumerable<dynamic> addresses) {
            return GetDeviceFromName(deviceName).RegMap.GetManyRegisters(CoercePythonList.ToUInt(addresses, nameof(addresses)));
        }


        /// <summary>
        /// Brackets RegMap.WriteAllRegisters with the Before and After hooks. If the Before hook
        /// returns an InvalidOperationException, it is thrown inside the try so the After hook
        /// still sees it. The After hook receives the exception on failure or null on success, and
        /// in both paths it runs after a dispatcher flush. A failure is rethrown to the caller
        /// after the After hook.
        /// </summary>
        public static void WriteAllRegisters(Device device) {
            // The Before hook's return value is checked with "as": any other returned type, or
            // null, is ignored and the write proceeds.
            var hookException = IronPythonManager.Hook(device, IPyHooks.Before_WriteAllRegisters) as InvalidOperationException;
            try {
                if (hookException != null) {
                    throw hookException;
                }
                device.RegMap.WriteAllRegisters();
            } catch (Exception ex) {
                // Invoking an empty action at Background priority makes the calling thread wait
                // until the dispatcher has gone through queued work of higher priority. This way
                // UI updates caused by the write are processed before the After hook runs.
                Application.Current.Dispatcher.Invoke(() => { }, DispatcherPriority.Background);
                IronPythonManager.Hook(device, IPyHooks.After_WriteAllRegisters, ex);
                // A bare throw rethrows the original exception with its stack trace, after the
                // After hook has been told about it.
                throw;
            }
            Application.Current.Dispatcher.Invoke(() => { }, DispatcherPriority.Background);
            IronPythonManager.Hook(device, IPyHooks.After_WriteAllRegisters, null);
        }

        public static void WriteAllRegisters(string deviceName) {
            WriteAllRegisters(GetDeviceFromName(deviceName));
        }


        /// <summary>
        /// Uses the same hook bracket as WriteAllRegisters, and the Before hook is also given
        /// discardOutput. The registers are read even when discardOutput is true. That flag only
        /// changes what is returned.
        /// </summary>
        public static (uint[] Addresses, ulong[] Values) ReadAllRegisters(Device device, bool discardOutput = false) {
            var hookException = IronPythonManager.Hook(device, IPyHooks.Before_ReadAllRegisters, discardOutput) as InvalidOperationException;
            uint[] addresses;
            ulong[] values;
            try {
                if (hookException != null) {
                    throw hookException;
                }
                (addresses, values) = device.RegMap.ReadAllRegisters();
            } catch (Exception ex) {
                Application.Current.Dispatcher.Invoke(() => { }, DispatcherPriority.Background);
                IronPythonManager.Hook(device, IPyHooks.After_ReadAllRegisters, ex);
                throw;
            }
            Application.Current.Dispatcher.Invoke(() => { }, DispatcherPriority.Background);
            IronPythonManager.Hook(device, IPyHooks.After_ReadAllRegisters, null);
            // With discardOutput true the caller receives two empty arrays instead of the read
            // addresses and values. The read and both hooks have still happened.
            return discardOutput ? (Array.Empty<uint>(), Array.Empty<ulong>()) : (addresses, values);
        }

        public static (uint[] Addresses, ulong[] Values) ReadAllRegisters(string deviceName, bool discardOutput = false) {
            return ReadAllRegisters(GetDeviceFromName(deviceName), discardOutput);
        }


        /// <summary>
        /// Returns RegMap.GetAllRegisters directly. There are no hooks and no dispatcher flush,
        /// unlike ReadAllRegisters.
        /// </summary>
        public static (uint[] Addresses, ulong[] Values) GetAllRegisters(Device device) {
            return device.RegMap.GetAllRegisters();
        }

        public static (uint[] Addresses, ulong[] Values) GetAllRegisters(string deviceName) {
            return GetDeviceFromName(deviceName).RegMap.GetAllRegisters();
        }


        /// <summary>
        /// Imports a register file into the device's register map. It reads the lines, picks a
        /// parser by the first line, reports address and size conflicts, and then confirms with a
        /// message box unless bypassPopup is set. It then imports, logs the registers that had no
        /// counterpart on either side, and updates the window title. Every exception, including the
        /// user's cancel, reaches the After hook before being rethrown.
        /// </summary>
        public static void ImportRegisters(Device device, string filePath, bool bypassPopup = false) {
            var hookException = IronPythonManager.Hook(device, IPyHooks.Before_ImportRegisters, filePath, bypassPopup) as InvalidOperationException;
            try {
                if (hookException != null) {
                    throw hookException;
                }
                // Reads the file as UTF-8. An empty file, meaning zero lines, is rejected with
                // FileFormatException before any parsing.
                string[] lines = File.ReadAllLines(filePath, new UTF8Encoding(false));
                if (lines.Length == 0) {
                    throw new FileFormatException($"File \"{filePath}\" is empty.");
                }
                // The format is chosen only by whether the first line starts with "# tp2". Any
                // other first line, including one with leading spaces, takes the
                // ProcessInputLinesTP1 path.
                bool isTP2 = lines[0].StartsWith("# tp2");  // File Format version has been hardcoded in here.
                var lineList = isTP2 ? device.RegMap.ProcessInputLinesTP2(lines) : device.RegMap.ProcessInputLinesTP1(lines);
                // Address conflicts are collected only for TP1 input. For TP2 input an empty list
                // is used, so a TP2 import can prompt only for register size conflicts.
                var addressConflicts = isTP2 ? new List<string>(): lineList.Where(l => l.AddressConflict).Select(l => l.GetAddressConflictString()).ToList();
                var regSizeConflicts = lineList.Where(l => l.RegSizeConflict).Select(l => l.GetRegSizeConflictString()).ToList();

                ActivityLog.LogMessage(addressConflicts, LogLevel.Warning);
                ActivityLog.LogMessage(regSizeConflicts, LogLevel.Warning);
                // The prompt appears only when at least one conflict exists. With bypassPopup the
                // conflicts are still logged as warnings and the import proceeds, with an extra
                // activity message noting the bypass.
                if (regSizeConflicts.Count > 0 || addressConflicts.Count > 0) {
                    if (bypassPopup) {
                        ActivityLog.LogMessage($"API call bypassed manual confirmation - valid input assumed.", LogLevel.Activity);
                    } else {
                        string addressConflictStr, regSizeConflictStr;
                        // Builds one line of the prompt per conflict kind. For example, 0 address
                        // conflicts gives an empty string, 1 gives "- 1 line with address
                        // mismatch", and 3 gives "- 3 lines with address mismatch". In each
                        // non-empty case a note says the embedded address will be used.
                        addressConflictStr = addressConflicts.Count switch {
                            0 => string.Empty,
                            1 => $"- 1 line with address mismatch\r\n  (embedded address will be used)\r\n",
                            _ => $"- {addressConflicts.Count} lines with address mismatch\r\n  (embedded address will be used)\r\n",
                        };
                        regSizeConflictStr = regSizeConflicts.Count switch {
                            0 => string.Empty,
                            1 => $"- 1 line with data length truncated\r\n",
                            _ => $"- {regSizeConflicts.Count} lines with data length truncated\r\n",
                        };
                        var result = MainWindow.ShowMessageBox("Potential import issues detected:\r\n" +
                            $"{addressConflictStr}{regSizeConflictStr}" +
                            $"\r\nContinue import?", "Potential Import Conflict", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                        // Any answer other than Yes, including closing the box, throws
                        // OperationCanceledException. The register map is therefore not changed,
                        // because RegMap.ImportRegisters has not run yet.
                        if (result != MessageBoxResult.Yes) {
                            throw new OperationCanceledException("Register import canceled by user.");
                        }
                    }
                }
                // RegMap.ImportRegisters returns two lists: map registers the file did not cover,
                // and file addresses the map does not define. Both are only logged; neither stops
                // the import.
                var (UnusedRegisters, ImportOnlyAddresses) = device.RegMap.ImportRegisters(lineList);
                if (UnusedRegisters.Count > 0) {
                    // Chooses the wording by count. For example, one entry gives "Register X is
                    // defined ... but is not present", and two entries give "Registers X, Y are
                    // defined ... but are not present".
                    string pluralS = (UnusedRegisters.Count > 1) ? "s" : "";
                    string isOrAre = (UnusedRegisters.Count > 1) ? "are" : "is";
                    ActivityLog.LogMessage($"Register{pluralS} {string.Join(", ", UnusedRegisters)} {isOrAre} defined in register map, but {isOrAre} not present in imported file.", LogLevel.Activity);
                }
                if (ImportOnlyAddresses.Count > 0) {
                    string pluralS = (ImportOnlyAddresses.Count > 1) ? "s" : "";
                    string isOrAre = (ImportOnlyAddresses.Count > 1) ? "are" : "is";
                    ActivityLog.LogMessage($"Register{pluralS} {string.Join(", ", ImportOnlyAddresses)} {isOrAre} not defined in register map, but {isOrAre} present in imported file and could be written.", LogLevel.Activity);
                }
                // The second argument is false, so the title treats an imported file as not being
                // in the default folder. LoadConfiguration passes a computed value here instead.
                MainWindow.SetTitle(filePath, false);
                ActivityLog.LogMessage($"File imported successfully: {filePath}.", LogLevel.Activity);
            } catch (Exception ex) {
                Application.Current.Dispatcher.Invoke(() => { }, DispatcherPriority.Background);
                IronPythonManager.Hook(device, IPyHooks.After_ImportRegisters, ex);
                throw;
            }
            Application.Current.Dispatcher.Invoke(() => { }, DispatcherPriority.Background);
            IronPythonManager.Hook(device, IPyHooks.After_ImportRegisters, null);
        }

        public static void ImportRegisters(string deviceName, string filePath, bool bypassPopup = false) {
            ImportRegisters(GetDeviceFromName(deviceName), filePath, bypassPopup);
        }


        /// <summary>
        /// Wraps the export in the same Before/After hook bracket as the bulk register operations.
        /// The Before hook receives the target path.
        /// </summary>
        public static void ExportRegisters(Device device, string filePath) {
            var hookException = IronPythonManager.Hook(device, IPyHooks.Before_ExportRegisters, filePath) as InvalidOperationException;
            try {
                if (hookException != null) {
                    throw hookException;
                }
                // The header comes from the active profile. With no profile the null-conditional
                // yields null, which is turned into an explicit exception so the After hook can
                // report it.
                var header = StateMachine.ActiveProfile?.GenerateRegisterExportHeader();
                if (header == null) {
                    throw new NullReferenceException("No profile is active.");
                }
                // RegMap.ExportRegisters is given the header object. The file text is then
                // header.ToString(), written as UTF-8 without a byte order mark, and it replaces
                // any existing file at the path.
                device.RegMap.ExportRegisters(header);
                File.WriteAllText(filePath, header.ToString(), new UTF8Encoding(false));
                ActivityLog.LogMessage("File exported successfully: \"" + filePath + "\"", LogLevel.Activity);
            } catch (Exception ex) {
                Application.Current.Dispatcher.Invoke(() => { }, DispatcherPriority.Background);
                IronPythonManager.Hook(device, IPyHooks.After_ExportRegisters, ex);
                throw;
            }
            Application.Current.Dispatcher.Invoke(() => { }, DispatcherPriority.Background);
            IronPythonManager.Hook(device, IPyHooks.After_ExportRegisters, null);
        }

        public static void ExportRegisters(string deviceName, string filePath) {
            ExportRegisters(GetDeviceFromName(deviceName), filePath);
        }

        /// <summary>
        /// The null-conditional makes this a no-op for a device without a register map, rather than
        /// throwing.
        /// </summary>
        public static void SetUncertainPageState(Device device) {
            device.RegMap?.SetUncertainPageState();
        }

        public static void SetUncertainPageState(string deviceName) {
            GetDeviceFromName(deviceName).RegMap?.SetUncertainPageState();
        }
        #endregion

        #region NVM

        /// <summary>
        /// Resolves a device name and its NVM in one step. It throws when no profile is active,
        /// when the name is unknown (with a message that differs from GetDeviceFromName's), or when
        /// the device has no NVM.
        /// </summary>
        private static NVM NVMDeviceTest(string deviceName) {
            if (StateMachine.ActiveProfile == null) {
                throw new InvalidOperationException("No profile is active.");
            }
            if (!StateMachine.ActiveProfile.DevicesDictionary.TryGetValue(deviceName, out Device d)) {
                throw new ArgumentException($"Device argument \"{deviceName}\" not found.");
            }
            if (d.NVM == null) {
                throw new InvalidOperationException($"Device \"{d.Name}\" does not have NVM.");
            }
            return d.NVM;
        }

        /// <summary>
        /// Checks only that the device has NVM. It does not consult the active profile, so it also
        /// works for a Device object that is not part of the current profile.
        /// </summary>
        private static NVM NVMDeviceTest(Device device) {
            if (device.NVM == null) {
                throw new InvalidOperationException($"Device \"{device.Name}\" does not have NVM.");
            }
            return device.NVM;
        }


        /// <summary>
        /// A page can be addressed by a numeric pageFlag or by a pageName. Both forms pass straight
        /// through to the NVM object, which resolves them and reports errors.
        /// </summary>
        public static SpanMapping GetNVMFieldMetadata(Device device, string nvmFieldName, uint pageFlag) {
            return NVMDeviceTest(device).GetFieldMetadata(nvmFieldName, pageFlag);
        }

        public static SpanMapping GetNVMFieldMetadata(string deviceName, string nvmFieldName, uint pageFlag) {
            return NVMDeviceTest(deviceName).GetFieldMetadata(nvmFieldName, pageFlag);
        }


        public static SpanMapping GetNVMFieldMetadata(Device device, string nvmFieldName, string pageName) {
            return NVMDeviceTest(device).GetFieldMetadata(nvmFieldName, pageName);
        }

        public static SpanMapping GetNVMFieldMetadata(string deviceName, string nvmFieldName, string pageName) {
            return NVMDeviceTest(deviceName).GetFieldMetadata(nvmFieldName, pageName);
        }


        /// <summary>
        /// These overloads take the field or variable object itself and find its device through
        /// fieldOrVariable.Device, so no name lookup is needed.
        /// </summary>
        public static SpanMapping GetNVMFieldMetadata(IDV2Numeric<ulong> fieldOrVariable, uint pageFlag) {
            return NVMDeviceTest(fieldOrVariable.Device).GetFieldMetadata(fieldOrVariable, pageFlag);
        }

        public static SpanMapping GetNVMFieldMetadata(IDV2Numeric<ulong> fieldOrVariable, string pageName) {
            return NVMDeviceTest(fieldOrVariable.Device).GetFieldMetadata(fieldOrVariable, pageName);
        }


        /// <summary>
        /// Without a page argument, the metadata for one field comes back as a dictionary keyed by
        /// uint, with one SpanMapping per key.
        /// </summary>
        public static Dictionary<uint, SpanMapping> GetNVMFieldMetadata(Device device, string fieldName) {
            return NVMDeviceTest(device).GetFieldMetadata(fieldName);
        }

        public static Dictionary<uint, SpanMapping> GetNVMFieldMetadata(string deviceName, string fieldName) {
            return NVMDeviceTest(deviceName).GetFieldMetadata(fieldName);
        }


        public static Dictionary<uint, SpanMapping> GetNVMFieldMetadata(IDV2Numeric<ulong> fieldOrVariable) {
            return NVMDeviceTest(fieldOrVariable.Device).GetFieldMetadata(fieldOrVariable);
        }


        /// <summary>
        /// With only a device, the result covers the whole NVM: a string-keyed dictionary of the
        /// per-field uint-keyed SpanMapping dictionaries.
        /// </summary>
        public static Dictionary<string, Dictionary<uint, SpanMapping>> GetNVMFieldMetadata(Device device) {
            return NVMDeviceTest(device).GetFieldMetadata();
        }

        public static Dictionary<string, Dictionary<uint, SpanMapping>> GetNVMFieldMetadata(string deviceName) {
            return NVMDeviceTest(deviceName).GetFieldMetadata();
        }


        public static ulong GetNVMFieldValue(Device device, string fieldName, uint pageFlag) {
            return NVMDeviceTest(device).GetFieldValue(fieldName, pageFlag);
        }

        public static ulong GetNVMFieldValue(string deviceName, string fieldName, uint pageFlag) {
            return NVMDeviceTest(deviceName).GetFieldValue(fieldName, pageFlag);
        }


        public static ulong GetNVMFieldValue(Device device, string fieldName, string pageName) {
            return NVMDeviceTest(device).GetFieldValue(fieldName, pageName);
        }

        public static ulong GetNVMFieldValue(string deviceName, string fieldName, string pageName) {
            return NVMDeviceTest(deviceName).GetFieldValue(fieldName, pageName);
        }


        public static ulong GetNVMFieldValue(IDV2Numeric<ulong> fieldOrVariable, uint pageFlag) {
            return NVMDeviceTest(fieldOrVariable.Device).GetFieldValue(fieldOrVariable, pageFlag);
        }

        public static ulong GetNVMFieldValue(IDV2Numeric<ulong> fieldOrVariable, string pageName) {
            return NVMDeviceTest(fieldOrVariable.Device).GetFieldValue(fieldOrVariable, pageName);
        }


        /// <summary>
        /// These overloads pass no value. They hand the field name and page to NVM.SetFieldValue,
        /// which determines what value is stored.
        /// </summary>
        public static void SetNVMFieldValue(Device device, string fieldName, uint pageFlag) {
            NVMDeviceTest(device).SetFieldValue(fieldName, pageFlag);
        }

        public static void SetNVMFieldValue(string deviceName, string fieldName, uint pageFlag) {
            NVMDeviceTest(deviceName).SetFieldValue(fieldName, pageFlag);
        }


        public static void SetNVMFieldValue(Device device, string fieldName, string pageName) {
            NVMDeviceTest(device).SetFieldValue(fieldName, pageName);

        }

        public static void SetNVMFieldValue(string deviceName, string fieldName, string pageName) {
            NVMDeviceTest(deviceName).SetFieldValue(fieldName, pageName);
        }



        /// <summary>
        /// Stores an explicit ulong value for the named field on the page given by flag or name.
        /// </summary>
        public static void SetNVMFieldValue(Device device, string fieldName, ulong value, uint pageFlag) {
            NVMDeviceTest(device).SetFieldValue(fieldName, value, pageFlag);
        }

        public static void SetNVMFieldValue(string deviceName, string fieldName, ulong value, uint pageFlag) {
            NVMDeviceTest(deviceName).SetFieldValue(fieldName, value, pageFlag);
        }


        public static void SetNVMFieldValue(Device device, string fieldName, ulong value, string pageName) {
            NVMDeviceTest(device).SetFieldValue(fieldName, value, pageName);
        }

        public static void SetNVMFieldValue(string deviceName, string fieldName, ulong value, string pageName) {
            NVMDeviceTest(deviceName).SetFieldValue(fieldName, value, pageName);
        }


        public static void SetNVMFieldValue(IDV2Numeric<ulong> fieldOrVariable, uint pageFlag) {
            NVMDeviceTest(fieldOrVariable.Device).SetFieldValue(fieldOrVariable, pageFlag);
        }

        public static void SetNVMFieldValue(IDV2Numeric<ulong> fieldOrVariable, string pageName) {
            NVMDeviceTest(fieldOrVariable.Device).SetFieldValue(fieldOrVariable, pageName);
        }

        public static void SetNVMFieldValue(IDV2Numeric<ulong> fieldOrVariable, ulong value, uint pageFlag) {
            NVMDeviceTest(fieldOrVariable.Device).SetFieldValue(fieldOrVariable, value, pageFlag);
        }

        public static void SetNVMFieldValue(IDV2Numeric<ulong> fieldOrVariable, ulong value, string pageName) {
            NVMDeviceTest(fieldOrVariable.Device).SetFieldValue(fieldOrVariable, value, pageName);
        }


        /// <summary>
        /// Reads an NVM row by address. The overloads without a page argument leave the page choice
        /// to the NVM object.
        /// </summary>
        public static ulong GetNVMRow(Device device, uint address) {
            return NVMDeviceTest(device).GetRow(address);
        }

        public static ulong GetNVMRow(string deviceName, uint address) {
            return NVMDeviceTest(deviceName).GetRow(address);
        }


        public static ulong GetNVMRow(Device device, uint address, uint pageFlag) {
            return NVMDeviceTest(device).GetRow(address, pageFlag);
        }

        public static ulong GetNVMRow(string deviceName, uint address, uint pageFlag) {
            return NVMDeviceTest(deviceName).GetRow(address, pageFlag);
        }


        public static ulong GetNVMRow(Device device, uint address, string pageName) {
            return NVMDeviceTest(device).GetRow(address, pageName);
        }

        public static ulong GetNVMRow(string deviceName, uint address, string pageName) {
            return NVMDeviceTest(deviceName).GetRow(address, pageName);
        }


        /// <summary>
        /// Writes a whole row value at the given address. The page can be given by flag or by name,
        /// or left to the NVM object.
        /// </summary>
        public static void SetNVMRow(Device device, uint address, ulong value) {
            NVMDeviceTest(device).SetRow(address, value);
        }

        public static void SetNVMRow(string deviceName, uint address, ulong value) {
            NVMDeviceTest(deviceName).SetRow(address, value);
        }


        public static void SetNVMRow(Device device, uint address, ulong value, uint pageFlag) {
            NVMDeviceTest(device).SetRow(address, value, pageFlag);
        }

        public static void SetNVMRow(string deviceName, uint address, ulong value, uint pageFlag) {
            NVMDeviceTest(deviceName).SetRow(address, value, pageFlag);
        }


        public static void SetNVMRow(Device device, uint address, ulong value, string pageName) {
            NVMDeviceTest(device).SetRow(address, value, pageName);
        }

        public static void SetNVMRow(string deviceName, uint address, ulong value, string pageName) {
            NVMDeviceTest(deviceName).SetRow(address, value, pageName);
        }


        /// <summary>
        /// Copies the register contents into an NVM page. CopyNVMPageToRegisters below does the
        /// reverse direction on the same page identifiers.
        /// </summary>
        public static void CopyRegistersToNVMPage(Device device, uint pageFlag) {
            NVMDeviceTest(device).CopyRegistersToPage(pageFlag);
        }

        public static void CopyRegistersToNVMPage(string deviceName, uint pageFlag) {
            NVMDeviceTest(deviceName).CopyRegistersToPage(pageFlag);
        }


        public static void CopyRegistersToNVMPage(Device device, string pageName) {
            NVMDeviceTest(device).CopyRegistersToPage(pageName);
        }

        public static void CopyRegistersToNVMPage(string deviceName, string pageName) {
            NVMDeviceTest(deviceName).CopyRegistersToPage(pageName);
        }


        public static void CopyNVMPageToRegisters(Device device, uint pageFlag) {
            NVMDeviceTest(device).CopyPageToRegisters(pageFlag);
        }

        public static void CopyNVMPageToRegisters(string deviceName, uint pageFlag) {
            NVMDeviceTest(deviceName).CopyPageToRegisters(pageFlag);
        }


        public static void CopyNVMPageToRegisters(Device device, string pageName) {
            NVMDeviceTest(device).CopyPageToRegisters(pageName);
        }

        public static void CopyNVMPageToRegisters(string deviceName, string pageName) {
            NVMDeviceTest(deviceName).CopyPageToRegisters(pageName);
        }


        /// <summary>
        /// Both script lists are coerced and materialized into arrays before the NVM import,
        /// addresses to uint and data to ulong. A conversion error is reported against the named
        /// parameter before NVM is touched.
        /// </summary>
        public static void ImportNVM(Device device, IEnumerable<dynamic> addresses, IEnumerable<dynamic> data) {
            NVMDeviceTest(device).ImportNVM(CoercePythonList.ToUInt(addresses, nameof(addresses)).ToArray(), CoercePythonList.ToULong(data, nameof(data)).ToArray());
        }


        public static void ImportNVM(Device device, IEnumerable<dynamic> addresses, IEnumerable<dynamic> data, uint pageFlag) {
            NVMDeviceTest(device).ImportNVM(CoercePythonList.ToUInt(addresses, nameof(addresses)).ToArray(), CoercePythonList.ToULong(data, nameof(data)).ToArray(), pageFlag);
        }


        public static void ImportNVM(Device device, IEnumerable<dynamic> addresses, IEnumerable<dynamic> data, string pageName) {
            NVMDeviceTest(device).ImportNVM(CoercePythonList.ToUInt(addresses, nameof(addresses)).ToArray(), CoercePythonList.ToULong(data, nameof(data)).ToArray(), pageName);
        }


        public static void ImportNVM(string deviceName, IEnumerable<dynamic> addresses, IEnumerable<dynamic> data) {
            NVMDeviceTest(deviceName).ImportNVM(CoercePythonList.ToUInt(addresses, nameof(addresses)).ToArray(), CoercePythonList.ToULong(data, nameof(data)).ToArray());
        }


        public static void ImportNVM(string deviceName, IEnumerable<dynamic> addresses, IEnumerable<dynamic> data, uint pageFlag) {
            NVMDeviceTest(deviceName).ImportNVM(CoercePythonList.ToUInt(addresses, nameof(addresses)).ToArray(), CoercePythonList.ToULong(data, nameof(data)).ToArray(), pageFlag);
        }


        public static void ImportNVM(string deviceName, IEnumerable<dynamic> addresses, IEnumerable<dynamic> data, string pageName) {
            NVMDeviceTest(deviceName).ImportNVM(CoercePythonList.ToUInt(addresses, nameof(addresses)).ToArray(), CoercePythonList.ToULong(data, nameof(data)).ToArray(), pageName);
        }


        /// <summary>
        /// Returns parallel arrays of addresses and data. The page can be given by flag or by name,
        /// or left to the NVM object.
        /// </summary>
        public static (uint[] Addresses, ulong[] Data) ExportNVM(Device device) {
            return NVMDeviceTest(device).ExportNVM();
        }

        public static (uint[] Addresses, ulong[] Data) ExportNVM(string deviceName) {
            return NVMDeviceTest(deviceName).ExportNVM();
        }


        public static (uint[] Addresses, ulong[] Data) ExportNVM(Device device, uint pageFlag) {
            return NVMDeviceTest(device).ExportNVM(pageFlag);
        }

        public static (uint[] Addresses, ulong[] Data) ExportNVM(string deviceName, uint pageFlag) {
            return NVMDeviceTest(deviceName).ExportNVM(pageFlag);
        }


        public static (uint[] Addresses, ulong[] Data) ExportNVM(Device device, string pageName) {
            return NVMDeviceTest(device).ExportNVM(pageName);
        }

        public static (uint[] Addresses, ulong[] Data) ExportNVM(string deviceName, string pageName) {
            return NVMDeviceTest(deviceName).ExportNVM(pageName);
        }
        #endregion

        #region Selector
        /// <summary>
        /// Only selector-style objects have an index; anything else throws ArgumentException naming
        /// the object. Mapped fields get the same unchanged-value rule as WriteFieldValue. Other
        /// selectors just forward to SetIndex.
        /// </summary>
        public static void SetIndex(IDV2 fieldOrVariable, int index, string styleKey = "") {
            if (fieldOrVariable is not IDV2Selector variable) {
                throw new ArgumentException(
                    $"fieldOrVariable \"{fieldOrVariable.Name}\" is not a selector-style field or variable, and has no index to set.");
            }
            if (fieldOrVariable is IMappedField f) {
                ulong original = f.Value;
                variable.SetIndex(index, styleKey);
                // If the new index produced the same field value, the RegMap write is issued
                // explicitly. For example, moving from index 2 to index 3 where both map to value
                // 0x10 still sends the write.
                if (original == f.Value) {  // index change made no change to the value (e.g. Calculator_2_2_x.)
                    variable.Device.RegMap.WriteFieldValue(f);
                }
            } else {
                variable.SetIndex(index, styleKey);  // This part is non-blocking; blocking is handled upstream at the API entry point for the variable
            }
        }

        /// <summary>
        /// The name is looked up in device.Fields first and then in device.Variables, so a name
        /// present in both is treated as a field. There is no lookup in device.Aliases here, unlike
        /// SetUIProperty. A field that is not a selector gets a message pointing to WriteFieldValue
        /// instead.
        /// </summary>
        public static void SetIndex(Device device, string fieldOrVariableName, int index, string styleKey = "") {
            if (device.Fields.TryGetValue(fieldOrVariableName, out IMappedField? field)) {
                if (field is not IDV2Selector sf) {
                    throw new ArgumentException(
                        $"fieldOrVariableName \"{fieldOrVariableName}\" is not a selector-style field; use WriteFieldValue API.");
                }
                ulong original = field.Value;
                sf.SetIndex(index, styleKey);
                if (original == field.Value) {  // index change made no change to the value (e.g. Calculator_2_2_x.)
                    device.RegMap.WriteFieldValue(field);
                }
            } else if (device.Variables.TryGetValue(fieldOrVariableName, out IDV2? variable)) {
                if (variable is not IDV2Selector variableSelector) {
                    throw new ArgumentException(
                        $"fieldOrVariableName \"{fieldOrVariableName}\" is not a selector-style variable, and has no index to set.");
                }
                variableSelector.SetIndex(index, styleKey);  // No RegMap interaction, so this can just pass through to IDV2Selector.SetIndex
            } else {
                throw new ArgumentException(
                    $"{nameof(fieldOrVariableName)} \"{fieldOrVariableName}\" is not a field or variable present in device \"{device.Name}\".");
            }
        }

        public static void SetIndex(string deviceName, string fieldOrVariableName, int index, string styleKey = "") {
            SetIndex(GetDeviceFromName(deviceName), fieldOrVariableName, index, styleKey);
        }

        /// <summary>
        /// Throws InvalidCastException for non-selectors. The message says "field" when the object
        /// is an IMappedField and "variable" otherwise.
        /// </summary>
        public static int GetIndex(IDV2 fieldOrVariable, string styleKey = "") {
            if (fieldOrVariable is not IDV2Selector variable) {
                throw new InvalidCastException(
                    $"{nameof(fieldOrVariable)} \"{fieldOrVariable.Name}\" is not a selector-style {((fieldOrVariable is IMappedField f) ? "field" : "variable")}, and has no index to get.");
            }
            return variable.GetIndex(styleKey);
        }

        /// <summary>
        /// Uses the same lookup order as SetIndex, fields before variables, and then reuses the
        /// object overload for the type check.
        /// </summary>
        public static int GetIndex(Device device, string fieldOrVariableName, string styleKey = "") {
            if (device.Fields.TryGetValue(fieldOrVariableName, out IMappedField? field)) {
                return GetIndex(field, styleKey);
            } else if (device.Variables.TryGetValue(fieldOrVariableName, out IDV2? variable)) {
                return GetIndex(variable, styleKey);
            }
            throw new ArgumentException($"{nameof(fieldOrVariableName)} \"{fieldOrVariableName}\" is not a field or variable present in device \"{device.Name}\".");
        }

        public static int GetIndex(string deviceName, string fieldOrVariableName, string styleKey = "") {
            return GetIndex(GetDeviceFromName(deviceName), fieldOrVariableName, styleKey);
        }

        /// <summary>
        /// The order of type tests decides the path. A mapped field that is also a selector uses
        /// SetText with the unchanged-value write. Any other mapped field is deserialized from the
        /// text, even if it is a DVControl. A non-mapped selector uses SetText. Everything else is
        /// deserialized unless it is a DVControl, which throws.
        /// </summary>
        public static void SetText(IDV2 variable, string text, string indirectionKey = "") {
            if (variable is IMappedField f) {
                Device device = f.Device;
                if (variable is IDV2Selector variableSelector) {
                    ulong original = f.Value;
                    variableSelector.SetText(text, indirectionKey);
                    if (original == f.Value) {  // text change mets no change to the value (e.g. Calculator_2_2_x.)
                        device.RegMap.WriteFieldValue(f);
                    }
                } else { // Variables that inherit from IMappedField but not IDV2Selector are variables that are not selectors but still map to registers/NVM.
                    variable.Deserialize(text);  // The only such variable type I know of is control_spin_checkbox_register_variable.
                }
            } else if (variable is IDV2Selector variableSelector) {
                variableSelector.SetText(text, indirectionKey);
            } else if (variable is not DVControl) {  // classes that inherit from DVControl (primarily lambdavariable) are not supported.
                variable.Deserialize(text);
            } else {
                throw new ArgumentException($"Variable \"{variable.Name}\" is not a text-serializable variable.");
            }
        }

        /// <summary>
        /// Uses the same rules as the object overload, resolved by name with fields first, then
        /// variables. A name found in neither throws ArgumentException naming the device.
        /// </summary>
        public static void SetText(Device d, string variableName, string text, string indirectionKey = "") {
            if (d.Fields.TryGetValue(variableName, out IMappedField? field)) {
                if (field is IDV2Selector variableSelector) {
                    ulong original = field.Value;
                    variableSelector.SetText(text, indirectionKey);
                    if (original == field.Value) {  // text change mets no change to the value (e.g. Calculator_2_2_x.)
                        d.RegMap.WriteFieldValue(field);
                    }
                } else {    // Fields that inherit from IMappedField but not IDV2Selector are variables that are not selectors but still map to registers/NVM.
                    field.Deserialize(text);  // The only such variable type I know of is control_spin_checkbox_register_variable.
                }
            } else if (d.Variables.TryGetValue(variableName, out IDV2? variable)) {
                if (variable is IDV2Selector variableSelector) {
                    variableSelector.SetText(text, indirectionKey);
                } else if (variable is not DVControl) { // classes that inherit from DVControl (primarily lambdavariable) are not supported.
                    variable.Deserialize(text);
                } else {
                    throw new ArgumentException($"Variable \"{variableName}\" is not a text-serializable variable.");
                }
            } else {
                throw new ArgumentException(
                    $"Variable identifier \"{variableName}\" is not a field or variable present in device \"{d.Name}\".");
            }
        }

        public static void SetText(string deviceName, string variableName, string text, string indirectionKey = "") {
            SetText(GetDeviceFromName(deviceName), variableName, text, indirectionKey);
        }

        /// <summary>
        /// Selectors return GetText for the indirectionKey. Other objects return Serialize(),
        /// except DVControl types, which throw. The indirectionKey is ignored for non-selectors.
        /// </summary>
        public static string GetText(IDV2 variable, string indirectionKey = "") {
            if (variable is IDV2Selector variableSelector) {
                return variableSelector.GetText(indirectionKey);
            } else if (variable is not DVControl) {  // classes that inherit from DVControl (primarily lambdavariable) are not supported.
                return variable.Serialize();
            } else {
                throw new ArgumentException($"Variable \"{variable.Name}\" is not a text-serializable variable.");
            }
        }

        /// <summary>
        /// Searches Fields before Variables and delegates to the object overload, so a mapped
        /// non-selector field yields its Serialize() text.
        /// </summary>
        public static string GetText(Device d, string variableName, string indirectionKey = "") {
            if (d.Fields.TryGetValue(variableName, out IMappedField? field)) {
                return GetText(field, indirectionKey);
            } else if (d.Variables.TryGetValue(variableName, out IDV2? variable)) {
                return GetText(variable, indirectionKey);
            } else {
                throw new ArgumentException($"Identifier \"{variableName}\" is not a field or variable present in device \"{d.Name}\".");
            }
        }

        public static string GetText(string deviceName, string variableName, string indirectionKey = "") {
            return GetText(GetDeviceFromName(deviceName), variableName, indirectionKey);
        }
        #endregion

        #region Button
        /// <summary>
        /// Only DVControl objects count as buttons; pressing one calls Update(). Any other IDV2
        /// throws ArgumentException.
        /// </summary>
        public static void PressButton(IDV2 variable) {
            if (variable is DVControl c) {
                c.Update();
            } else {
                throw new ArgumentException($"Variable \"{variable.Name} is not a button.");
            }
        }

        /// <summary>
        /// Searches only device.Variables, so a field name is reported as missing even when it
        /// exists as a field.
        /// </summary>
        public static void PressButton(Device d, string variableName) {
            if (d.Variables.TryGetValue(variableName, out IDV2? variable)) {
                PressButton(variable);
            } else {
                throw new ArgumentException(
                    $"Identifier \"{variableName}\" is not a field or variable present in device \"{d.Name}\".");
            }
        }

        public static void PressButton(string deviceName, string variableName) {
            PressButton(GetDeviceFromName(deviceName), variableName);
        }

        /// <summary>
        /// Throws while any device in the active profile has IsPythonActive or IsPythonUIActive
        /// set. With no active profile the ?? false lets the call continue.
        /// </summary>
        public static void PressToolbarButton(Device d, int buttonIndex) {
            if (StateMachine.ActiveProfile?.Devices.Any(x => x.IsPythonActive || x.IsPythonUIActive) ?? false) {
                throw new TICSProException(
                    $"This API is reserved for the TCP server - just call the toolbar function if you're already in python scope.",
                    ExceptionSeverity.Unknown);
            }
            // The index must be below ToolbarButtons.Count. For example, with 3 buttons indices 0
            // to 2 are accepted and index 3 throws with the count in the message.
            if (d.ToolbarButtons.Count <= buttonIndex) {
                throw new ArgumentException(
                    $"Toolbar Button with index {buttonIndex} exceeds the number of available toolbar buttons in device \"{d.Name}\" ({d.ToolbarButtons.Count}).");
            }
            d.ToolbarButtons[buttonIndex].PressToolbarButton();
        }

        public static void PressToolbarButton(Device d, string buttonLabel) {
            if (StateMachine.ActiveProfile?.Devices.Any(x => x.IsPythonActive || x.IsPythonUIActive) ?? false) {
                throw new TICSProException(
                    $"This API is reserved for the TCP server - just call the toolbar function if you're already in python scope.",
                    ExceptionSeverity.Unknown);
            }
            // Picks the first button whose Label equals the text exactly. Null entries in the list
            // are skipped by the ?. access, and no match throws ArgumentException.
            var button = d.ToolbarButtons.FirstOrDefault(x => x?.Label == buttonLabel)
                ?? throw new ArgumentException($"No toolbar button with label \"{buttonLabel}\" exists in toolbar of device \"{d.Name}\".");
            button.PressToolbarButton();
        }

        public static void PressToolbarButton(string deviceName, int buttonIndex) {
            PressToolbarButton(GetDeviceFromName(deviceName), buttonIndex);
        }

        public static void PressToolbarButton(string deviceName, string buttonLabel) {
            PressToolbarButton(GetDeviceFromName(deviceName), buttonLabel);
        }
        #endregion

        #region UI
        /// <summary>
        /// Applies one effect to a mixed list of IDV2 objects and identifier strings. All entries
        /// are validated in a first pass, so one bad entry stops the call before any effect is
        /// applied. A string is valid if it names a field, a variable or a FlexPanel control of the
        /// device. IDV2 objects are accepted without checking which device they belong to.
        /// </summary>
        private static void ApplyUIEffect(Device d, IList<dynamic> variables, Action<IDV2> dvAction, Action<Device, string> stringAction) {
            for (int i = 0; i < variables.Count; i++) {
                object v = variables[i];
                if (v is IDV2) { /* no problems here */ } else if (v is string str) {
                    if (!d.HasField(str) && !d.Variables.ContainsKey(str) && !FlexPanel.HasControl(str, d)) {
                        // A dot in the string is taken to mean a control path, which only changes
                        // the wording of the error. For example, "Page.Ctrl" gets the "not a valid
                        // control reference" message and "Gain" gets the "not present" message.
                        if (str.Contains('.')) {
                            throw new TICSProException($"Unique Identifier \"{str}\" is not a valid control reference in device \"{d.Name}\".", ExceptionSeverity.Unknown);
                        } else {
                            throw new TICSProException($"Field or Variable \"{str}\" is not present in device \"{d.Name}\".", ExceptionSeverity.Unknown);
                        }
                    }
                } else {
                    // Any entry that is neither IDV2 nor string, including null, fails here. For
                    // example, an int 5 at position 2 produces "variables[2] = 5 is not a Field,
                    // Variable, or Unique Identifier."
                    throw new InvalidCastException($"{nameof(variables)}[{i}] = {v} is not a Field, Variable, or Unique Identifier.");
                }
            }
            // The second pass calls dvAction for objects and stringAction for names, in list
            // order.
            foreach (object v in variables) {
                if (v is IDV2 dv) { dvAction.Invoke(dv); } else if (v is string str) { stringAction.Invoke(d, str); }
            }
        }

        /// <summary>
        /// The result-returning form uses the same two passes and collects one result per entry in
        /// input order. GetUIProperty uses it, so that call returns a list of per-entry lists.
        /// </summary>
        private static List<dynamic> ApplyUIEffect(Device d, List<dynamic> variables, Func<IDV2, List<dynamic>> dvAction, Func<Device, string, List<dynamic>> stringAction) {
            for (int i = 0; i < variables.Count; i++) {
                object v = variables[i];
                if (v is IDV2) { /* no problems here */ } else if (v is string str) {
                    if (!d.HasField(str) && !d.Variables.ContainsKey(str) && !FlexPanel.HasControl(str, d)) {
                        if (str.Contains('.')) {
                            throw new TICSProException($"Unique Identifier \"{str}\" is not a valid control reference in device \"{d.Name}\".", ExceptionSeverity.Unknown);
                        } else {
                            throw new TICSProException($"Field or Variable \"{str}\" is not present in device \"{d.Name}\".", ExceptionSeverity.Unknown);
                        }
                    }
                } else {
                    throw new InvalidCastException($"{nameof(variables)}[{i}] = {v} is not a Field, Variable, or Unique Identifier.");
                }
            }
            var result = new List<dynamic>();
            foreach (object v in variables) {
                if (v is IDV2 dv) { result.Add(dvAction.Invoke(dv)); } else if (v is string str) { result.Add(stringAction.Invoke(d, str)); }
            }
            return result;
        }


        /// <summary>
        /// Sets every bound UI control of the object to Visible. An object with no UIControls is
        /// silently left unchanged.
        /// </summary>
        public static void Show(IDV2 variable) {
            foreach (var c in variable.UIControls) { c.ControlInstance.Visibility = Visibility.Visible; }
        }

        public static void Show(ElementLookupStub stub) {
            stub.Ctrl.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Looks up the name as a field, then as a variable, then as a FlexPanel control. A miss
        /// throws ArgumentException for a dotted name and TICSProException otherwise. Hide, Dim,
        /// UnDim, Warn and Error follow the same lookup and error rules.
        /// </summary>
        public static void Show(Device d, string variableName) {
            if (d.Fields.TryGetValue(variableName, out IMappedField? field)) {
                Show(field);
            } else if (d.Variables.TryGetValue(variableName, out IDV2? variable)) {
                Show(variable);
            } else if (FlexPanel.TryGetControl(variableName, d, out var lookupStub)) {
                Show(lookupStub);
            } else {
                if (variableName.Contains('.')) {
                    throw new ArgumentException($"Unique identifier \"{variableName}\" is not a valid control reference in device \"{d.Name}\".");
                } else {
                    throw new TICSProException($"Field or Variable \"{variableName}\" is not present in device \"{d.Name}\".", ExceptionSeverity.Unknown);
                }
            }
        }

        public static void Show(string deviceName, string variableName) {
            Show(GetDeviceFromName(deviceName), variableName);
        }

        /// <summary>
        /// For a list, all names and objects are validated first, and then each is shown with the
        /// matching overload.
        /// </summary>
        public static void Show(Device d, IList<dynamic> variables) {
            ApplyUIEffect(d, variables, Show, Show);
        }

        public static void Show(string deviceName, IList<dynamic> variables) {
            ApplyUIEffect(GetDeviceFromName(deviceName), variables, Show, Show);
        }

        public static void Show(string deviceName, IEnumerable<dynamic> variables) {
            ApplyUIEffect(GetDeviceFromName(deviceName), variables.ToList(), Show, Show);
        }


        /// <summary>
        /// Uses Visibility.Collapsed, which in WPF also removes the control from layout, rather
        /// than Hidden, which would keep its space.
        /// </summary>
        public static void Hide(IDV2 variable) {
            foreach (var c in variable.UIControls) { c.ControlInstance.Visibility = Visibility.Collapsed; }
        }

        public static void Hide(ElementLookupStub stub) {
            stub.Ctrl.Visibility = Visibility.Collapsed;
        }

        public static void Hide(Device d, string variableName) {
            if (d.Fields.TryGetValue(variableName, out IMappedField? field)) {
                Hide(field);
            } else if (d.Variables.TryGetValue(variableName, out IDV2? variable)) {
                Hide(variable);
            } else if (FlexPanel.TryGetControl(variableName, d, out var lookupStub)) {
                Hide(lookupStub);
            } else {
                if (variableName.Contains('.')) {
                    throw new ArgumentException($"Unique identifier \"{variableName}\" is not a valid control reference in device \"{d.Name}\".");
                } else {
                    throw new TICSProException($"Field or Variable \"{variableName}\" is not present in device \"{d.Name}\".", ExceptionSeverity.Unknown);
                }
            }
        }

        public static void Hide(string deviceName, string variableName) {
            Hide(GetDeviceFromName(deviceName), variableName);
        }

        public static void Hide(Device d, IList<dynamic> variables) {
            ApplyUIEffect(d, variables, Hide, Hide);
        }

        public static void Hide(string deviceName, IEnumerable<dynamic> variables) {
            ApplyUIEffect(GetDeviceFromName(deviceName), variables.ToList(), Hide, Hide);
        }


        private static readonly SolidColorBrush dimBrush = new(Color.FromRgb(170, 170, 170));

        /// <summary>
        /// Delegates the styling of the object's controls to FlexPanel.Dim.
        /// </summary>
        public static void Dim(IDV2 variable) {
            FlexPanel.Dim(variable);
        }

        /// <summary>
        /// A FlexPanel stub is dimmed by walking the panel with FlexPanel.Dim. Any other control
        /// must carry its IDV2 in its Tag; otherwise the call throws NullReferenceException. UnDim,
        /// Warn and Error treat stubs the same way with their own FlexPanel styling method.
        /// </summary>
        public static void Dim(ElementLookupStub stub) {
            if (stub.Type == ControlType.FlexPanel) {
                FlexPanel.WalkFlexPanel((FlexPanel)stub.Ctrl, FlexPanel.Dim);
            } else {
                if (stub.Ctrl.Tag is IDV2 variable) {
                    FlexPanel.Dim(variable);
                } else {
                    throw new NullReferenceException("ElementLookupStub points to neither FlexPanel nor control?");
                }
            }
        }

        public static void Dim(Device d, string variableName) {
            if (d.Fields.TryGetValue(variableName, out IMappedField? field)) {
                Dim(field);
            } else if (d.Variables.TryGetValue(variableName, out IDV2? variable)) {
                Dim(variable);
            } else if (FlexPanel.TryGetControl(variableName, d, out var lookupStub)) {
                Dim(lookupStub);
            } else {
                if (variableName.Contains('.')) {
                    throw new ArgumentException($"Unique identifier \"{variableName}\" is not a valid control reference in device \"{d.Name}\".");
                } else {
                    throw new TICSProException($"Field or Variable \"{variableName}\" is not present in device \"{d.Name}\".", ExceptionSeverity.Unknown);
                }
            }
        }

        public static void Dim(string deviceName, string variableName) {
            Dim(GetDeviceFromName(deviceName), variableName);
        }

        public static void Dim(Device d, IEnumerable<dynamic> variables) {
            ApplyUIEffect(d, variables.ToList(), Dim, Dim);
        }

        public static void Dim(string deviceName, IEnumerable<dynamic> variables) {
            ApplyUIEffect(GetDeviceFromName(deviceName), variables.ToList(), Dim, Dim);
        }


        /// <summary>
        /// Returns the object's controls to normal styling through FlexPanel.Normal.
        /// </summary>
        public static void UnDim(IDV2 variable) {
            FlexPanel.Normal(variable);
        }

        public static void UnDim(ElementLookupStub stub) {
            if (stub.Type == ControlType.FlexPanel) {
                FlexPanel.WalkFlexPanel((FlexPanel)stub.Ctrl, FlexPanel.Normal);
            } else {
                if (stub.Ctrl.Tag is IDV2 variable) {
                    FlexPanel.Normal(variable);
                } else {
                    throw new NullReferenceException("ElementLookupStub points to neither FlexPanel nor control?");
                }
            }
        }

        public static void UnDim(Device d, string variableName) {
            if (d.Fields.TryGetValue(variableName, out IMappedField? field)) {
                UnDim(field);
            } else if (d.Variables.TryGetValue(variableName, out IDV2? variable)) {
                UnDim(variable);
            } else if (FlexPanel.TryGetControl(variableName, d, out var lookupStub)) {
                UnDim(lookupStub);
            } else {
                if (variableName.Contains('.')) {
                    throw new ArgumentException($"Unique identifier \"{variableName}\" is not a valid control reference in device \"{d.Name}\".");
                } else {
                    throw new TICSProException($"Field or Variable \"{variableName}\" is not present in device \"{d.Name}\".", ExceptionSeverity.Unknown);
                }
            }
        }

        public static void UnDim(string deviceName, string variableName) {
            UnDim(GetDeviceFromName(deviceName), variableName);
        }

        public static void UnDim(Device d, IEnumerable<dynamic> variables) {
            ApplyUIEffect(d, variables.ToList(), UnDim, UnDim);
        }

        public static void UnDim(string deviceName, IEnumerable<dynamic> variables) {
            ApplyUIEffect(GetDeviceFromName(deviceName), variables.ToList(), UnDim, UnDim);
        }


        /// <summary>
        /// Applies warning styling through FlexPanel.Warning.
        /// </summary>
        public static void Warn(IDV2 variable) {
            FlexPanel.Warning(variable);
        }

        public static void Warn(ElementLookupStub stub) {
            if (stub.Type == ControlType.FlexPanel) {
                FlexPanel.WalkFlexPanel((FlexPanel)stub.Ctrl, FlexPanel.Warning);
            } else {
                if (stub.Ctrl.Tag is IDV2 variable) {
                    FlexPanel.Warning(variable);
                } else {
                    throw new NullReferenceException("ElementLookupStub points to neither FlexPanel nor control?");
                }
            }
        }

        public static void Warn(Device d, string variableName) {
            if (d.Fields.TryGetValue(variableName, out IMappedField? field)) {
                Warn(field);
            } else if (d.Variables.TryGetValue(variableName, out IDV2? variable)) {
                Warn(variable);
            } else if (FlexPanel.TryGetControl(variableName, d, out var lookupStub)) {
                Warn(lookupStub);
            } else {
                if (variableName.Contains('.')) {
                    throw new ArgumentException($"Unique identifier \"{variableName}\" is not a valid control reference in device \"{d.Name}\".");
                } else {
                    throw new TICSProException($"Field or Variable \"{variableName}\" is not present in device \"{d.Name}\".", ExceptionSeverity.Unknown);
                }
            }
        }

        public static void Warn(string deviceName, string variableName) {
            Warn(GetDeviceFromName(deviceName), variableName);
        }

        public static void Warn(Device d, IEnumerable<dynamic> variables) {
            ApplyUIEffect(d, variables.ToList(), Warn, Warn);
        }

        public static void Warn(string deviceName, IEnumerable<dynamic> variables) {
            ApplyUIEffect(GetDeviceFromName(deviceName), variables.ToList(), Warn, Warn);
        }


        /// <summary>
        /// Applies error styling through FlexPanel.Error.
        /// </summary>
        public static void Error(IDV2 variable) {
            FlexPanel.Error(variable);
        }

        public static void Error(ElementLookupStub stub) {
            if (stub.Type == ControlType.FlexPanel) {
                FlexPanel.WalkFlexPanel((FlexPanel)stub.Ctrl, FlexPanel.Error);
            } else {
                if (stub.Ctrl.Tag is IDV2 variable) {
                    FlexPanel.Error(variable);
                } else {
                    throw new NullReferenceException("ElementLookupStub points to neither FlexPanel nor control?");
                }
            }
        }

        public static void Error(Device d, string variableName) {
            if (d.Fields.TryGetValue(variableName, out IMappedField? field)) {
                Error(field);
            } else if (d.Variables.TryGetValue(variableName, out IDV2? variable)) {
                Error(variable);
            } else if (FlexPanel.TryGetControl(variableName, d, out var lookupStub)) {
                Error(lookupStub);
            } else {
                if (variableName.Contains('.')) {
                    throw new ArgumentException($"Unique identifier \"{variableName}\" is not a valid control reference in device \"{d.Name}\".");
                } else {
                    throw new TICSProException($"Field or Variable \"{variableName}\" is not present in device \"{d.Name}\".", ExceptionSeverity.Unknown);
                }
            }
        }

        public static void Error(string deviceName, string variableName) {
            Error(GetDeviceFromName(deviceName), variableName);
        }

        public static void Error(Device d, IEnumerable<dynamic> variables) {
            ApplyUIEffect(d, variables.ToList(), Error, Error);
        }

        public static void Error(string deviceName, IEnumerable<dynamic> variables) {
            ApplyUIEffect(GetDeviceFromName(deviceName), variables.ToList(), Error, Error);
        }


        /// <summary>
        /// Sets a WPF property by name through reflection. For radio-button groups the container
        /// must be a GroupBox holding a StackPanel, or a StackPanel itself, and each RadioButton
        /// child gets the value. For a Counter the inner TextBox is the target. If no property has
        /// that name, nothing happens.
        /// </summary>
        public static void SetUIProperty(ElementLookupStub stub, string propertyName, object value) {
            if (stub.Type == ControlType.RadioButton) {
                StackPanel ctrlStackPanel = stub.Ctrl switch {
                    GroupBox g => (StackPanel)g.Content,
                    StackPanel p => p,
                    _ => throw new InvalidCastException($"{stub.Path} is a {stub.Type}, but somehow doesn't have a GroupBox or StackPanel container (type = {stub.Ctrl.GetType()}.")
                };
                foreach (UIElement child in ctrlStackPanel.Children) {
                    if (child is RadioButton b) {
                        // GetProperty returns null for an unknown name and the ?. skips the set. A
                        // value of the wrong type makes SetValue throw, as reflection does.
                        b.GetType().GetProperty(propertyName)?.SetValue(b, value);
                    }
                }
            } else {
                // Counter stubs are redirected to their TextBox, so a property such as Background
                // applies to the text box rather than to the counter container.
                FrameworkElement fe = (stub.Type == ControlType.Counter) ? ((Counter)stub.Ctrl).TextBox : stub.Ctrl;
                fe.GetType().GetProperty(propertyName)?.SetValue(fe, value);
            }
        }

        /// <summary>
        /// Applies the same reflection rules to every control bound to the object. One object can
        /// own several controls, and each gets the value.
        /// </summary>
        public static void SetUIProperty(IDV2 variable, string propertyName, object value) {
            foreach (var ctrl in variable.UIControls) {
                if (ctrl.ControlType == ControlType.RadioButton) {
                    StackPanel ctrlStackPanel = ctrl.ControlInstance switch {
                        GroupBox g => (StackPanel)g.Content,
                        StackPanel p => p,
                        _ => throw new InvalidCastException($"{ctrl.ControlPath} is a {ctrl.ControlType}, but somehow doesn't have a GroupBox or StackPanel container (type = {ctrl.ControlInstance.GetType()}.")
                    };
                    foreach (UIElement child in ctrlStackPanel.Children) {
                        if (child is RadioButton b) {
                            b.GetType().GetProperty(propertyName)?.SetValue(b, value);
                        }
                    }
                } else {
                    FrameworkElement fe = (ctrl.ControlType == ControlType.Counter) ? ((Counter)ctrl.ControlInstance).TextBox : ctrl.ControlInstance;
                    fe.GetType().GetProperty(propertyName)?.SetValue(fe, value);
                }
            }
        }

        public static void SetUIProperty(Device d, string variableName, string propertyName, object value) {
            // Unlike SetIndex or SetText, this lookup also resolves aliases. If the name is not a
            // field key, it is mapped through d.Aliases and the alias target is looked up in
            // Fields. Variables and FlexPanel controls are tried afterwards.
            if (d.Fields.TryGetValue(variableName, out IMappedField? field) || (d.Aliases.TryGetValue(variableName, out string? alias) && d.Fields.TryGetValue(alias, out field))) {
                SetUIProperty(field, propertyName, value);
            } else if (d.Variables.TryGetValue(variableName, out IDV2? variable)) {
                SetUIProperty(variable, propertyName, value);
            } else if (FlexPanel.TryGetControl(variableName, d, out var lookupStub)) {
                SetUIProperty(lookupStub, propertyName, value);
            } else {
                if (variableName.Contains('.')) {
                    throw new ArgumentException($"Unique identifier \"{variableName}\" is not a valid control reference in device \"{d.Name}\".");
                } else {
                    throw new TICSProException($"Field or Variable \"{variableName}\" is not present in device \"{d.Name}\".", ExceptionSeverity.Unknown);
                }
            }
        }

        public static void SetUIProperty(string deviceName, string variableName, string propertyName, object value) {
            SetUIProperty(GetDeviceFromName(deviceName), variableName, propertyName, value);
        }

        /// <summary>
        /// Validates the whole list first, then applies the property to each entry through lambdas
        /// that capture propertyName and value.
        /// </summary>
        public static void SetUIProperty(Device d, IEnumerable<dynamic> variables, string propertyName, object value) {
            ApplyUIEffect(d, variables.ToList(), idv2 => SetUIProperty(idv2, propertyName, value), (device, idv2str) =>
                SetUIProperty(device, idv2str, propertyName, value));
        }

        public static void SetUIProperty(string deviceName, IEnumerable<dynamic> variables, string propertyName, object value) {
            ApplyUIEffect(GetDeviceFromName(deviceName), variables.ToList(), idv2 => SetUIProperty(idv2, propertyName, value), (device, idv2str) =>
                SetUIProperty(device, idv2str, propertyName, value));
        }


        /// <summary>
        /// Collects one value per RadioButton child for radio groups, or one per other control,
        /// across all of the object's controls. Unknown property names add null entries instead of
        /// throwing, so the list length matches the number of controls visited.
        /// </summary>
        public static List<dynamic> GetUIProperty(IDV2 variable, string propertyName) {
            List<dynamic> result = new();
            foreach (var ctrl in variable.UIControls) {
                if (ctrl.ControlType == ControlType.RadioButton) {
                    StackPanel ctrlStackPanel = ctrl.ControlInstance switch {
                        GroupBox g => (StackPanel)g.Content,
                        StackPanel p => p,
                        _ => throw new InvalidCastException($"{ctrl.ControlPath} is a {ctrl.ControlType}, but somehow doesn't have a GroupBox or StackPanel container (type = {ctrl.ControlInstance.GetType()}.")
                    };
                    foreach (UIElement child in ctrlStackPanel.Children) {
                        if (child is RadioButton b) {
                            var property = b.GetType().GetProperty(propertyName);
                            result.Add(property?.GetValue(b));
                        }
                    }
                } else {
                    FrameworkElement fe = (ctrl.ControlType == ControlType.Counter) ? ((Counter)ctrl.ControlInstance).TextBox : ctrl.ControlInstance;
                    {
                        var property = fe.GetType().GetProperty(propertyName);
                        result.Add(property?.GetValue(fe));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// A radio stub yields one entry per RadioButton child, and any other stub yields a
        /// single-element list. Both branches return the same list type.
        /// </summary>
        public static List<dynamic> GetUIProperty(ElementLookupStub stub, string propertyName) {
            List<dynamic> result = new();
            if (stub.Type == ControlType.RadioButton) {
                StackPanel ctrlStackPanel = stub.Ctrl switch {
                    GroupBox g => (StackPanel)g.Content,
                    StackPanel p => p,
                    _ => throw new InvalidCastException($"{stub.Path} is a {stub.Type}, but somehow doesn't have a GroupBox or StackPanel container (type = {stub.Ctrl.GetType()}.")
                };
                foreach (UIElement child in ctrlStackPanel.Children) {
                    if (child is RadioButton b) {
                        var property = b.GetType().GetProperty(propertyName);
                        result.Add(property?.GetValue(b));
                    }
                }
                return result;
            } else {
                FrameworkElement fe = (stub.Type == ControlType.Counter) ? ((Counter)stub.Ctrl).TextBox : stub.Ctrl;
                var property = fe.GetType().GetProperty(propertyName);
                result.Add(property?.GetValue(fe));
                return result;
            }
        }


        public static List<dynamic> GetUIProperty(Device d, string variableName, string propertyName) {
            if (d.Fields.TryGetValue(variableName, out IMappedField? field) || (d.Aliases.TryGetValue(variableName, out string? alias) && d.Fields.TryGetValue(alias, out field))) {
                return GetUIProperty(field, propertyName);
            } else if (d.Variables.TryGetValue(variableName, out IDV2? variable)) {
                return GetUIProperty(variable, propertyName);
            } else if (FlexPanel.TryGetControl(variableName, d, out var stub)) {
                return GetUIProperty(stub, propertyName);
            } else {
                if (variableName.Contains('.')) {
                    throw new ArgumentException($"Unique identifier \"{variableName}\" is not a valid control reference in device \"{d.Name}\".");
                } else {
                    throw new TICSProException($"Field or Variable \"{variableName}\" is not present in device \"{d.Name}\".", ExceptionSeverity.Unknown);
                }
            }
        }

        public static List<dynamic> GetUIProperty(string deviceName, string variableName, string propertyName) {
            return GetUIProperty(GetDeviceFromName(deviceName), variableName, propertyName);
        }


        /// <summary>
        /// Returns one inner list per input entry, in input order, as built by the
        /// result-collecting ApplyUIEffect.
        /// </summary>
        public static List<dynamic> GetUIProperty(Device d, IEnumerable<dynamic> variables, string propertyName) {
            return ApplyUIEffect(d, variables.ToList(), idv2 => GetUIProperty(idv2, propertyName), (device, idv2str) =>
                GetUIProperty(device, idv2str, propertyName));
        }

        public static List<dynamic> GetUIProperty(string deviceName, IEnumerable<dynamic> variables, string propertyName) {
            return ApplyUIEffect(GetDeviceFromName(deviceName), variables.ToList(), idv2 => GetUIProperty(idv2, propertyName), (device, idv2str) =>
                GetUIProperty(device, idv2str, propertyName));
        }
        #endregion

        #region Page Selection
        /// <summary>
        /// Selects a page by dotted path, with or without the device name in front. A null or empty
        /// path, no active profile, or a path naming a different device all throw before the UI is
        /// touched.
        /// </summary>
        public static void SetSelectedPage(Device d, string pagePath) {
            if (string.IsNullOrEmpty(pagePath)) {
                throw new ArgumentException("No page path specified.");
            }
            if (StateMachine.ActiveProfile == null) {
                throw new InvalidOperationException("No profile is active.");
            }
            string[] path = pagePath.Split('.');
            // The first dotted segment is checked against all device names. For example,
            // "DevB.Main" throws when called for DevA, while "Main" passes because no device is
            // named "Main".
            if (StateMachine.ActiveProfile.DevicesDictionary.TryGetValue(path[0], out Device? deviceFromPath) && deviceFromPath != d) {
                throw new ArgumentException(
                    $"Unique Identifier \"{pagePath}\" references device \"{path[0]}\", but API device argument references device \"{d.Name}\".");
            }
            // Prefixes the device name when it is missing. For device "DevA", "Main.Sub" becomes
            // "DevA.Main.Sub", while "DevA.Main" is left as is.
            if (!pagePath.StartsWith(d.Name)) {
                pagePath = $"{d.Name}.{pagePath}";
            }
            bool success = false;
            // Runs on the UI thread. The captured success flag carries MainWindow's result back,
            // and a false result becomes ArgumentException with the full path.
            Application.Current.Dispatcher.Invoke(() => { success = MainWindow.SetSelectedPage(pagePath, true); });
            if (!success) {
                throw new ArgumentException($"Unrecognized page path \"{pagePath}\" (for device \"{d.Name}\").");
            }
        }

        public static void SetSelectedPage(string deviceName, string pagePath) {
            SetSelectedPage(GetDeviceFromName(deviceName), pagePath);
        }

        /// <summary>
        /// Reads the current page through the dispatcher, so it can be called from a non-UI thread.
        /// </summary>
        public static string GetSelectedPage() {
            return Application.Current.Dispatcher.Invoke(MainWindow.GetSelectedPage);
        }
        #endregion

        #region GPIO
        /// <summary>
        /// Requires GPIO configuration on the device, and resolves the name to an index that
        /// selects both the bus address and the cached state slot. The local GPIOState is cast
        /// numerically to USBIO.GPIOState for IOController. The cache is updated only after an OK
        /// status.
        /// </summary>
        public static void WriteGPIO(Device d, string gpioName, GPIOState state) {
            if (d.GPIOConfigs == null) {
                throw new ArgumentException($"No GPIO not present in device \"{d.Name}\".");
            }
            if (!d.GPIOConfigs.Indices.TryGetValue(gpioName, out int index)) {
                throw new ArgumentException($"GPIO \"{gpioName}\" is not present in device \"{d.Name}\".");
            }
            // Uses one-element collection expressions so the single-pin write uses the same
            // array-based IOController call as the multi-pin form.
            IReturnMessage ret = IOController.WriteGPIO([d.GPIOConfigs.Address[index]], [(USBIO.GPIOState)state], d);

            if (ret.Status != ReturnStatus.OK) {
                throw new TICSProException(ret.Message ?? "<unknown>", ExceptionSeverity.Unknown);
            }

            // NoChange leaves the pin untouched, so the cached state is kept. Any other state is
            // stored at the pin's index.
            if (state != GPIOState.NoChange) {
                d.GPIOConfigs.State[index] = (USBIO.GPIOState)state;
            }
        }
        public static void WriteGPIO(string deviceName, string gpioName, GPIOState state) {
            WriteGPIO(GetDeviceFromName(deviceName), gpioName, state);
        }


        /// <summary>
        /// The names and states lists must have equal lengths. Every name is resolved before any
        /// I/O, so an unknown name at any position means no pin is written.
        /// </summary>
        public static void WriteGPIO(Device d, IList<string> gpioNames, IList<GPIOState> gpioStates) {
            if (d.GPIOConfigs == null) {
                throw new ArgumentException($"No GPIO not present in device \"{d.Name}\".");
            }
            if (gpioNames.Count != gpioStates.Count) {
                throw new IndexOutOfRangeException($"Arguments are not the same length ({nameof(gpioNames)} = {gpioNames.Count}; {nameof(gpioStates)} = {gpioStates.Count}).");
            }
            int[] indices = new int[gpioNames.Count];
            uint[] addresses = new uint[gpioNames.Count];
            for (int i = 0; i < gpioNames.Count; i++) {
                if (!d.GPIOConfigs.Indices.TryGetValue(gpioNames[i], out indices[i])) {
                    throw new ArgumentException($"Name argument {i} (\"{gpioNames[i]}\") is not present in device \"{d.Name}\".");
                }
                addresses[i] = d.GPIOConfigs.Address[indices[i]];
            }
            // Converts each local state to USBIO.GPIOState by numeric enum cast, preserving order
            // so states[i] pairs with addresses[i].
            var states = gpioStates.Select(static x => (USBIO.GPIOState)x).ToArray();
            IReturnMessage ret = IOController.WriteGPIO(addresses, states, d);

            if (ret.Status != ReturnStatus.OK) {
                throw new TICSProException(ret.Message ?? "<unknown>", ExceptionSeverity.Unknown);
            }

            // After a successful write, each non-NoChange state is cached at its resolved index.
            // For example, with states [High, NoChange] only the first pin's cache entry changes.
            for (int i = 0; i < gpioNames.Count; i++) {
                if (states[i] != USBIO.GPIOState.NoChange) {
                    d.GPIOConfigs.State[indices[i]] = states[i];
                }
            }
        }

        public static void WriteGPIO(string deviceName, IList<string> gpioNames, IList<GPIOState> gpioStates) {
            WriteGPIO(GetDeviceFromName(deviceName), gpioNames, gpioStates);
        }

        public static void WriteGPIO(string deviceName, IEnumerable<dynamic> gpioNames, IEnumerable<dynamic> gpioStates) {
            // For script callers, each element is cast with Cast<string> and Cast<GPIOState>. An
            // element of another type throws InvalidCastException during ToList, before any I/O.
            WriteGPIO(GetDeviceFromName(deviceName), gpioNames.Cast<string>().ToList(), gpioStates.Cast<GPIOState>().ToList());
        }


        /// <summary>
        /// Returns a state from the device. Before any I/O it checks the cached mode, and a pin
        /// configured as an output returns Unallocated without being read.
        /// </summary>
        public static GPIOState ReadGPIO(Device d, string gpioName) {
            if (d.GPIOConfigs == null) {
                throw new ArgumentException($"No GPIO not present in device \"{d.Name}\".");
            }
            if (!d.GPIOConfigs.Indices.TryGetValue(gpioName, out int index)) {
                throw new ArgumentException($"GPIO \"{gpioName}\" is not present in device \"{d.Name}\".");
            }
            {
                // The braces limit mode to this block. OutputPushPull and OutputOpenDrain are the
                // modes that short-circuit the read.
                GPIOMode mode = (GPIOMode)d.GPIOConfigs.Mode[index];
                if (mode is GPIOMode.OutputPushPull or GPIOMode.OutputOpenDrain) {
                    return GPIOState.Unallocated;
                }
            }
            var (ret, msg) = IOController.ReadGPIO([d.GPIOConfigs.Address[index]], d);
            // A non-OK status or a missing GPIOStates array both raise TICSProException with the
            // status message, or "<unknown>" if that message is null.
            if (ret.Status != ReturnStatus.OK || msg.GPIOStates == null) {
                throw new TICSProException(ret.Message ?? "<unknown>", ExceptionSeverity.Unknown);
            }
            var val = msg.GPIOStates[0];
            // A NoChange reply is returned as is but not cached, so the last known state stays in
            // GPIOConfigs.State.
            if (val != USBIO.GPIOState.NoChange) {
                d.GPIOConfigs.State[index] = msg.GPIOStates[0];
            }
            return (GPIOState)val;
        }

        public static GPIOState ReadGPIO(string deviceName, string gpioName) {
            return ReadGPIO(GetDeviceFromName(deviceName), gpioName);
        }


        /// <summary>
        /// Resolves every name, then reads all addresses in one IOController call. Unlike the
        /// single-pin form, output pins are still included in the read request and are only masked
        /// afterwards.
        /// </summary>
        public static GPIOState[] ReadGPIO(Device d, IList<string> gpioName) {
            if (d.GPIOConfigs == null) {
                throw new ArgumentException($"No GPIO not present in device \"{d.Name}\".");
            }
            int[] indices = new int[gpioName.Count];
            uint[] addresses = new uint[gpioName.Count];
            for (int i = 0; i < gpioName.Count; i++) {
                if (!d.GPIOConfigs.Indices.TryGetValue(gpioName[i], out indices[i])) {
                    throw new ArgumentException($"Name argument {i} (\"{gpioName[i]}\") is not present in device \"{d.Name}\".");
                }
                addresses[i] = d.GPIOConfigs.Address[indices[i]];
            }

            var (ret, msg) = IOController.ReadGPIO(addresses, d);
            if (ret.Status != ReturnStatus.OK || msg.GPIOStates == null) {
                throw new TICSProException(ret.Message ?? "<unknown>", ExceptionSeverity.Unknown);
            }
            GPIOState[] vals = new GPIOState[gpioName.Count];
            for (int i = 0; i < gpioName.Count; i++) {
                int z = indices[i];
                GPIOMode mode = (GPIOMode)d.GPIOConfigs.Mode[z];
                GPIOState res = (GPIOState)msg.GPIOStates[i];
                // An output pin or a NoChange reply becomes Unallocated and leaves the cache
                // alone; any other reply is returned and cached. For example, the replies [High,
                // NoChange] for two input pins give [High, Unallocated].
                if (mode is GPIOMode.OutputOpenDrain or GPIOMode.OutputPushPull || res == GPIOState.NoChange) {
                    vals[i] = GPIOState.Unallocated;
                } else {
                    vals[i] = res;
                    d.GPIOConfigs.State[z] = msg.GPIOStates[i];
                }
            }
            return vals;
        }

        public static GPIOState[] ReadGPIO(string deviceName, IList<string> gpioName) {
            return ReadGPIO(GetDeviceFromName(deviceName), gpioName);
        }

        public static GPIOState[] ReadGPIO(string deviceName, IEnumerable<dynamic> gpioName) {
            return ReadGPIO(GetDeviceFromName(deviceName), gpioName.Cast<string>().ToList());
        }


        /// <summary>
        /// Writes mode and state together in one IOController call. Each cache entry is then
        /// updated separately, skipping whichever of the two was NoChange.
        /// </summary>
        public static void SetGPIO(Device d, string gpioName, GPIOMode gpioMode, GPIOState gpioState) {
            if (d.GPIOConfigs == null) {
                throw new ArgumentException($"No GPIO not present in device \"{d.Name}\".");
            }
            if (!d.GPIOConfigs.Indices.TryGetValue(gpioName, out int index)) {
                throw new ArgumentException($"GPIO \"{gpioName}\" is not present in device \"{d.Name}\".");
            }
            IReturnMessage ret = IOController.WriteGPIO([d.GPIOConfigs.Address[index]], [(USBIO.GPIOMode)gpioMode], [(USBIO.GPIOState)gpioState], d);

            if (ret.Status != ReturnStatus.OK) {
                throw new TICSProException(ret.Message ?? "<unknown>", ExceptionSeverity.Unknown);
            }

            if (gpioMode != GPIOMode.NoChange) {
                d.GPIOConfigs.Mode[index] = (USBIO.GPIOMode)gpioMode;
            }

            if (gpioState != GPIOState.NoChange) {
                d.GPIOConfigs.State[index] = (USBIO.GPIOState)gpioState;
            }
        }

        public static void SetGPIO(string deviceName, string gpioName, GPIOMode gpioMode, GPIOState gpioState) {
            SetGPIO(GetDeviceFromName(deviceName), gpioName, gpioMode, gpioState);
        }


        /// <summary>
        /// The three lists must be the same length, otherwise TICSProException reports all three
        /// counts. Names are resolved before any I/O, and after an OK status the modes and states
        /// are cached position by position, skipping NoChange.
        /// </summary>
        public static void SetGPIO(Device d, IList<string> gpioNames, IList<GPIOMode> gpioModes, IList<GPIOState> gpioStates) {
            if (d.GPIOConfigs == null) {
                throw new ArgumentException($"No GPIO not present in device \"{d.Name}\".");
            }
            if (gpioNames.Count != gpioModes.Count || gpioNames.Count != gpioStates.Count) {
                throw new TICSProException($"Arguments are not the same length ({nameof(gpioNames)}: {gpioNames.Count}, {nameof(gpioModes)}: {gpioModes.Count}, {nameof(gpioStates)}: {gpioStates.Count}).", ExceptionSeverity.Unknown);
            }
            int[] indices = new int[gpioNames.Count];
            uint[] addresses = new uint[gpioNames.Count];
            for (int i = 0; i < gpioNames.Count; i++) {
                if (!d.GPIOConfigs.Indices.TryGetValue(gpioNames[i], out indices[i])) {
                    throw new ArgumentException($"Name argument {i} (\"{gpioNames[i]}\") is not present in device \"{d.Name}\".");
                }
                addresses[i] = d.GPIOConfigs.Address[indices[i]];
            }

            var modes = gpioModes.Select(static x => (USBIO.GPIOMode)x).ToArray();
            var states = gpioStates.Select(static x => (USBIO.GPIOState)x).ToArray();
            IReturnMessage ret = IOController.WriteGPIO(addresses, modes, states, d);

            if (ret.Status != ReturnStatus.OK) {
                throw new TICSProException(ret.Message ?? "<unknown>", ExceptionSeverity.Unknown);
            }

            for (int i = 0; i < gpioNames.Count; i++) {
                if (modes[i] != USBIO.GPIOMode.NoChange) {
                    d.GPIOConfigs.Mode[indices[i]] = modes[i];
                }
                if (states[i] != USBIO.GPIOState.NoChange) {
                    d.GPIOConfigs.State[indices[i]] = states[i];
                }
            }
        }

        public static void SetGPIO(string deviceName, IList<string> gpioNames, IList<GPIOMode> gpioModes, IList<GPIOState> gpioStates) {
            SetGPIO(GetDeviceFromName(deviceName), gpioNames, gpioModes, gpioStates);
        }

        public static void SetGPIO(string deviceName, IEnumerable<dynamic> gpioNames, IEnumerable<dynamic> gpioModes, IEnumerable<dynamic> gpioStates) {
            SetGPIO(GetDeviceFromName(deviceName), gpioNames.Cast<string>().ToList(), gpioModes.Cast<GPIOMode>().ToList(), gpioStates.Cast<GPIOState>().ToList());
        }


        /// <summary>
        /// Reads only the cached mode and state from GPIOConfigs; no IOController call is made. The
        /// values reflect the last successful write or read through this class, or whatever else
        /// updates that cache.
        /// </summary>
        public static (GPIOMode mode, GPIOState state) GetGPIO(Device d, string gpioName) {
            if (d.GPIOConfigs == null) {
                throw new ArgumentException($"No GPIO not present in device \"{d.Name}\".");
            }
            if (!d.GPIOConfigs.Indices.TryGetValue(gpioName, out int index)) {
                throw new ArgumentException($"GPIO \"{gpioName}\" is not present in device \"{d.Name}\".");
            }
            return ((GPIOMode)d.GPIOConfigs.Mode[index], (GPIOState)d.GPIOConfigs.State[index]);
        }

        public static (GPIOMode mode, GPIOState state) GetGPIO(string deviceName, string gpioName) {
            return GetGPIO(GetDeviceFromName(deviceName), gpioName);
        }


        /// <summary>
        /// Fills parallel arrays in the order of the names. The first unknown name throws, and the
        /// arrays filled so far are discarded.
        /// </summary>
        public static (GPIOMode[] modes, GPIOState[] states) GetGPIO(Device d, IList<string> gpioName) {
            if (d.GPIOConfigs == null) {
                throw new ArgumentException($"No GPIO not present in device \"{d.Name}\".");
            }
            GPIOMode[] modes = new GPIOMode[gpioName.Count];
            GPIOState[] states = new GPIOState[gpioName.Count];
            int i = 0;
            foreach (string name in gpioName) {
                if (!d.GPIOConfigs.Indices.TryGetValue(name, out int index)) {
                    throw new ArgumentException($"GPIO \"{name}\" is not present in device \"{d.Name}\".");
                }
                modes[i] = (GPIOMode)d.GPIOConfigs.Mode[index];
                states[i] = (GPIOState)d.GPIOConfigs.State[index];
                i++;
            }
            return (modes, states);
        }
        public static (GPIOMode[] modes, GPIOState[] states) GetGPIO(string deviceName, IList<string> gpioNames) {
            return GetGPIO(GetDeviceFromName(deviceName), gpioNames);
        }
        public static (GPIOMode[] modes, GPIOState[] states) GetGPIO(string deviceName, IEnumerable<dynamic> gpioNames) {
            return GetGPIO(GetDeviceFromName(deviceName), gpioNames.Cast<string>().ToList());
        }
        #endregion

        #region IOController

        /// <summary>
        /// Scans bus addresses between start and end, both inclusive by the parameter naming, with
        /// defaults 0 to 0x7F. Bounds given in reverse are swapped first, so start 0x50 and end
        /// 0x10 scans 0x10 to 0x50. Both bounds must fit in a ushort, 0 to 65535. takeFirst is
        /// passed through to IOController.ScanProtocolBus.
        /// </summary>
        public static uint[] ScanProtocolBus(Device d, uint start = 0, uint end = 0x7F, bool takeFirst = false) {
            if (start > end) {
                (start, end) = (end, start);
            }
            if (start > ushort.MaxValue) {
                throw new ArgumentException($"{nameof(start)} = {start}; max value is {ushort.MaxValue}.");
            }
            if (end > ushort.MaxValue) {
                throw new ArgumentException($"{nameof(end)} = {end}; max value is {ushort.MaxValue}.");
            }
            var (ret, msg) = IOController.ScanProtocolBus(start, end, d, takeFirst);
            if (ret.Status != ReturnStatus.OK || msg.FoundAddresses == null) {
                throw new TICSProException(ret.Message ?? "<unknown>", ExceptionSeverity.Unknown);
            }
            return msg.FoundAddresses;
        }

        /// <summary>
        /// The device is resolved by deviceName, whose default is the empty string, so the lookup
        /// succeeds only when the profile has a device under that key.
        /// </summary>
        public static uint[] ScanProtocolBus(uint start = 0, uint end = 0x7F, bool takeFirst = false, string deviceName = "") {
            return ScanProtocolBus(GetDeviceFromName(deviceName), start, end, takeFirst);
        }
        #endregion

        #region Save/Load State
        /// <summary>
        /// Opens a configuration file and returns a reader ready to load, up-revisioning it when it
        /// is TP1-style, unversioned or older than the profile's MinVersion. Depending on upRevOpts
        /// it prompts, converts silently or throws. A null result means the load should stop.
        /// </summary>
        private static INIParser.ConfigFileReader? UprevisionConfiguration(string filePath, UprevisionOptions upRevOpts = UprevisionOptions.GUIPrompt,
            string upRevisionFilePath = "") {
            if (StateMachine.ActiveProfile == null) {
                throw new InvalidOperationException("No active profile");
            }
            // Files ending in ".tcs", matched case-insensitively, are parsed with useComments
            // false, and all other files with it true.
            bool useComments = !filePath.EndsWith(".tcs", StringComparison.OrdinalIgnoreCase);
            INIParser.ConfigFileReader? reader = new(filePath, useComments);
            // A SETUP section marks the older TP1 layout, which always goes through the
            // up-revision path below.
            bool tp1 = reader.HasSection("SETUP");

            Version? version = null;
            bool versionFound;
            bool outdatedVersion;
            string profileName;
            int versionInt = 0;
            if (reader.TryGetSection("METADATA", out var metadataSection)) {
                // The VERSION string is tried as a System.Version first. For example, "2.1" parses
                // to 2.1, while "5" fails because Version.TryParse needs at least major and minor,
                // and then falls to the integer attempt below.
                versionFound = metadataSection.TryGetString("VERSION", out string versionStr, "") && Version.TryParse(versionStr, out version);
                if (!versionFound) {
                    // The integer fallback maps n to version 0.0.n; for example, VERSION=5 becomes
                    // 0.0.5. If this also fails, versionFound stays false and version becomes
                    // 0.0.0.
                    versionFound = metadataSection.TryGetInteger("VERSION", out versionInt, 0);
                    version = new Version(0, 0, versionInt);
                }
                // Uses Version ordering. With MinVersion 2.0, a file at 1.9 is outdated and one at
                // 2.0 is not.
                outdatedVersion = version != null && version < StateMachine.ActiveProfile.MinVersion;
                // Without a PROFILE key the active profile's name is the default, so such a file
                // passes the name check below.
                profileName = metadataSection.GetString("PROFILE", true, StateMachine.ActiveProfile.Name);
            } else {
                versionFound = false;
                outdatedVersion = false;
                profileName = StateMachine.ActiveProfile.Name;
            }

            // A file saved for another profile is rejected before any up-revision or dialog.
            if (profileName != StateMachine.ActiveProfile.Name) {
                throw new TICSProException($"Profile \"{profileName}\" in {filePath} does not match current profile ({StateMachine.ActiveProfile.Name}).", ExceptionSeverity.Unknown);
            }

            // This is the only early return. A TP2 file whose version was found and is not
            // outdated is loaded without further checks.
            if (!tp1 && versionFound && !outdatedVersion) {
                return reader;
            }

            object updatedConfig = null;
            string upRevDestination = null;

            if (upRevOpts == UprevisionOptions.GUIPrompt) {
                // Code reaching this point with neither tp1 nor an unfound version must have had
                // outdatedVersion true, so the InvalidOperationException branch cannot be taken.
                UprevisionReason reason = tp1 ? UprevisionReason.FromTP1 :
                    (versionFound ? ((outdatedVersion) ? UprevisionReason.FromTP2Outdated : throw new InvalidOperationException())
                                  : UprevisionReason.FromTP2Unversioned);
                Application.Current.Dispatcher.Invoke(() => {
                    UprevisionDialog dialog = new(reason);
                    dialog.ShowDialog();
                    // Cancel or a dialog closed without a choice makes the method return null,
                    // which LoadConfiguration treats as a silent stop. No keeps the original
                    // reader unchanged.
                    if (dialog.Result == MessageBoxResult.Cancel || dialog.Result == MessageBoxResult.None) {
                        ActivityLog.LogMessage("Loading profile state canceled by user.", LogLevel.Warning);
                        reader = null;
                    } else if (dialog.Result == MessageBoxResult.No) {
                        ActivityLog.LogMessage("Loading profile state without up-revisioning. Who knows what will happen...", LogLevel.Activity);
                    } else {
                        ActivityLog.LogMessage($"Attempting to up-revision configuration file {filePath}...", LogLevel.Activity);
                        // The conversion runs as a hook on the first device only. A null result
                        // aborts the load, and the returned string both feeds a new reader and, if
                        // saving is requested, becomes the saved copy's text.
                        updatedConfig = IronPythonManager.Hook(StateMachine.ActiveProfile.Devices[0], IPyHooks.UpdateVersion_LoadConfiguration, filePath);
                        // This return leaves only the dispatcher lambda. The method continues and
                        // returns the reader, which is now null.
                        if (updatedConfig == null) { reader = null; return; }
                        reader = new INIParser.ConfigFileReader((string)updatedConfig, true);
                        ActivityLog.LogMessage("Up-revision successful.", LogLevel.Activity);
                        if (dialog.SaveCopyRequested) {
                            // Drops the last four characters, assumed to be the extension, and
                            // appends the version and ".tp2". For example, "cfg.tcs" with
                            // MinVersion 2.1 suggests "cfg - v2.1.tp2".
                            string defaultFileName = $"{filePath.Substring(0, filePath.Length - 4)} - v{StateMachine.ActiveProfile.MinVersion}.tp2";

                            SaveFileDialog saveFileDialog = new() {
                                FileName = defaultFileName,
                                DefaultExt = ".tp2",
                                Filter = $"TICS Pro 2 Configuration FileName |*.tp2",
                            };

                            var ret = saveFileDialog.ShowDialog();
                            if (ret == true) {
                                upRevDestination = saveFileDialog.FileName;
                            } else {
                                // If the save dialog is dismissed, the in-memory up-revisioned
                                // configuration is still loaded; only the copy is skipped.
                                ActivityLog.LogMessage("Save up-revisioned copy canceled (no file specified) - proceeding with in-memory config load.", LogLevel.Warning);
                            }
                        }
                    }
                });
            } else if (upRevOpts == UprevisionOptions.Uprevision) {
                // Converts without prompting. The copy is written only when upRevisionFilePath is
                // non-empty.
                ActivityLog.LogMessage($"Attempting to up-revision configuration file {filePath}...", LogLevel.Activity);
                updatedConfig = IronPythonManager.Hook(StateMachine.ActiveProfile.Devices[0], IPyHooks.UpdateVersion_LoadConfiguration, filePath);
                if (updatedConfig == null) { return null; }
                reader = new INIParser.ConfigFileReader((string)updatedConfig, true);
                ActivityLog.LogMessage("Up-revision successful.", LogLevel.Activity);
                if (!string.IsNullOrEmpty(upRevisionFilePath)) {
                    upRevDestination = upRevisionFilePath;
                }
            } else if (upRevOpts == UprevisionOptions.RaiseError) {
                // RaiseError turns any file needing up-revision into an exception, even TP1 or
                // unversioned files, although the message speaks only of the minimum version.
                throw new TICSProException($"Configuration file {filePath} is below the minimum supported version for {StateMachine.ActiveProfile.Name} " +
                    $"(v{StateMachine.ActiveProfile.MinVersion}).", ExceptionSeverity.Unknown);
            }

            // Writes the up-revisioned text as UTF-8 without a byte order mark, replacing any
            // existing file at the destination.
            if (!string.IsNullOrEmpty(upRevDestination)) {
                File.WriteAllText(upRevDestination, updatedConfig as string, new UTF8Encoding(false));
                ActivityLog.LogMessage($"Up-revisioned copy of configuration saved as {upRevDestination}.", LogLevel.Activity);
            }
            return reader;
        }

        /// <summary>
        /// Loads a saved state into every device of the active profile: register, selector,
        /// variable, NVM and IO sections, in that order, between Before/After hooks. It can then
        /// write all registers, and it updates the title and log. A null reader from
        /// UprevisionConfiguration ends the call quietly, with no log entry here.
        /// </summary>
        public static void LoadConfiguration(string filePath, bool write = false, bool deferUIUpdate = false, UprevisionOptions upRevOpts = UprevisionOptions.GUIPrompt,
                                             string upRevisionFilePath = "") {
            if (StateMachine.ActiveProfile == null) {
                throw new InvalidOperationException("No profile is active.");
            }
            INIParser.ConfigFileReader? reader = UprevisionConfiguration(filePath, upRevOpts, upRevisionFilePath);
            if (reader == null) { return; }
            bool inDefaultFolder = false;
            foreach (Device device in StateMachine.ActiveProfile.Devices) {
                IronPythonManager.Hook(device, IPyHooks.Before_LoadConfiguration, reader);
                // The previous IsPythonActive value is saved, the flag is forced on for the
                // duration of the section loads, and then it is restored.
                bool pythonActive = device.IsPythonActive;
                device.IsPythonActive = true;
                try {
                    // All five section loaders read the same reader, keyed by the device's name,
                    // so each device in a multi-device profile reads only its own sections.
                    device.LoadRegisterSectionFromConfig(reader, device.Name);
                    device.LoadSelectorSectionFromConfig(reader, device.Name);
                    device.LoadVariablesSectionFromConfig(reader, device.Name);
                    device.LoadNVMSectionFromConfig(reader, device.Name);
                    device.LoadIOSectionFromConfig(reader, device.Name);
                } finally {
                    // The finally block flushes pending dispatcher work and restores the flag even
                    // when a section load throws. A throw skips the After hook and the remaining
                    // devices.
                    Application.Current.Dispatcher.Invoke(() => { }, DispatcherPriority.Background);
                    device.IsPythonActive = pythonActive;
                }
                IronPythonManager.Hook(device, IPyHooks.After_LoadConfiguration);

                if (!deferUIUpdate) {
                    // Queues PythonUpdateUI without waiting. LoadProfile passes deferUIUpdate true
                    // and calls PythonUpdateUI itself once afterwards.
                    Application.Current.Dispatcher.InvokeAsync(device.PythonUpdateUI);
                }
                // The title marks the file as in the default folder if its path contains any
                // device's configs directory, matched case-insensitively.
                if (filePath.Contains(device.DeviceInfo.ConfigsDirectory, StringComparison.OrdinalIgnoreCase)) {
                    inDefaultFolder = true;
                }
            }
            // With write set, each RegMap writes all registers directly. This bypasses the
            // WriteAllRegisters wrapper above, so its hooks do not fire for this write.
            if (write) {
                foreach (Device device in StateMachine.ActiveProfile.Devices) {
                    device.RegMap?.WriteAllRegisters();
                }
            }

            MainWindow.SetTitle(filePath, inDefaultFolder);
            // ".tcb" files are the per-profile state files that UnloadProfile saves, so they get a
            // log message naming the profile instead of the path.
            if (filePath.EndsWith(".tcb", StringComparison.OrdinalIgnoreCase)) {
                ActivityLog.LogMessage($"Profile state loaded from previous profile {StateMachine.ActiveProfile.Name} state.", LogLevel.Activity);
            } else {
                ActivityLog.LogMessage($"Profile state loaded from {filePath}.", LogLevel.Activity);
            }
        }

        /// <summary>
        /// Builds the whole configuration in one writer: the profile metadata first, then for each
        /// device its register, selector/variable, NVM and IO sections between Before/After hooks.
        /// It is written to the file only at the end, so an exception part-way leaves the file
        /// unchanged.
        /// </summary>
        public static void SaveConfiguration(string filePath) {
            if (StateMachine.ActiveProfile == null) {
                throw new InvalidOperationException("No profile is active.");
            }
            INIParser.ConfigFileWriter writer = new();
            StateMachine.ActiveProfile.SaveMetadataSectionToConfig(writer);
            foreach (Device device in StateMachine.ActiveProfile.Devices) {
                string devName = device.Name;
                IronPythonManager.Hook(device, IPyHooks.Before_SaveConfiguration);
                device.SaveRegisterSectionToConfig(writer, devName);
                device.SaveSelectorsAndVariablesSectionToConfig(writer, devName);
                device.SaveNVMSectionToConfig(writer, devName);
                device.SaveIOSectionToConfig(writer, devName);
                IronPythonManager.Hook(device, IPyHooks.After_SaveConfiguration);
            }
            writer.WriteConfiguration(filePath);
            if (filePath.EndsWith(".tcb", StringComparison.OrdinalIgnoreCase)) {
                ActivityLog.LogMessage("Profile state saved. State will be available the next time profile " +
                    $"{StateMachine.ActiveProfile.Name} is loaded.", LogLevel.Activity);
            } else {
                ActivityLog.LogMessage($"Profile state saved to {filePath}.", LogLevel.Activity);
            }
        }
        #endregion

        #region Misc
        /// <summary>
        /// IOController.MoveConfiguration reports failure by returning a non-empty string, which
        /// becomes the TICSProException message. An empty or null result means success.
        /// </summary>
        public static void ConfigureProtocolBus(Device d, uint ProtocolBus, uint BusAddress, string configName) {
            string ret = IOController.MoveConfiguration(d, ProtocolBus, BusAddress, configName);
            if (!string.IsNullOrEmpty(ret)) {
                throw new TICSProException(ret, ExceptionSeverity.Unknown);
            }
        }

        public static void ConfigureProtocolBus(uint ProtocolBus, uint BusAddress, string configName, string deviceName = "") {
            ConfigureProtocolBus(GetDeviceFromName(deviceName), ProtocolBus, BusAddress, configName);
        }

        /// <summary>
        /// Connects the device through IOController with the given interface type and optional
        /// serial number. No status is checked here.
        /// </summary>
        public static void ConfigureInterface(Device d, string InterfaceType, string SerialNumber = "") {
            IOController.Connect(d, InterfaceType, SerialNumber);
        }

        public static void ConfigureInterface(string InterfaceType, string SerialNumber = "", string deviceName = "") {
            IOController.Connect(GetDeviceFromName(deviceName), InterfaceType, SerialNumber);
        }
        #endregion

        #region GUI Misc

        /// <summary>
        /// Replaces the active profile with a new one-device profile for the given DeviceInfo. It
        /// refuses while Python scope is active, shows progress, unloads the old profile, and
        /// starts Python 3 if the profile uses it. It then builds the UI, connects the default
        /// interface, runs the startup hook and loads the saved or default state. Configuration
        /// errors are reported through ErrorHandling instead of being thrown.
        /// </summary>
        public static void LoadProfile(DeviceInfo di, IProgress<string>? progress = null) {
            if (StateMachine.ActiveProfile?.Devices.Any(x => x.IsPythonActive || x.IsPythonUIActive) ?? false) {
                throw new TICSProException(
                    $"You can't load a new profile from the IronPython scope, because profile teardown kills the IronPython scope and you'd get a runtime error.",
                    ExceptionSeverity.Unknown);
            }
            StateMachine.ProfileLoading = true;
            if (App.IsLoaded) {
                // When the app is loaded, MainWindow supplies the progress reporter, replacing any
                // that was passed in.
                progress = Application.Current.Dispatcher.Invoke(MainWindow.SetProfileChangingPage);
            }
            progress?.Report($"\r\nLoading {di.MenuLabel} ...");
            // Waits for a 20 ms sleep queued at Background priority. Higher-priority UI work, such
            // as the progress text just reported, is processed before the call returns.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, () => { Thread.Sleep(20); });

            // The new Device is built before the old profile is unloaded, and the old profile's
            // state is saved by UnloadProfile.
            Device d = new(di);
            if (StateMachine.ActiveProfile != null) {
                UnloadProfile();
            }

            if (di.UsesPy3) {
                Py3Manager.InitializePy3Process(d);
            }

            List<DeviceInfo> devices = FilePaths.UpdateHistoryINI(di);
            // The profile always contains only this single device. FilePaths.UpdateHistoryINI
            // supplies the list used to refresh the recent-devices menu.
            Profile p = new(di.Name, [d]);
            StateMachine.ActiveProfile = p;
            Application.Current.Dispatcher.Invoke(() => {
                MainWindow.UpdateRecentDevicesMenu(devices);
                MainWindow.LoadProfile(p, progress);

                ActivityLog.LogMessage($"Loaded profile {StateMachine.ActiveProfile.Name}.", LogLevel.Activity);
            });
            progress?.Report($"Starting GUI ...");
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, () => { Thread.Sleep(20); });

            // Connects and starts the Python scope before the state load, so the hooks run during
            // LoadConfiguration.
            IOController.Connect(d, d.DefaultInterface);
            IronPythonManager.Hook(d, IPyHooks.PythonScope_Startup, false);

            try {
                // Prefers the latest compatible .tcb state. File.Exists returns false for a null
                // or missing path, which falls through to the device.ini default, and then to
                // error 2007 with the title cleared if neither exists.
                string tcb = di.GetLatestCompatibleTCB();
                if (File.Exists(tcb)) {
                    Application.Current.Dispatcher.Invoke(() => {
                        // write is false, so loading state here changes only in-memory values and
                        // sends no register writes. deferUIUpdate is true, since a single
                        // PythonUpdateUI follows.
                        LoadConfiguration(tcb, false, true);
                    });
                } else if (!string.IsNullOrEmpty(di.DefaultStartupConfig)) {
                    if (File.Exists(di.DefaultStartupConfig)) {
                        Application.Current.Dispatcher.Invoke(() => {
                            LoadConfiguration(di.DefaultStartupConfig, false, true);
                        });
                    } else {
                        ErrorHandling.RaiseError(2007, $"device.ini specifies {di.DefaultStartupConfig} as default startup config, but file does not exist.");
                    }
                } else {
                    ErrorHandling.RaiseError(2007, "No tcb file is present and no default startup config is specified in device.ini. Subsequent errors are " +
                        "likely due to uninitialized field and variable values. Specify a default startup config to prevent this warning in the future.");
                    MainWindow.ClearTitle();
                }
            } catch (Exception ex) {
                // Any exception from the state load is reported as error 2005, and loading
                // continues so the UI is still updated.
                ErrorHandling.RaiseError(2005, ex.Message, ex);
            }
            Application.Current.Dispatcher.Invoke(d.PythonUpdateUI);
            if (App.IsLoaded) {
                Application.Current.Dispatcher.Invoke(() => { MainWindow.SetSelectedPage(d.StartPage, false); MainWindow.ClearProfileChangingPage(); });
                // ProfileLoading is reset only in this App.IsLoaded branch, after a final
                // Background-priority pause, once the start page is selected and the
                // profile-changing page is cleared.
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, () => { Thread.Sleep(20); StateMachine.ProfileLoading = false; });
            }
        }

        /// <summary>
        /// Tears down the active profile. It closes USB, saves each device's TCB state, shuts down
        /// the Python scopes, ends Python 3 processes and disconnects IO. On shutdown it stops
        /// there; otherwise it also clears the UI, disposes the profile and forces garbage
        /// collection. With no active profile it does nothing.
        /// </summary>
        public static void UnloadProfile(bool onShutdown = false) {
            if (StateMachine.ActiveProfile == null) {
                return;
            }
            if (!onShutdown) {
                // The Python-scope check is skipped when onShutdown is true.
                if (StateMachine.ActiveProfile.Devices.Any(x => x.IsPythonActive || x.IsPythonUIActive)) {
                    throw new InvalidOperationException(
                        $"You can't unload the current profile from python scope, because profile teardown kills the IronPython scope and you'd get a runtime error.");
                }
            }
            // Close runs on the UI thread and only when a USBCommunication instance exists.
            if (USBCommunication.Instance != null) { Application.Current.Dispatcher.Invoke(USBCommunication.Instance.Close); }
            foreach (Device device in StateMachine.ActiveProfile.Devices) {
                // SaveConfiguration writes the whole profile, all devices, so each device's
                // TCBPath receives a full profile state.
                SaveConfiguration(device.DeviceInfo.TCBPath);
                Application.Current.Dispatcher.Invoke(() => { IronPythonManager.Hook(device, IPyHooks.PythonScope_Shutdown, false); });
                Py3Manager.DestroyPy3Process(device);
            }
            IOController.Disconnect();

            // On shutdown the UI teardown, Dispose and the reset of StateMachine.ActiveProfile are
            // skipped, so the profile stays set.
            if (onShutdown) { return; }

            Application.Current.Dispatcher.Invoke(() => {
                MainWindow.UnloadProfile(StateMachine.ActiveProfile);
                // FlexPanel state for each device is reset on the UI thread, after MainWindow has
                // unloaded the profile's pages.
                foreach (Device device in StateMachine.ActiveProfile.Devices) { FlexPanel.Reset(device); }
            });
            StateMachine.ActiveProfile.Dispose();
            StateMachine.ActiveProfile = null;

            // A forced full collection followed by waiting for finalizers brings forward the
            // cleanup of objects still waiting to be finalized, before a new profile is loaded.
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Finds the page's view model in the device's page tree. It throws if the page is missing,
        /// already undocked or locked, and then undocks it on the UI thread.
        /// </summary>
        public static void Undock(Device d, string PageIdentifier) {
            ContentHostDefinition? theVM = MainWindow.FindMatchingViewModel(PageIdentifier, d.PageTree) ??
                                           throw new TICSProException($"Cannot undock page \"{PageIdentifier}\" from device \"{d.Name}\": page not found.", ExceptionSeverity.Unknown);
            if (theVM.IsUndocked) {
                throw new TICSProException($"Cannot undock page \"{PageIdentifier}\" from device \"{d.Name}\": page is already undocked.", ExceptionSeverity.Unknown);
            }
            if (theVM.IsLocked) {
                throw new TICSProException($"Cannot undock page \"{PageIdentifier}\" from device \"{d.Name}\": page is locked.", ExceptionSeverity.Unknown);
            }
            Application.Current.Dispatcher.Invoke(() => { MainWindow.UndockPageTree(d, theVM, true); });
        }

        public static void Undock(string deviceName, string PageIdentifier) {
            Undock(GetDeviceFromName(deviceName), PageIdentifier);
        }

        /// <summary>
        /// Mirror of Undock: the page must currently be undocked and not locked, and docking runs
        /// on the UI thread.
        /// </summary>
        public static void Dock(Device d, string PageIdentifier) {
            ContentHostDefinition? theVM = MainWindow.FindMatchingViewModel(PageIdentifier, d.PageTree) ??
                                           throw new TICSProException($"Cannot dock page \"{PageIdentifier}\" from device \"{d.Name}\": page not found.", ExceptionSeverity.Unknown);
            if (!theVM.IsUndocked) {
                throw new TICSProException($"Cannot dock page \"{PageIdentifier}\" from device \"{d.Name}\": page is already docked.", ExceptionSeverity.Unknown);
            }
            if (theVM.IsLocked) {
                throw new TICSProException($"Cannot dock page \"{PageIdentifier}\" from device \"{d.Name}\": page is locked.", ExceptionSeverity.Unknown);
            }
            Application.Current.Dispatcher.Invoke(() => { MainWindow.DockPageTree(d, theVM, true); });
        }

        public static void Dock(string deviceName, string PageIdentifier) {
            Dock(GetDeviceFromName(deviceName), PageIdentifier);
        }

        public static void UpdateStatusBar(string message, LogLevel level = LogLevel.Activity) {
            ActivityLog.LogMessage(message, level);
        }

        /// <summary>
        /// Rejects the whole batch if any entry is null, so nothing is logged from a partly invalid
        /// list.
        /// </summary>
        public static void UpdateStatusBar(IEnumerable<string?> message, LogLevel level = LogLevel.Activity) {
            if (message.Any(static t => t == null)) {
                throw new ArgumentException("All messages must be strings.", nameof(message));
            }
            ActivityLog.LogMessage(message, level);
        }
        #endregion

        #region Async
        /// <summary>
        /// Blocks the caller while the UI thread runs MainWindow.WaitSynchronously in 20 ms steps.
        /// The step count rounds up: 50 ms gives n=2, plus 1 for the remainder 10, so three steps,
        /// about 60 ms.
        /// </summary>
        public static void WaitSynchronously(int durationInMS) {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, () => {
                int n = durationInMS / 20;
                if (durationInMS % 20 > 0) { n++; }
                // The do-while always runs at least once, so 0 ms or a negative duration still
                // waits one 20 ms step. For example, -5 gives n=0, one step runs, then --n reaches
                // -1 and the loop ends.
                do { MainWindow.WaitSynchronously(20); } while (--n > 0);
            });
        }

        /// <summary>
        /// InvokeAsync returns a DispatcherOperation wrapping the inner Task. The first await gets
        /// that Task, and the second awaits the actual wait, so the method completes only after
        /// MainWindow.WaitAsynchronously finishes.
        /// </summary>
        public static async Task WaitAsynchronously(int durationInMS, int resolutionInMS = 20) {
            await await Application.Current.Dispatcher.InvokeAsync(async () => {
                await MainWindow.WaitAsynchronously(durationInMS, resolutionInMS);
            }, DispatcherPriority.Background);
        }

        public static void ShowCancelButton() {
            Application.Current.Dispatcher.Invoke(MainWindow.ShowCancelButton);
        }

        public static void HideCancelButton() {
            Application.Current.Dispatcher.Invoke(MainWindow.HideCancelButton);
        }

        public static void LockGUI() {
            Application.Current.Dispatcher.Invoke(MainWindow.LockGUI);
        }

        public static void UnlockGUI() {
            Application.Current.Dispatcher.Invoke(MainWindow.UnlockGUI);
        }

        /// <summary>
        /// Runs a script callable on the UI thread at the given priority and returns its result. An
        /// exception is passed to IronPythonManager.HandleException and null is returned, so the
        /// caller cannot tell a null result from a failure.
        /// </summary>
        public static object? Dispatch(dynamic func, DispatcherPriority priority = DispatcherPriority.Normal) {
            return Application.Current.Dispatcher.Invoke(priority, () => {
                try {
                    return func();
                } catch (Exception ex) {
                    IronPythonManager.HandleException(ex);
                    return null;
                }
            });
        }

        /// <summary>
        /// Fire-and-forget version of Dispatch. The callable is queued and the method returns at
        /// once; exceptions are handled by IronPythonManager on the UI thread and never reach the
        /// caller.
        /// </summary>
        public static void BeginDispatch(dynamic func, DispatcherPriority priority = DispatcherPriority.Normal) {
            Application.Current.Dispatcher.BeginInvoke(priority, () => {
                try {
                    func();
                } catch (Exception ex) {
                    IronPythonManager.HandleException(ex);
                }
            });
        }
        #endregion
    }
}
