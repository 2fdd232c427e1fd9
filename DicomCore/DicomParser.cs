namespace DicomCore;

/// <summary>
/// DICOM file format parser.
///
/// Covers:
/// - 128-byte preamble + "DICM" magic detection (with raw-dataset fallback);
/// - File Meta Information (group 0002, always Explicit VR Little Endian);
/// - Transfer Syntax dispatch: Implicit/Explicit VR, Little/Big Endian, and
///   Deflated Explicit VR Little Endian (RFC 1951);
/// - Defined-length sequences (SQ) and undefined-length sequences with (FFFE,E000)
///   items and (FFFE,E00D)/(FFFE,E0DD) delimitation;
/// - Encapsulated pixel data (undefined length) as a fragment list;
/// - (0008,0005) Specific Character Set on both the meta group and dataset.
/// </summary>
internal sealed class DicomParser
{
    readonly byte[] data;
    bool truncated;

    internal DicomParser(byte[] data)
    {
        this.data = data;
    }

    internal readonly record struct Result(DicomDataset Meta, DicomDataset Dataset, TransferSyntax TransferSyntax, bool Truncated);

    /// <summary>
    /// Resets the flag so a second Parse call on the same instance does not report truncation left
    /// over from an earlier run.
    /// </summary>
    internal Result Parse()
    {
        truncated = false;
        return Run();
    }

    private Result Run()
    {
        var r = new ByteReader(data);

        // 1. Preamble + magic. Some vendor files have no preamble; accept a bare
        //    dataset starting at byte 0 as well.
        var meta = new DicomDataset(true, CharacterSets.Latin1);
        // The magic sits at bytes 128..131 after the preamble; a file of exactly 132 bytes still
        // passes and leaves nothing to parse.
        if (data.Length >= 132
            && data[128] == 0x44 && data[129] == 0x49 && data[130] == 0x43 && data[131] == 0x4D)
        {
            r.Pos = 132;
        }
        else if (data.Length >= 4
            && data[0] == 0x44 && data[1] == 0x49 && data[2] == 0x43 && data[3] == 0x4D)
        {
            r.Pos = 4;
        }
        else if (!LooksLikeRawDataset())
        {
            throw DicomException.NotDicom();
        }

        // 2. File Meta Information (always Explicit VR LE per PS3.10).
        if (r.Remaining >= 8 && r.PeekU16(true) == 0x0002)
        {
            // The meta group is checked for VR letters rather than assumed explicit, so an
            // implicit-encoded meta group still parses.
            var metaExplicit = r.Remaining >= 6 && IsVRLetters(r.PeekByte(4), r.PeekByte(5));
            // Stops at the first element whose group is not 0002, leaving the reader at the start
            // of the dataset proper.
            meta = ParseDataset(ref r, null, metaExplicit, true, CharacterSets.Latin1, 0, 0x0002);
        }

        // 3. The rest is encoded per the Transfer Syntax UID in the meta group.
        var uid = meta.String(DicomTag.TransferSyntaxUID);
        // Without a Transfer Syntax UID the encoding is guessed from the bytes that follow the
        // meta group.
        var ts = uid is not null ? new TransferSyntax(uid) : GuessTransferSyntax(r.Pos);

        // 4. Deflated: the remainder of the stream after the meta group is
        //    raw-deflated. Inflate it before parsing.
        var inflated = r;
        if (ts.IsDeflated)
        {
            var d = RawInflate.Inflate(data.AsSpan(r.Pos))
                ?? throw DicomException.Malformed("Unable to inflate deflated dataset");
            // Offsets inside the inflated buffer start at zero, so element slices point into the
            // inflated array rather than into data.
            inflated = new ByteReader(d, 0);
        }
        var isExplicit = ts.IsExplicitVR;
        var isLE = ts.IsLittleEndian;

        // 5. Some files declare one transfer syntax while actually being encoded
        //    differently (common vendor bug); detect and correct.
        if (inflated.Remaining >= 6)
        {
            var explicitGuess = IsVRLetters(inflated.PeekByte(4), inflated.PeekByte(5));
            // Explicit is dropped only when bytes 4..5 are not letters; switching to explicit also
            // needs the letters to name a known VR.
            if (isExplicit && !explicitGuess) isExplicit = false;
            else if (!isExplicit && explicitGuess)
            {
                if (VRExtensions.FromBytes(inflated.PeekByte(4), inflated.PeekByte(5)) is not null) isExplicit = true;
            }
        }
        if (inflated.Remaining >= 2)
        {
            var g = inflated.PeekU16(isLE);
            // A small group (0x0001..0x0028) read with the wrong byte order shows up as 0xNN00,
            // for example group 0x0008 read as 0x0800, so the byte order is flipped.
            if ((g & 0xFF) == 0 && (g >> 8) is > 0 and <= 0x28) isLE = !isLE;
        }
        if (isExplicit != ts.IsExplicitVR || isLE != ts.IsLittleEndian)
        {
            var uid2 = isExplicit ? (isLE ? TransferSyntax.ExplicitVRLittleEndian.Uid : TransferSyntax.ExplicitVRBigEndian.Uid) : TransferSyntax.ImplicitVRLittleEndian.Uid;
            // Only the VR and byte-order flags are replaced; With(ts) carries the rest of the
            // declared syntax across.
            ts = new TransferSyntax(uid2).With(ts);
        }

        var dataset = ParseDataset(ref inflated, null, isExplicit, isLE, CharacterSets.Latin1, 0, null);
        return new Result(meta, dataset, ts, truncated);
    }

    // MARK: - Transfer-syntax heuristics

    private bool LooksLikeRawDataset()
    {
        if (data.Length < 16) return false;
        var r = new ByteReader(data);
        // The first tag's group must be one of the low groups that usually open a dataset.
        var g = r.PeekU16(true);
        var element = r.PeekU16At(2, true);
        if ((g != 0x0008) && (g != 0x0002) && (g != 0x0010) && (g != 0x0018) && (g != 0x0020))
        { return false; }
        // The element number of the first tag must be small.
        if (element >= 0x200) return false;
        // In ImplicitVR-LE the bytes at 4...7 are a 32-bit length; check whether
        // it is smaller than the file length (or undefined).
        if (IsVRLetters(r.PeekByte(4), r.PeekByte(5)))
        {
            return VRExtensions.FromBytes(r.PeekByte(4), r.PeekByte(5)) is not null;
        }
        else
        {
            r.Pos = 4;
            var len = r.PeekU32(true);
            // 0xFFFFFFFF is the undefined-length marker and is accepted as well.
            return len < (uint)data.Length || len == DicomTag.UndefinedLength;
        }
    }

    private TransferSyntax GuessTransferSyntax(int pos)
    {
        var r = new ByteReader(data, pos);
        if (r.Remaining < 6) { return TransferSyntax.ImplicitVRLittleEndian; }
        // If the first VR-like pair in explicit-LE places a known VR, assume
        // explicit-LE; else, implicit-LE.
        if (VRExtensions.FromBytes(r.PeekByte(4), r.PeekByte(5)) is not null)
        {
            var gGroup = r.PeekU16(true);
            // If the group word reads as a byte-swapped small group, the
            // elements are more likely big-endian.
            if ((gGroup & 0xFF) == 0 && (gGroup >> 8) is > 0 and <= 0x28)
            {
                return TransferSyntax.ExplicitVRBigEndian;
            }
            return TransferSyntax.ExplicitVRLittleEndian;
        }
        return TransferSyntax.ImplicitVRLittleEndian;
    }

    private static bool IsVRLetters(byte a, byte b) =>
        a is >= 0x41 and <= 0x5A && b is >= 0x41 and <= 0x5A;

    // MARK: - Dataset parsing

    /// <summary>
    /// - Parameter end: absolute end offset for the dataset (null for undefined-
    ///   length datasets, where no end is known and item/sequence delimiters
    ///   terminate the read). Callers for undefined-length items pass `null`.
    /// </summary>
    private DicomDataset ParseDataset(
        ref ByteReader r,
        int? end,
        bool isExplicit,
        bool le,
        System.Text.Encoding encoding,
        int depth,
        ushort? stopAtGroupChange)
    {
        var ds = new DicomDataset(le, encoding);
        // Clamped to the buffer so that a declared end past the data cannot push reads beyond it.
        var stopOffset = Math.Min(end ?? r.Count, r.Count);

        // Caps nesting at 64 levels; deeper content is skipped whole so that crafted input cannot
        // exhaust the stack.
        if (depth >= 64)
        {
            r.Pos = stopOffset;
            return ds;
        }

        while (r.Pos < stopOffset)
        {
            // Fewer than 8 bytes cannot hold a tag and a length, so the tail is skipped.
            if (stopOffset - r.Pos < 8)
            {
                r.Pos = stopOffset;
                break;
            }
            var tagStart = r.Pos;

            // If the caller asked us to stop at the first element whose group
            // differs from the given one, peek the group word without consuming.
            if (stopAtGroupChange is { } expectedGroup)
            {
                var peekGroup = r.PeekU16(le);
                if (peekGroup != expectedGroup) break;
            }

            var group = r.ReadU16(le);
            var element = r.ReadU16(le);
            var tag = new DicomTag(group, element);

            // Item delimitation ends an undefined-length item; elsewhere it is
            // skipped.
            if (tag == DicomTag.ItemDelimitation)
            {
                // Skips the 4-byte length field of the delimiter.
                r.Pos += 4;
                if (end is null) { return ds; }
                continue;
            }
            if (tag == DicomTag.SequenceDelimitation)
            {
                // Rewinds to the delimiter so the enclosing ParseSequence reads it and ends the
                // sequence.
                r.Pos = tagStart;
                return ds;
            }

            // VR
            VR? vr;
            uint length;
            // Item and delimiter tags (group FFFE) never carry a VR, even in explicit syntaxes.
            if (isExplicit && group != 0xFFFE)
            {
                var v0 = r.PeekByte(0);
                var v1 = r.PeekByte(1);
                if (IsVRLetters(v0, v1))
                {
                    r.Pos += 2;
                    vr = VRExtensions.FromBytes(v0, v1);
                    // Unknown VR letters are read with the 4-byte long form and recorded as UN.
                    if (vr is not { } x || x.HasLongLength)
                    {
                        if (r.Remaining < 6)
                        {
                            // A long-form header cut short by the end of the buffer ends this
                            // dataset.
                            truncated = true; r.Pos = stopOffset; continue;
                        }
                        r.Pos += 2; // 16-bit reserved field
                        length = r.ReadU32(le);
                    }
                    else
                    {
                        length = r.ReadU16(le);
                    }
                    vr ??= VR.UN;
                }
                else
                {
                    // Not a valid VR pair: the stream is implicit VR after all.
                    length = r.ReadU32(le);
                    vr = DicomDictionary.LookupVR(tag);
                }
            }
            else
            {
                length = r.ReadU32(le);
                vr = DicomDictionary.LookupVR(tag);
            }

            // Undefined length -> sequence or encapsulated pixel data.
            if (length == DicomTag.UndefinedLength)
            {
                if (tag == DicomTag.PixelData)
                {
                    var frags = ParseFragments(ref r, le);
                    ds.Add(new DicomElement(tag, vr ?? VR.OB, ReadOnlyMemory<byte>.Empty, null, frags));
                    continue;
                }
                // Any other element with undefined length is read as a
                // sequence; UN content is Implicit VR Little Endian.
                var hint = isExplicit && vr != VR.UN;
                // UN content is always implicit little endian, whatever the outer syntax is.
                var hintLE = (vr == VR.UN) ? true : le;
                var items = ParseSequence(ref r, null, hint, hintLE, ds.Encoding, depth + 1);
                ds.Add(new DicomElement(tag, VR.SQ, ReadOnlyMemory<byte>.Empty, items, null));
                continue;
            }

            // Defined length.
            var valueLength = (long)length;
            // A declared length past the buffer is clamped to what remains and marked truncated.
            if (valueLength > r.Remaining)
            {
                truncated = true;
                valueLength = r.Remaining;
            }
            var valueStart = r.Pos;
            var valueEnd = valueStart + (int)valueLength;

            if (vr == VR.SQ)
            {
                // Parsed on a copy; the outer reader moves to valueEnd afterward whatever the
                // sequence consumed.
                var seqReader = r;
                var items = ParseSequence(ref seqReader, valueEnd, isExplicit, le, ds.Encoding, depth + 1);
                ds.Add(new DicomElement(tag, VR.SQ, ReadOnlyMemory<byte>.Empty, items, null));
            }
            else
            {
                // An UN or unknown element whose value begins with an item tag
                // is tried as an Implicit VR Little Endian sequence, so the item
                // tag is read little endian whatever the outer byte order.
                if ((vr == VR.UN || vr is null) && valueLength >= 8
                    && tag != DicomTag.PixelData
                    && r.PeekU16(true) == 0xFFFE && r.PeekU16At(2, true) == 0xE000)
                {
                    var nested = r;
                    List<DicomDataset>? items;
                    // A failed attempt falls back to keeping the raw bytes instead of aborting the
                    // whole parse.
                    try { items = ParseSequence(ref nested, valueEnd, false, true, ds.Encoding, depth + 1); }
                    catch (DicomException) { items = null; }
                    if (items is not null)
                    {
                        ds.Add(new DicomElement(tag, VR.SQ, ReadOnlyMemory<byte>.Empty, items, null));
                    }
                    else
                    {
                        ds.Add(new DicomElement(tag, vr, Slice(r, valueStart, valueEnd), null, null));
                    }
                    r.Pos = valueEnd;
                    if (truncated) break;
                    continue;
                }
                ds.Add(new DicomElement(tag, vr, Slice(r, valueStart, valueEnd), null, null));
                if (tag == DicomTag.SpecificCharacterSet)
                {
                    // Later string elements in this dataset, and in nested sequences created after
                    // this point, decode with the declared set.
                    ds.Encoding = CharacterSets.EncodingFor(ds.String(tag));
                }
            }
            r.Pos = valueEnd;
            if (truncated) break;
        }

        // End of dataset for defined-length case.
        if (end is { } e)
        {
            // Skips any bytes left over so the caller lands exactly on the declared end.
            if (r.Pos < e) { r.Pos = Math.Min(e, r.Count); }
        }
        return ds;
    }

    /// <summary>Zero-copy slice of r.Data covering [start, end).</summary>
    private static ReadOnlyMemory<byte> Slice(ByteReader r, int start, int end)
    {
        return new ReadOnlyMemory<byte>(r.Data, start, end - start);
    }

    private List<DicomDataset> ParseSequence(
        ref ByteReader r,
        int? end,
        bool isExplicit,
        bool le,
        System.Text.Encoding encoding,
        int depth)
    {
        var items = new List<DicomDataset>();
        var stopOffset = Math.Min(end ?? r.Count, r.Count);

        while (r.Pos < stopOffset)
        {
            if (stopOffset - r.Pos < 8)
            {
                r.Pos = stopOffset;
                break;
            }
            var group = r.ReadU16(le);
            var element = r.ReadU16(le);
            var length = r.ReadU32(le);
            var tag = new DicomTag(group, element);

            if (tag == DicomTag.SequenceDelimitation) break;
            if (tag != DicomTag.Item)
            {
                // With undefined length there is no end to skip to, so a stray tag makes the input
                // malformed.
                if (end is null) throw DicomException.Malformed($"Unexpected tag {tag} in sequence");
                r.Pos = stopOffset;
                break;
            }

            if (length == DicomTag.UndefinedLength)
            {
                // Item data extends until item delimitation; parse as a dataset
                // with `end = null` so the recursive call returns at the first
                // item-delimitation.
                var item = ParseDataset(ref r, null, isExplicit, le, encoding, depth, null);
                items.Add(item);
            }
            else
            {
                var itemEnd = r.Pos + (long)length;
                int itemEndInt;
                // An item longer than its sequence is cut off at the sequence end. Only an item
                // that runs past the data marks the file truncated; the parse goes on otherwise.
                if (itemEnd > stopOffset)
                {
                    truncated |= itemEnd > r.Count;
                    itemEndInt = stopOffset;
                }
                else
                {
                    itemEndInt = (int)itemEnd;
                }
                var item = ParseDataset(ref r, itemEndInt, isExplicit, le, encoding, depth, null);
                items.Add(item);
                r.Pos = itemEndInt;
            }
        }

        // For a defined-length sequence, move on to its end.
        if (end is { } e)
        {
            // Never moves backward, which matters if a nested read went past e.
            r.Pos = Math.Max(r.Pos, Math.Min(e, r.Count));
        }
        return items;
    }

    private List<ReadOnlyMemory<byte>> ParseFragments(ref ByteReader r, bool le)
    {
        var frags = new List<ReadOnlyMemory<byte>>();
        // Each fragment is an Item header (8 bytes) followed by its data; the offset table, if
        // present, is kept as the first fragment.
        while (r.Remaining >= 8)
        {
            var group = r.ReadU16(le);
            var element = r.ReadU16(le);
            var length = r.ReadU32(le);
            var tag = new DicomTag(group, element);
            if (tag == DicomTag.SequenceDelimitation) return frags;
            if (tag != DicomTag.Item) { truncated = true; return frags; }
            var len = (long)length;
            if (len > r.Remaining) { truncated = true; len = r.Remaining; }
            frags.Add(new ReadOnlyMemory<byte>(r.Data, r.Pos, (int)len));
            r.Pos += (int)len;
        }
        // Running out of data before the sequence delimiter means the fragment list was cut short.
        truncated = true;
        return frags;
    }
}
