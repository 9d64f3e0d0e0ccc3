/*
 * Logic levels a GPIO pin can report or be driven to.
 */
namespace USBIO
{ 
    public enum GPIOState
    {
        Unallocated,
        NoChange,
        Low,
        High,
        Tristate
    };
}
