/*
 * Defines an immutable three-field value record of unsigned integers, compared by value.
 */
using System;
using Address = System.UInt32;

namespace Pages
{
	internal readonly record struct NVMSpan(uint Start, uint Stop, uint Size);
}
