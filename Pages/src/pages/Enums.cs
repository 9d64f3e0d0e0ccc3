/*
 * Declares the enums shared by the pages code: register access policies and the kinds of content
 * host, control, device, error, flex section and function execution.
 */
namespace Pages {
    /// <summary>
    /// Values are built from bits: the low two bits give the access (RW 0, R 1, W 2, W1C 3), 4 adds
    /// INIT, 8 adds CONST and 16 adds RSVD, so RSVD_INIT_W1C is 16 + 4 + 3 = 23.
    /// </summary>
    public enum AccessPolicy {
        RW = 0,
        R = 1,
        W = 2,
        W1C = 3,
        INIT_RW = 4,
        INIT_R = 5,
        INIT_W = 6,
        INIT_W1C = 7,
        CONST_RW = 8,
        CONST_R = 9,
        CONST_W = 10,
        CONST_W1C = 11,
        RSVD_RW = 16,
        RSVD_R = 17,
        RSVD_W = 18,
        RSVD_W1C = 19,
        RSVD_INIT_RW = 20,
        RSVD_INIT_R = 21,
        RSVD_INIT_W = 22,
        RSVD_INIT_W1C = 23,
        RSVD_CONST_RW = 24,
        RSVD_CONST_R = 25,
        RSVD_CONST_W = 26,
        RSVD_CONST_W1C = 27,

        /// <summary>
        /// These names and the ones after them reuse earlier values, so ReadOnly and RC both equal
        /// R (1).
        /// </summary>
        ReadWrite = 0,
        ReadOnly = 1,
        WriteOnly = 2,
        WriteOnceSelfClearing = 3,
        Initializer = 4,
        Constant = 8,
        Reserved = 16,

        RWSC = 3,
        RC = 1,
        RWMC = 3,
    }

    public enum ContentHostType {
        PageTree,
        FrameGroup,
        FlexPanel,
        DeviceRoot
    }

    public enum ControlType {
        Unknown = -1,
        Button = 0,
        CheckBox = 1,
        ComboBox = 2,
        Counter = 3,
        FlexPanel = 4,
        Graph = 5,
        ListBox = 6,
        RadioButton = 7,
        StaticText = 8,
        Table = 9,
        TextBox = 10,
        RadioBox = 11
    }

    public enum DeviceType {
        BuiltinDevice,
        UserDevice,
        Tools
    }

    public enum ErrorType {
        Warning,
        Error_NonCritical,
        Error_Critical
    }

    public enum FlexSection {
        Pagetree,
        Frames,
        FlexPanels
    }

    public enum FunctionExecutionBehavior {
        Update,
        Update_UI,
        Parse,
        Display
    }

    public enum FunctionExecutionType {
        None,
        Sync,
        Async
    }
}
