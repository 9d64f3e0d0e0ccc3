/*
 * Pin configurations a GPIO can be given, including reserved and unchanged states.
 */
namespace USBIO
{
    public enum GPIOMode
    {
        Unallocated,
        NoChange,
        ProtocolReserved,
        InputNoBias,
        InputPullup,
        InputPulldown,
        OutputPushPull,
        OutputOpenDrain
    };
}
