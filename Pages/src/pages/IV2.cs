/*
 * Declares whether numeric parsing leaves, increments or decrements the value.
 */
using System.Diagnostics.CodeAnalysis;
using System.Numerics;

namespace Pages {
    public enum NumericParseAction {
        None,
        Increment,
        Decrement
    }
}
