/*
 * Records for register address ranges: one with a data size, one selected by a page field's value,
 * and RegisterSpan, a binary-search-tree node that maps an address to a span index.
 */
using System;

namespace Pages
{
    internal record RegisterStructureData
        (uint StartAddress, uint StopAddress, uint DataSize)
        : IDefinesRegisterSpan;

    internal record RegisterPageData(uint StartAddress,
        uint StopAddress,
        IMappedField PageField,
        ulong PageFieldValue) : IDefinesRegisterSpan;

    internal record RegisterSpan(uint StartAddress,
        uint StopAddress,
        int Index,
        RegisterSpan? Left,
        RegisterSpan? Right)
    {
        /// <summary>
        /// Bounds are inclusive. Lower addresses search Left and higher ones search Right, and a
        /// missing child yields -1. For example, with this node at 0x10–0x1F, address 0x08 is
        /// looked up in Left.
        /// </summary>
        internal int GetIndex(uint address)
        {
            if (StartAddress <= address && address <= StopAddress)
                return Index;
            else if (address < StartAddress)
                return Left?.GetIndex(address) ?? -1;
            else if (address > StopAddress)
                return Right?.GetIndex(address) ?? -1;
            else
                return -1;
        }
    }
}
