/*
 * Names the hook points. Most come in Before_/After_ pairs around register import, export,
 * read-all and write-all and around configuration load and save. The rest cover Python scope
 * startup and shutdown, ordering, protocol changes and readback.
 */
namespace Pages {
    public enum IPyHooks {
        PythonScope_Startup,
        PythonScope_Shutdown,
        PageSelected_Update,
        Before_ImportRegisters,
        After_ImportRegisters,
        Before_ExportRegisters,
        After_ExportRegisters,
        Before_LoadConfiguration,
        After_LoadConfiguration,
        Before_SaveConfiguration,
        After_SaveConfiguration,
        Before_WriteAllRegisters,
        After_WriteAllRegisters,
        Before_ReadAllRegisters,
        After_ReadAllRegisters,
        UpdateVersion_LoadConfiguration,
        Order_WriteAllRegisters,
        Order_ReadAllRegisters,
        Order_ExportRegisters,
        ProtocolChange_Confirm,
        DeviceProtocol_Changed,
        CheckReadback,
        EnableReadback,

    }
}
