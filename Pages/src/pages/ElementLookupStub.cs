using System.Windows;

namespace Pages
{
    /// <summary>
    /// A named UI element together with the type of control it belongs to and its full lookup path.
    /// </summary>
    public sealed record ElementLookupStub(FrameworkElement Ctrl, ControlType Type, string Path);
}
