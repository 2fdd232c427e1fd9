/*
 * Wraps one decoded DICOM data element: its tag, an optional VR, the raw value bytes, and, when
 * present, nested sequence items or encapsulated pixel fragments.
 */
using System;
using System.Collections.Generic;

namespace DicomCore
{
    public sealed class DicomElement
    {
        public DicomTag Tag { get; }
        public VR? Vr { get; }
        public ReadOnlyMemory<byte> Value { get; }
        public IReadOnlyList<DicomDataset>? Items { get; }
        public IReadOnlyList<ReadOnlyMemory<byte>>? Fragments { get; }
        /// <summary>
        /// The byte count of Value only, so it is 0 for elements that carry only Items or
        /// Fragments.
        /// </summary>
        public int Length => Value.Length;

        public DicomElement(DicomTag tag, VR? vr, ReadOnlyMemory<byte> value, IReadOnlyList<DicomDataset>? items = null, IReadOnlyList<ReadOnlyMemory<byte>>? fragments = null)
        {
            Tag = tag;
            Vr = vr;
            Value = value;
            Items = items;
            Fragments = fragments;
        }
    }
}
