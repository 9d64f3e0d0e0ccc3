/*
 * Record bundling a device, an index and a Visibility value.
 */
using System;
using System.Windows;

namespace Pages
{
    public record ToolbarEventArgs(Device Device, int Index, Visibility Visibility);
}
