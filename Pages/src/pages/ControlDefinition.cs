/*
 * Immutable record of one control parsed from a page INI section, holding its file, section,
 * variable, type, position, size and display data. The internal constructor also notes whether the
 * type came from TYPE or UI_CONTROL, so error messages quote the key that was actually used.
 */
using System;

namespace Pages
{
    public sealed record ControlDefinition(string File, string Section, string Variable, ControlType Type, double X, double Y, double W, double H, bool IsHidden, string Key, string Label, int TabIndex)
    {
        private readonly bool usesOldStyleTypeKey;

        internal ControlDefinition(string File, string Section, string Variable, ControlType Type,
            double X, double Y, double W, double H, bool IsHidden, string Key, string Label, int TabIndex,
            bool oldStyleTypeKey) : this(File, Section, Variable, Type, X, Y, W, H, IsHidden, Key, Label, TabIndex)
        {
            this.usesOldStyleTypeKey = oldStyleTypeKey;
        }
        internal string TypeKey => usesOldStyleTypeKey ? "TYPE" : "UI_CONTROL";
        /// <summary>
        /// For example, "W" gives "file::[sect].W=12"; TYPE and UI_CONTROL both print under
        /// TypeKey, and null or any other key gives only the file and section.
        /// </summary>
        internal string GetError(string v = null)
        {
            return v == "W" ? $"{File}::[{Section}].W={W}"
                : v == "H" ? $"{File}::[{Section}].H={H}"
                : v == "TYPE" || v == "UI_CONTROL" ? $"{File}::[{Section}].{TypeKey}={Type}"
                : v == "KEY" ? $"{File}::[{Section}].KEY={Key}"
                : File + "::[" + Section + "]";
        }
    }
}
