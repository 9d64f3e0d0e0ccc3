/*
 * Serves gRPC calls defined by TICSProService by turning each request into calls on InternalAPI, a
 * device's RegMap or IOController, against the profile held in StateMachine. Every handler awaits
 * StateMachine.UILock with the call's cancellation token. Those that target a device resolve it,
 * and any field or variable, through the static lookup helpers, then run the operation in a try
 * block. Failures go through NewRpcException, which raises an application error and builds the
 * RpcException that is thrown. Many write, read and set handlers then run d.PythonUpdateUI on the
 * WPF dispatcher, some after awaiting d.PythonUpdate.
 */
using API;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using System.Windows.Threading;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Threading.Tasks;
using Pages.Logging;
using System.Text;
using Pages;


namespace Pages
{
    /// <summary>
    /// Each override follows one pattern. Input checks that need no shared state run first, then
    /// the lock is taken. Lookups that raise their own RpcException run before the try block, so
    /// their specific status code reaches the client. Only the operation itself is wrapped, so any
    /// other exception becomes StatusCode.Unknown.
    /// </summary>
    public class MyTICSProService : TICSProService.TICSProServiceBase
    {
        /// <summary>
        /// Captured once when the service object is created, so System.Windows.Application.Current
        /// must already exist by then. Handlers use it to run PythonUpdateUI on the UI thread, and
        /// SelectProfile uses it for its page cleanup.
        /// </summary>
        private readonly Dispatcher _dispatcher = System.Windows.Application.Current.Dispatcher;

        /// <summary>
        /// Gets the device instance specified by <paramref name="deviceName"/> from the StateMachine active profile. If
        /// <paramref name="deviceName"/> is an empty string and the active profile only has one device, then that
        /// device is returned.
        /// </summary>
        /// <exception cref="RpcException"></exception>
        private static Device GetDevice(string deviceName, string api)
        {
            // Every device-bound handler passes through this check, so a call made before any
            // profile is active fails with FailedPrecondition instead of dereferencing a null
            // ActiveProfile below.
            if (StateMachine.ActiveProfile == null)
                throw NewRpcException(
                    api,
                    "No profile is active.",
                    null,
                    StatusCode.FailedPrecondition);

            // An empty name is rejected when the profile holds two or more devices. For example,
            // DeviceCount 2 with an empty Device fails here, before any dictionary lookup.
            if (StateMachine.ActiveProfile.DeviceCount > 1 && string.IsNullOrEmpty(deviceName))
                throw NewRpcException(
                    api,
                    "More than one device is present in the profile, but the device argument was not specified.",
                    null,
                    StatusCode.FailedPrecondition);

            // The name must match a key of DevicesDictionary. An unknown name such as "X" yields
            // StatusCode.NotFound, with the profile name in the message.
            if (!StateMachine.ActiveProfile.DevicesDictionary.TryGetValue(deviceName, out Device? d))
                throw NewRpcException(
                    api,
                    $"Device \"{deviceName}\" is not present in the active profile \"{StateMachine.ActiveProfile.Name}\".)",
                    null,
                    StatusCode.NotFound);

            return d;
        }

        /// <summary>
        /// Gets the field named <paramref name="fieldName"/> in the device <paramref name="d"/>.
        /// </summary>
        private static IMappedField GetField(string fieldName, Device d, string api)
        {
            // The exact field name is tried first, so a real field always wins over an alias
            // spelled the same way.
            if (!d.Fields.TryGetValue(fieldName, out IMappedField? f))
            {
                // Aliases are resolved one level deep: the alias value must itself be a key of
                // Fields, otherwise the lookup fails even if that value is another alias. Both
                // kinds of miss end in NotFound.
                if (!(d.Aliases.TryGetValue(fieldName, out var fieldNameCandidate) && d.Fields.TryGetValue(fieldNameCandidate, out f)))
                {
                    throw NewRpcException(api, $"Field \"{fieldName}\" is not present in device \"{d.Name}\".", null, StatusCode.NotFound);
                }
            }
            return f;
        }

        /// <summary>
        /// Gets the variable named <paramref name="variableName"/> in the device <paramref name="d"/>.
        /// </summary>
        private static IDV2 GetVariable(string variableName, Device d, string api)
        {
            // Variables are searched before fields, so a name present in both resolves to the
            // variable. SetIndex, GetIndex, SetText, GetText and PressButton therefore accept
            // either kind by name.
            if (d.Variables.TryGetValue(variableName, out IDV2? v))
                return v;

            // Unlike GetField, no alias lookup happens here, so a field can only be reached
            // through its exact key in Fields.
            if (d.Fields.TryGetValue(variableName, out IMappedField? f))
                return f;

            throw NewRpcException(api, $"Variable identifier \"{variableName}\" is not a field or variable present in device \"{d.Name}\".", null, StatusCode.NotFound);
        }

        /// <summary>This should only be used for exceptions caused by user errors. It should never be used for InvalidOperationException.</summary>
        private static RpcException NewRpcException(string api, string error, Exception e = null, StatusCode code = StatusCode.Unknown)
        {
            // Error code 8000 and the api prefix go only to the application's error report; the
            // client sees the bare error text. Because this method returns the exception rather
            // than throwing it, every caller writes throw NewRpcException(...), and each call
            // raises the report once.
            ErrorHandling.RaiseError(8000, $"{api}: {error}", e, false);

            // The Grpc.Core Status carries the chosen code, the error as its detail and e as the
            // debug exception. Validation failures pass null for e.
            return new RpcException(new Status(code, error, e));
        }

        public override async Task<Empty> WriteRegister(WriteRegisterRequest request, ServerCallContext context)
        {
            // The lock is held for the device lookup, the write and the UI refresh. Leaving the
            // using block, including through an exception, disposes the lock handle and releases
            // it.
            using (await StateMachine.UILock.LockAsync(context.CancellationToken))
            {
                // GetDevice sits outside the try, so the catch below cannot replace its
                // FailedPrecondition or NotFound status with Unknown.
                Device d = GetDevice(request.Device, nameof(WriteRegister));

                try
                {
                    // HasValue tells a supplied Value apart from an absent one. Only the branch
                    // with a value refreshes the UI afterwards.
                    if (request.HasValue)
                    {
                        InternalAPI.WriteRegister(d, request.Address, request.Value);
                        // InvokeAsync queues PythonUpdateUI on the UI thread and is awaited while
                        // the lock is still held, so no other locked handler runs until the
                        // refresh completes.
                        await _dispatcher.InvokeAsync(d.PythonUpdateUI);
                    }
                    else
                        InternalAPI.WriteRegister(d, request.Address);
                }
                catch (Exception e)
                {
                    // Any failure from InternalAPI or the dispatcher is reported with
                    // StatusCode.Unknown and the original exception message.
                    throw NewRpcException(nameof(WriteRegister), e.Message, e, StatusCode.Unknown);
                }
            }

            return new Empty();
        }

        public override async Task<RegisterResponse> ReadRegister(ReadRegisterRequest request, ServerCallContext context)
        {
            // Declared outside the using block so the value read under the lock can still be
            // returned after the lock is released.
            ulong value;
            using (await StateMachine.UILock.LockAsync(context.CancellationToken))
            {
                Device d = GetDevice(request.Device, nameof(ReadRegister));

                try
                {
                    value = InternalAPI.ReadRegister(d, request.Address);
                    await _dispatcher.InvokeAsync(d.PythonUpdateUI);
                }
                catch (Exception e)
                {
                    throw NewRpcException(nameof(ReadRegister), e.Message, e, StatusCode.Unknown);
                }
            }

            // DiscardResults only trims the reply. The register is still read and the UI
            // refreshed, but an empty RegisterResponse is returned.
            return request.DiscardResults ? new RegisterResponse() : new RegisterResponse { Address = request.Address, Value = value };
        }

        public override async Task<RegisterResponse> GetRegister(GetRegisterRequest request, ServerCallContext context)
        {
            Device d;
            ulong value;
            using (await StateMachine.UILock.LockAsync(context.CancellationToken))
            {
                d = GetDevice(request.Device, nameof(GetRegister));

                try
                {
                    // Unlike ReadRegister, this calls InternalAPI.GetRegister and skips the UI
                    // refresh, and the response always carries both the address and the value.
                    value = InternalAPI.GetRegister(d, request.Address);
                }
                catch (Exception e)
                {
                    throw NewRpcException(nameof(GetRegister), e.Message, e, StatusCode.Unknown);
                }
            }
            return new RegisterResponse() { Address = request.Address, Value = value };
        }

        public override async Task<Empty> WriteManyRegisters(WriteManyRegistersRequest request, ServerCallContext context)
        {
            using (await StateMachine.UILock.LockAsync(context.CancellationToken))
            {
                Device d = GetDevice(request.Device, nameof(WriteManyRegisters));

                try
                {
                    // A non-empty Values list selects the overload that writes those values to
                    // Addresses; an empty list selects the address-only overload. Whether the two
                    // lists have matching lengths is not checked here and is left to RegMap.
                    if (request.Values.Count > 0)
                        d.RegMap.WriteManyRegisters(request.Addresses, request.Values);
                    else
                        d.RegMap.WriteManyRegisters(request.Addresses);
                }
                catch (Exception e)
                {
                    throw NewRpcException(nameof(WriteManyRegisters), e.Message, e, StatusCode.Unknown);
                }
            }
            return new Empty();
        }

        public override async Task<AllRegistersResponse> ReadManyRegisters(ReadManyRegistersRequest request, ServerCallContext context)
        {
            ulong[] values;
            using (await StateMachine.UILock.LockAsync(context.CancellationToken))
            {
                Device d = GetDevice(request.Device, nameof(ReadManyRegisters));

                try
                {
                    // The UI refresh runs under the lock right after the read, before the response
                    // is built outside it.
                    values = d.RegMap.ReadManyRegisters(request.Addresses);
                    await _dispatcher.InvokeAsync(d.PythonUpdateUI);
                }
                catch (Exception e)
                {
                    throw NewRpcException(nameof(ReadManyRegisters), e.Message, e, StatusCode.Unknown);
                }
            }

            AllRegistersResponse response = new AllRegistersResponse();
            // With DiscardResults the read and the UI refresh still happen, but both repeated
            // fields are left empty.
            if (!request.DiscardResults)
            {
                // The reply pairs request.Addresses with the returned array by position.
                response.Addresses.AddRange(request.Addresses);
                response.Values.AddRange(values);
            }
            return response;
        }

        public override async Task<AllRegistersResponse> GetManyRegisters(GetManyRegistersRequest request, ServerCallContext context)
        {
            Device d;
            ulong[] values;
            using (await StateMachine.UILock.LockAsync(context.CancellationToken))
            {
                d = GetDevice(request.Device, nameof(GetManyRegisters));

                try
                {
                    // Unlike ReadManyRegisters, there is no UI refresh and no DiscardResults
                    // option, so addresses and values are always returned.
                    values = d.RegMap.GetManyRegisters(request.Addresses);
                }
                catch (Exception e)
                {
                    throw NewRpcException(nameof(GetManyRegisters), e.Message, e, StatusCode.Unknown);
                }
            }
            AllRegistersResponse response = new AllRegistersResponse();
            response.Addresses.AddRange(request.Addresses);
            response.Values.AddRange(values);
            return response;
        }

        public override async Task<Empty> WriteAllRegisters(WriteAllRegistersRequest request, ServerCallContext context)
        {
            using (await StateMachine.UILock.LockAsync(context.CancellationToken))
            {
                Device d = GetDevice(request.Device, nameof(WriteAllRegisters));

                try
                {
                    // Only the device is passed, so InternalAPI.WriteAllRegisters decides which
                    // registers are written. No UI refresh follows.
                    API.InternalAPI.WriteAllRegisters(d);
                }
                catch (Exception e)
                {
                    throw NewRpcException(nameof(WriteAllRegisters), e.Message, e, StatusCode.Unknown);
                }
            }
            return new Empty();
        }

        public override async Task<AllRegistersResponse> ReadAllRegisters(ReadAllRegistersRequest request, ServerCallContext context)
        {
            uint[] addrs;
            ulong[] data;
            using (await StateMachine.UILock.LockAsync(context.CancellationToken))
            {
                Device d = GetDevice(request.Device, nameof(ReadAllRegisters));

                // DiscardResults is also handed to InternalAPI.ReadAllRegisters, and the address
                // list comes from the returned tuple rather than from the request.
                try
                {
                    (addrs, data) = API.InternalAPI.ReadAllRegisters(d, request.DiscardResults);
                    await _dispatcher.InvokeAsync(d.PythonUpdateUI);
                }
                catch (Exception e)
                {
                    throw NewRpcException(nameof(ReadAllRegisters), e.Message, e, StatusCode.Unknown);
                }
            }
            AllRegistersResponse response = new AllRegistersResponse();
            // When results are discarded, the arrays returned above are not copied into the
            // response.
            if (!request.DiscardResults)
            {
                response.Addresses.AddRange(addrs);
                response.Values.AddRange(data);
            }

            return response;
        }

        public override async Task<AllRegistersResponse> GetAllRegisters(GetAllRegistersRequest request, ServerCallContext context)
        {
            Device d;
            uint[] addrs;
            ulong[] data;
            using (await StateMachine.UILock.LockAsync(context.CancellationToken))
            {
                d = GetDevice(request.Device, nameof(GetAllRegisters));

                // Addresses and data come back as a tuple, and no UI refresh follows the call.
                try
                {
                    (addrs, data) = API.InternalAPI.GetAllRegisters(d);
                }
                catch (Exception e)
                {
                    throw NewRpcException(nameof(GetAllRegisters), e.Message, e, StatusCode.Unknown);
                }
            }

            var response = new AllRegistersResponse();
            response.Addresses.AddRange(addrs);
            response.Values.AddRange(data);

            return response;
        }

        public override async Task<Empty> ExportRegisters(ExportRegistersRequest request, ServerCallContext context)
        {
            using (await StateMachine.UILock.LockAsync(context.CancellationToken))
            {
                Device d = GetDevice(request.Device, nameof(ExportRegisters));

                try
                {
                    // FilePath is passed through unchanged. Any file error is raised inside
                    // InternalAPI.ExportRegisters and reaches the client as Unknown.
                    InternalAPI.ExportRegisters(d, request.FilePath);
                }
                catch (Exception e)
                {
                    throw NewRpcException(nameof(ExportRegisters), e.Message, e, StatusCode.Unknown);
                }
            }
            return new Empty();
        }

        public override async Task<Empty> ImportRegisters(ImportRegistersRequest request, ServerCallContext context)
        {
            using (await StateMachine.UILock.LockAsync(context.CancellationToken))
            {
                Device d = GetDevice(request.Device, nameof(ImportRegisters));

                try
                {
                    // The third argument is the negation of ShowConflictPopup: a request that asks
                    // for the popup passes false, and one that does not passes true.
                    InternalAPI.ImportRegisters(d, request.FilePath, !request.ShowConflictPopup);
                    await _dispatcher.InvokeAsync(d.PythonUpdateUI);
                }
                catch (OperationCanceledException)
                {
                    // OperationCanceledException is treated as the user cancelling the import
                    // conflict dialog and is mapped to StatusCode.Cancelled with no inner
                    // exception. This catch must stay before the general one, which C# would
                    // otherwise reject as unreachable.
                    throw NewRpcException(nameof(ImportRegisters), $"Operation canceled by user from Import Conflict dialog.", null, StatusCode.Cancelled);
                }
                catch (Exception e)
                {
                    throw NewRpcException(nameof(ImportRegisters), e.Message, e, StatusCode.Unknown);
                }
            }
            return new Empty();
        }

        public override async Task<Empty> WriteFieldValue(WriteFieldValueRequest request, ServerCallContext context)
        {
            using (await StateMachine.UILock.LockAsync(context.CancellationToken))
            {
                Device d = GetDevice(request.Device, nameof(WriteFieldValue));
                // The field is resolved before the try, including the alias fallback, so a missing
                // field yields NotFound instead of Unknown.
                IMappedField f = GetField(request.FieldName, d, nameof(WriteFieldValue));

                try
                {
                    // HasFieldValue selects between writing the supplied value and the overload
                    // that takes only the field.
                    if (request.HasFieldValue)
                        InternalAPI.WriteFieldValue(f, request.FieldValue);
                    else
                        InternalAPI.WriteFieldValue(f);

                    // PythonUpdate is awaited before PythonUpdateUI, so the UI refresh starts only
                    // after the device-side update has finished.
                    await d.PythonUpdate();
                    await _dispatcher.InvokeAsync(d.PythonUpdateUI);
                }
                catch (Exception e)
                {
                    throw NewRpcException(nameof(WriteFieldValue), e.Message, e, StatusCode.Unknown);
                }
            }
            return new Empty();
        }

        public override async Task<FieldValueResponse> ReadFieldValue(ReadFieldValueRequest request, ServerCallContext context)
        {
            ulong value;
            using (await StateMachine.UILock.LockAsync(context.CancellationToken))
            {
                Device d = GetDevice(request.Device, nameof(ReadFieldValue));
                IMappedField f = GetField(request.FieldName, d, nameof(ReadFieldValue));

                try
                {
                    value = InternalAPI.ReadFieldValue(f);
                    await _dispatcher.InvokeAsync(d.PythonUpdateUI);
                }
                catch (Exception e)
                {
                    throw NewRpcException(nameof(ReadFieldValue), e.Message, e, StatusCode.Unknown);
                }
            }
            // As in ReadRegister, the field is read and the UI refreshed even when DiscardResults
            // empties the reply.
            return request.DiscardResults ? new FieldValueResponse() : new FieldValueResponse { FieldValue = value };
        }

        public override async Task<FieldValueResponse> GetFieldValue(GetFieldValueRequest request, ServerCallContext context)
        {
            Device d;
            IMappedField f;
            ulong value;
            using (await StateMachine.UILock.LockAsync(context.CancellationToken))
            {
                d = GetDevice(request.Device, nameof(GetFieldValue));
                f = GetField(request.FieldName, d, nameof(GetFieldValue));

                try
                {
                    // No UI refresh follows, and the value is returned without any DiscardResults
                    // option.
                    value = InternalAPI.GetFieldValue(f);
                }
                catch (Exception e)
                {
                    throw NewRpcException(nameof(GetFieldValue), e.Message, e, StatusCode.Unknown);
                }
            }
            return new FieldValueResponse() { FieldValue = value };
        }

        public override async Task<Empty> SetIndex(SetIndexRequest request, ServerCallContext context)
        {
            using (await StateMachine.UILock.LockAsync(context.CancellationToken))
            {
                Device d = GetDevice(request.Device, nameof(SetIndex));
                // ControlName goes through GetVariable, which also accepts field names, and
                // IndirectionKey is passed to InternalAPI.SetIndex untouched.
                IDV2 v = GetVariable(request.ControlName, d, nameof(SetIndex));

                try
                {
                    InternalAPI.SetIndex(v, request.Index, request.IndirectionKey);
                    // This uses the same two-step refresh as WriteFieldValue: the device update
                    // first, then the UI refresh on the dispatcher.
                    await d.PythonUpdate();
                    await _dispatcher.InvokeAsync(d.PythonUpdateUI);
                }
                catch (Exception e)
                {
                    throw NewRpcException(nameof(SetIndex), e.Message, e, StatusCode.Unknown);
                }
            }
            return new Empty();
        }

        public override async Task<GetIndexResponse> GetIndex(GetIndexRequest request, ServerCallContext context)
        {
            Device d;
            IDV2 v;
            int r;
            using (await StateMachine.UILock.LockAsync(context.CancellationToken))
            {
                d = GetDevice(request.Device, nameof(GetIndex));
                v = GetVariable(request.ControlName, d, nameof(GetIndex));

                try
                {
                    // The index is read without any update call or UI refresh.
                    r = InternalAPI.GetIndex(v, request.IndirectionKey);
                }
                catch (Exception e)
                {
                    throw NewRpcException(nameof(GetIndex), e.Message, e, StatusCode.Unknown);
                }
            }
            return new GetIndexResponse() { Index = r };
        }

        public override async Task<Empty> SetText(SetTextRequest request, ServerCallContext context)
        {
            using (await StateMachine.UILock.LockAsync(context.CancellationToken))
            {
                Device d = GetDevice(request.Device, nameof(SetText));
                IDV2 v = GetVariable(request.ControlName, d, nameof(SetText));

                try
                {
                    // Text is passed with IndirectionKey, and then the device update and the UI
                    // refresh run in that order, as in SetIndex.
                    InternalAPI.SetText(v, request.Text, request.IndirectionKey);
                    await d.PythonUpdate();
                    await _dispatcher.InvokeAsync(d.PythonUpdateUI);
                }
                catch (Exception e)
                {
                    throw NewRpcException(nameof(SetText), e.Message, e, StatusCode.Unknown);
                }
            }
            return new Empty();
        }

        public override async Task<GetTextResponse> GetText(GetTextRequest request, ServerCallContext context)
        {
            Device d;
            IDV2 v;
            string r;
            using (await StateMachine.UILock.LockAsync(context.CancellationToken))
            {
                d = GetDevice(request.Device, nameof(GetText));
                v = GetVariable(request.ControlName, d, nameof(GetText));

                try
                {
                    // Like GetIndex, this reads without refreshing anything.
                    r = InternalAPI.GetText(v, request.IndirectionKey);
                }
                catch (Exception e)
                {
                    throw NewRpcException(nameof(GetText), e.Message, e, StatusCode.Unknown);
                }
            }
            return new GetTextResponse() { Text = r };
        }

        public override async Task<Empty> PressButton(PressButtonRequest request, ServerCallContext context)
        {
            using (await StateMachine.UILock.LockAsync(context.CancellationToken))
            {
                Device d = GetDevice(request.Device, nameof(PressButton));
                // ButtonName is looked up with GetVariable, so a button must exist as a variable
                // or field key of the device.
                IDV2 v = GetVariable(request.ButtonName, d, nameof(PressButton));

                try
                {
                    InternalAPI.PressButton(v);
                    await d.PythonUpdate();
                    await _dispatcher.InvokeAsync(d.PythonUpdateUI);
                }
                catch (Exception e)
                {
                    throw NewRpcException(nameof(PressButton), e.Message, e, StatusCode.Unknown);
                }
            }
            return new Empty();
        }

        public override async Task<Empty> PressToolbarButton(PressToolbarButtonRequest request, ServerCallContext context)
        {
            // The oneof is checked before the lock, so a request with neither Label nor Index
            // fails at once with InvalidArgument and never waits on UILock.
            if (request.ToolbarIdentifierCase == PressToolbarButtonRequest.ToolbarIdentifierOneofCase.None)
                throw NewRpcException(nameof(PressToolbarButton), $"One of Index or Label fields must be set, but neither was set", null, StatusCode.InvalidArgument);

            using (await StateMachine.UILock.LockAsync(context.CancellationToken))
            {
                Device d = GetDevice(request.Device, nameof(PressToolbarButton));

                try
                {
                    // Label and Index select different InternalAPI.PressToolbarButton overloads;
                    // the check above ensures one of them is set.
                    switch (request.ToolbarIdentifierCase)
                    {
                        case PressToolbarButtonRequest.ToolbarIdentifierOneofCase.Label:
                            InternalAPI.PressToolbarButton(d, request.Label);
                            break;
                        case PressToolbarButtonRequest.ToolbarIdentifierOneofCase.Index:
                            InternalAPI.PressToolbarButton(d, request.Index);
                            break;
                        default:
                            throw new InvalidOperationException("unreachable");
                    }
                    // Only the UI refresh runs afterwards. Unlike PressButton, there is no
                    // PythonUpdate call.
                    await _dispatcher.InvokeAsync(d.PythonUpdateUI);
                }
                catch (Exception e)
                {
                    throw NewRpcException(nameof(PressToolbarButton), e.Message, e, StatusCode.Unknown);
                }
                // Returning inside the using block still disposes the lock handle once the method
                // completes.
                return new Empty();
            }
        }

        public override async Task<Empty> WriteGPIO(WriteGPIORequest request, ServerCallContext context)
        {
            using (await StateMachine.UILock.LockAsync(context.CancellationToken))
            {
                Device d = GetDevice(request.Device, nameof(WriteGPIO));

                try
                {
                    // GPIONames and GPIOStates are passed as parallel lists, and
                    // InternalAPI.WriteGPIO handles how they pair up.
                    InternalAPI.WriteGPIO(d, request.GPIONames, request.GPIOStates);
                    await d.PythonUpdate();
                    await _dispatcher.InvokeAsync(d.PythonUpdateUI);
                }
                catch (Exception e)
                {
                    throw NewRpcException(nameof(WriteGPIO), e.Message, e, StatusCode.Unknown);
                }
            }
            return new Empty();
        }

        public override async Task<GPIOResponse> ReadGPIO(ReadGPIORequest request, ServerCallContext context)
        {
            GPIOState[] states;
            using (await StateMachine.UILock.LockAsync(context.CancellationToken))
            {
                Device d = GetDevice(request.Device, nameof(ReadGPIO));

                try
                {
                    states = InternalAPI.ReadGPIO(d, request.GPIONames);
                    await _dispatcher.InvokeAsync(d.PythonUpdateUI);
                }
                catch (Exception e)
                {
                    throw NewRpcException(nameof(ReadGPIO), e.Message, e, StatusCode.Unknown);
                }
            }
            var response = new GPIOResponse();
            // Names come from the request and states from InternalAPI.ReadGPIO, and the reply
            // pairs them by position.
            response.GPIONames.AddRange(request.GPIONames);
            response.GPIOStates.AddRange(states);
            return response;
        }

        public override async Task<Empty> SetGPIO(SetGPIORequest request, ServerCallContext context)
        {
            using (await StateMachine.UILock.LockAsync(context.CancellationToken))
            {
                Device d = GetDevice(request.Device, nameof(SetGPIO));

                try
                {
                    // Modes and states are passed together with the names, then the device update
                    // and the UI refresh run as in WriteGPIO.
                    InternalAPI.SetGPIO(d, request.GPIONames, request.GPIOModes, request.GPIOStates);
                    await d.PythonUpdate();
                    await _dispatcher.InvokeAsync(d.PythonUpdateUI);
                }
                catch (Exception e)
                {
                    throw NewRpcException(nameof(SetGPIO), e.Message, e, StatusCode.Unknown);
                }
            }
            return new Empty();
        }

        public override async Task<GPIOResponse> GetGPIO(GetGPIORequest request, ServerCallContext context)
        {
            GPIOMode[] modes;
            GPIOState[] states;
            using (await StateMachine.UILock.LockAsync(context.CancellationToken))
            {
                Device d = GetDevice(request.Device, nameof(GetGPIO));

                try
                {
                    (modes, states) = InternalAPI.GetGPIO(d, request.GPIONames);
                    // GetGPIO is the one Get handler here that refreshes the UI after its call.
                    await _dispatcher.InvokeAsync(d.PythonUpdateUI);
                }
                catch (Exception e)
                {
                    throw NewRpcException(nameof(GetGPIO), e.Message, e, StatusCode.Unknown);
                }
            }
            // The reply repeats the request's names and adds the modes and states arrays in the
            // order they were returned.
            var response = new GPIOResponse();
            response.GPIONames.AddRange(request.GPIONames);
            response.GPIOModes.AddRange(modes);
            response.GPIOStates.AddRange(states);
            return response;
        }

        public override async Task<Empty> SetSelectedPage(SetSelectedPageRequest request, ServerCallContext context)
        {
            using (await StateMachine.UILock.LockAsync(context.CancellationToken))
            {
                Device d = GetDevice(request.Device, nameof(SetSelectedPage));

                try
                {
                    // The page string goes to InternalAPI.SetSelectedPage together with the
                    // device, and no UI refresh runs here.
                    InternalAPI.SetSelectedPage(d, request.Page);
                }
                catch (Exception e)
                {
                    throw NewRpcException(nameof(SetSelectedPage), e.Message, e, StatusCode.Unknown);
                }
            }
            return new Empty();
        }

        public override async Task<GetSelectedPageResponse> GetSelectedPage(Empty request, ServerCallContext context)
        {
            string page;
            using (await StateMachine.UILock.LockAsync(context.CancellationToken))
            {
                try
                {
                    // The request is Empty, so no device is resolved, and the page comes from
                    // InternalAPI.GetSelectedPage alone.
                    page = InternalAPI.GetSelectedPage();
                }
                catch (Exception e)
                {
                    throw NewRpcException(nameof(GetSelectedPage), e.Message, e, StatusCode.Unknown);
                }
            }
            return new GetSelectedPageResponse() { Page = page };
        }

        public override async Task<Empty> LoadConfiguration(LoadConfigurationRequest request, ServerCallContext context)
        {
            // This check takes the place of GetDevice because the call targets no single device.
            // It runs before the lock, so it reads ActiveProfile without holding UILock.
            if (StateMachine.ActiveProfile == null)
                throw NewRpcException(
                    nameof(LoadConfiguration),
                    "No profile is loaded.",
                    null,
                    StatusCode.FailedPrecondition);

            using (await StateMachine.UILock.LockAsync(context.CancellationToken))
            {
                try
                {
                    // WriteAfterLoad comes from the request. The remaining arguments are fixed,
                    // including UprevisionOptions.GUIPrompt.
                    API.InternalAPI.LoadConfiguration(request.FilePath, request.WriteAfterLoad, true, API.UprevisionOptions.GUIPrompt, "");

                    // ActiveProfile is read again after loading, and each of its devices gets its
                    // own awaited UI refresh, one after another.
                    foreach (Device d in StateMachine.ActiveProfile.Devices)
                    {
                        await _dispatcher.InvokeAsync(d.PythonUpdateUI);
                    }
                }
                catch (Exception e)
                {
                    throw NewRpcException(nameof(LoadConfiguration), e.Message, e, StatusCode.Unknown);
                }
            }
            return new Empty();
        }

        public override async Task<Empty> SaveConfiguration(SaveConfigurationRequest request, ServerCallContext context)
        {
            using (await StateMachine.UILock.LockAsync(context.CancellationToken))
            {
                try
                {
                    API.InternalAPI.SaveConfiguration(request.FilePath);
                }
                catch (Exception e)
                {
                    throw NewRpcException(nameof(SaveConfiguration), e.Message, e, StatusCode.Unknown);
                }
            }
            return new Empty();
        }

        public override async Task<Empty> LoadIncludedConfiguration(IncludedConfigurationRequest request, ServerCallContext context)
        {
            // The oneof check runs before the lock and rejects a request with neither Label nor
            // Index with InvalidArgument.
            if (request.KeyCase == IncludedConfigurationRequest.KeyOneofCase.None)
                throw NewRpcException(nameof(LoadIncludedConfiguration), $"One of Index or Label fields must be set, but neither was set", null, StatusCode.InvalidArgument);

            using (await StateMachine.UILock.LockAsync(context.CancellationToken))
            {
                Device d = GetDevice(request.Device, nameof(LoadIncludedConfiguration));

                try
                {
                    // A Label picks the first IncludedConfigs entry with that label.
                    // Enumerable.First throws when none matches, and that exception, like any
                    // thrown by the Index lookup, is caught below and reported as Unknown.
                    IncludedConfigViewModel c = request.KeyCase == IncludedConfigurationRequest.KeyOneofCase.Label ? d.IncludedConfigs.First(x => x.Label == request.Label) : d.IncludedConfigs[request.Index];
                    // Unlike LoadConfiguration, writeAfterLoad is always false here, and the file
                    // comes from the chosen included config.
                    API.InternalAPI.LoadConfiguration(c.File, false, true, API.UprevisionOptions.GUIPrompt, "");

                    // As in LoadConfiguration, every device of the active profile is refreshed,
                    // not only d.
                    foreach (Device dev in StateMachine.ActiveProfile.Devices)
                    {
                        await _dispatcher.InvokeAsync(dev.PythonUpdateUI);
                    }
                }
                catch (Exception e)
                {
                    throw NewRpcException(nameof(LoadIncludedConfiguration), e.Message, e, StatusCode.Unknown);
                }
            }
            return new Empty();
        }

        public override async Task<ScanProtocolBusResponse> ScanProtocolBus(ScanProtocolBusRequest request, ServerCallContext context)
        {
            uint[] addrs;
            using (await StateMachine.UILock.LockAsync(context.CancellationToken))
            {
                Device d = GetDevice(request.Device, nameof(ScanProtocolBus));

                try
                {
                    // Missing bounds default to 0 and 127. For example, a request that sets only
                    // StartAddress 8 scans with 8 and 127, and one that sets neither uses 0 and
                    // 127.
                    addrs = API.InternalAPI.ScanProtocolBus(d,
                        request.HasStartAddress ? request.StartAddress : 0,
                        request.HasEndAddress ? request.EndAddress : 127,
                        request.ConnectToFirstDiscoveredAddress);
                }
                catch (Exception e)
                {
                    throw NewRpcException(nameof(ScanProtocolBus), e.Message, e, StatusCode.Unknown);
                }
            }

            var response = new ScanProtocolBusResponse();
            // FoundAddresses holds the array returned by InternalAPI.ScanProtocolBus, in its
            // returned order.
            response.FoundAddresses.AddRange(addrs);
            return response;
        }

        public override async Task<Empty> ConfigureProtocolBus(ConfigureProtocolBusRequest request, ServerCallContext context)
        {
            using (await StateMachine.UILock.LockAsync(context.CancellationToken))
            {
                Device d = GetDevice(request.Device, nameof(ConfigureProtocolBus));

                try
                {
                    // The bus, bus address and config name are passed straight through, and no UI
                    // refresh follows.
                    API.InternalAPI.ConfigureProtocolBus(d, request.ProtocolBus, request.BusAddress, request.ConfigName);
                }
                catch (Exception e)
                {
                    throw NewRpcException(nameof(ConfigureProtocolBus), e.Message, e, StatusCode.Unknown);
                }
            }

            return new Empty();
        }

        public override async Task<Empty> ConfigureInterface(ConfigureInterfaceRequest request, ServerCallContext context)
        {
            using (await StateMachine.UILock.LockAsync(context.CancellationToken))
            {
                Device d = GetDevice(request.Device, nameof(ConfigureInterface));

                try
                {
                    // The connection goes through IOController rather than InternalAPI, using the
                    // interface type and serial number from the request.
                    IOController.Connect(d, request.InterfaceType, request.SerialNumber);
                }
                catch (Exception e)
                {
                    throw NewRpcException(nameof(ConfigureInterface), e.Message, e, StatusCode.Unknown);
                }
            }

            return new Empty();
        }

        public override async Task<ListInterfacesResponse> ListInterfaces(Empty request, ServerCallContext context)
        {
            using (await StateMachine.UILock.LockAsync(context.CancellationToken))
            {
                try
                {
                    // Unlike most handlers here, this one builds and returns the response while
                    // the lock is still held.
                    List<InterfaceConnectedInfo> interfaces = IOController.ListInterfaces();
                    ListInterfacesResponse response = new();
                    // Each InterfaceConnectedInfo becomes one InterfaceDescription with the same
                    // four values, keeping the list order.
                    response.FoundInterfaces.AddRange(
                        interfaces.Select(x => new InterfaceDescription
                        {
                            InterfaceType = x.InterfaceType,
                            SerialNumber = x.SerialNumber,
                            IsAvailable = x.IsAvailable,
                            IsActive = x.IsActive
                        })
                    );
                    return response;
                }
                catch (Exception e)
                {
                    throw NewRpcException(nameof(ListInterfaces), e.Message, e, StatusCode.Unknown);
                }
            }
        }

        public override async Task<Empty> SelectProfile(SelectProfileRequest request, ServerCallContext context)
        {
            // Starts null and is set by one of the two branches below. Each branch throws when it
            // cannot find a profile, so info is non-null by the time the lock is taken.
            DeviceInfo? info = null;

            if (request.HasVersion)
            {
                // Version.TryParse needs two to four dot-separated numeric parts. For example,
                // "1.2" parses, while "1" or "abc" gives InvalidArgument.
                if (!Version.TryParse(request.Version, out Version version))
                {
                    throw NewRpcException(
                        nameof(SelectProfile),
                        $"Version argument \"{request.Version}\" cannot be parsed as Version.",
                        null,
                        StatusCode.InvalidArgument);
                }

                // The name and the parsed version form a tuple key, so an exact installed version
                // is required, and this branch tries no other version.
                if (!FilePaths.AllDevices.TryGetValue((request.ProfileName, version), out info))
                {
                    throw NewRpcException(
                        nameof(SelectProfile),
                        $"No profile \"{request.ProfileName}\" exists with specific version {version}.",
                        null,
                        StatusCode.NotFound);
                }
            }
            else
            {
                // Without a version, the newest installed version of the named profile is chosen;
                // null means none is installed.
                info = FilePaths.GetNewestVersionOfDevice(request.ProfileName);

                if (info == null)
                {
                    throw NewRpcException(
                        nameof(SelectProfile),
                        $"No profile \"{request.ProfileName}\" is installed.",
                        null,
                        StatusCode.NotFound);
                }
            }

            // All request validation above runs before the lock, so an invalid request never waits
            // on UILock.
            using (await StateMachine.UILock.LockAsync(context.CancellationToken))
            {
                try
                {
                    InternalAPI.LoadProfile(info, null);
                }
                catch (Exception e)
                {
                    // On failure, the profile-changing page is cleared through a blocking
                    // Dispatcher.Invoke and StateMachine.ProfileLoading is reset, both before the
                    // error is thrown, so this cleanup has finished when the client receives the
                    // failure.
                    _dispatcher.Invoke(MainWindow.ClearProfileChangingPage);
                    StateMachine.ProfileLoading = false;

                    throw NewRpcException(nameof(SelectProfile), e.Message, e, StatusCode.Unknown);
                }
            }
            return new Empty();
        }
        public override async Task<LogOptionsMessage> GetLogOptions(Empty request, ServerCallContext context)
        {
            using (await StateMachine.UILock.LockAsync(context.CancellationToken))
            {
                // A null ActivityLog.LogOptions becomes an Unknown status carrying a new
                // NullReferenceException as its inner exception.
                var logOpts = ActivityLog.LogOptions ?? throw NewRpcException(nameof(GetLogOptions), $"Activity Log options was null", new NullReferenceException(), StatusCode.Unknown);
                // Most properties copy across by the same name. ShowCustomIDInTitle takes
                // ShowCustomID, and UseCustomLogPath takes UseCustomPath.
                return new LogOptionsMessage()
                {
                    SessionID = logOpts.SessionID,
                    CustomID = logOpts.CustomID,
                    CustomLogPath = logOpts.CustomLogPath,
                    MaxLogFileSize = logOpts.MaxLogFileSize,
                    MaxLogRotationCount = logOpts.MaxLogRotationCount,
                    MaxLogDirectorySize = logOpts.MaxLogDirectorySize,
                    MaxLogFileAge = logOpts.MaxLogFileAge,
                    UseCustomID = logOpts.UseCustomID,
                    ShowCustomIDInTitle = logOpts.ShowCustomID,
                    UseCustomLogPath = logOpts.UseCustomPath
                };
            }
        }

        public override async Task<Empty> SetLogOptions (LogOptionsMessage request, ServerCallContext context)
        {
            using (await StateMachine.UILock.LockAsync(context.CancellationToken))
            {
                var error = new StringBuilder();
                try
                {
                    // ValidateInputSettings yields error messages, which AppendJoin concatenates
                    // with newline separators. For example, messages A and B become A, a newline,
                    // then B, and no messages leave the builder empty.
                    error.AppendJoin("\n"
                        , ActivityLog.ValidateInputSettings(request.CustomID
                        , request.CustomLogPath
                        , request.MaxLogFileSize
                        , request.MaxLogRotationCount
                        , request.MaxLogDirectorySize
                        , request.MaxLogFileAge
                        , request.UseCustomID
                        , request.ShowCustomIDInTitle
                        , request.UseCustomLogPath
                        , false));
                }                
                catch (Exception e)
                {
                    // An exception thrown by the validation call itself becomes Unknown, which
                    // keeps it apart from the validation messages handled below.
                    throw NewRpcException(nameof(SetLogOptions), e.Message, e, StatusCode.Unknown);
                }

                // This check sits outside the try, so its InvalidArgument error is not caught and
                // rewrapped as Unknown. An empty builder means the request passed, and Empty is
                // returned.
                if (error.Length > 0)
                {
                    throw NewRpcException(nameof(SetLogOptions), error.ToString(), null, StatusCode.InvalidArgument);
                }
                return new Empty();
            }
        }
    }
}
