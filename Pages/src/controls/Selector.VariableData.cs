// The tests reach the variable data classes, which are internal.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]

namespace Pages;

/// <summary>
/// Members common to every variable kind. Only Description can change after construction.
/// </summary>
internal class VariableData(string name, string desc, VariableType type, bool save)
{
    internal string         Name            { get; init; } = name;
    internal string         Description     { get; set; } = desc;
    internal VariableType   Type            { get; init; } = type;
    internal bool           SaveState       { get; init; } = save;
}
