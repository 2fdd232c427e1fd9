/*
 * A value-type cursor over a byte array that reads 16- and 32-bit integers in either byte order,
 * returning zero for any byte outside the array instead of throwing. Peek methods leave Pos
 * unchanged, while Read methods advance it even past the end.
 */
namespace DicomCore;

/// <summary>Bounds-checked byte cursor.</summary>
internal struct ByteReader(byte[] data, int pos = 0)
{
    internal readonly byte[] Data = data;
    internal int Pos = pos;

    internal readonly int Count => this.Data.Length;
    /// <summary>
    /// This goes negative once Pos runs past the end, because the Read methods advance Pos without
    /// checking.
    /// </summary>
    internal readonly int Remaining => this.Data.Length - this.Pos;

    internal readonly byte PeekByte(int offset)
    {
        var i = this.Pos + offset;
        // The unsigned compare also rejects negative indexes, so Pos 0 with offset -1 yields 0.
        return (uint)i < (uint)this.Data.Length ? this.Data[i] : (byte)0;
    }

    internal readonly ushort PeekU16(bool le) => this.PeekU16At(0, le);

    internal readonly ushort PeekU16At(int offset, bool le)
    {
        var a = this.PeekByte(offset);
        var b = this.PeekByte(offset + 1);
        // With le true, bytes 0x34 then 0x12 give 0x1234.
        return (ushort)(le ? (a | (b << 8)) : ((a << 8) | b));
    }

    internal readonly uint PeekU32(bool le)
    {
        uint a = this.PeekByte(0), b = this.PeekByte(1), c = this.PeekByte(2), d = this.PeekByte(3);
        return le
            ? (a | (b << 8) | (c << 16) | (d << 24))
            : ((a << 24) | (b << 16) | (c << 8) | d);
    }

    /// <summary>
    /// Because this is a struct, a copy advances only its own Pos, so a caller that needs to see
    /// the progress must pass the reader by ref.
    /// </summary>
    internal ushort ReadU16(bool le)
    {
        var v = this.PeekU16(le);
        this.Pos += 2;
        return v;
    }

    internal uint ReadU32(bool le)
    {
        var v = this.PeekU32(le);
        this.Pos += 4;
        return v;
    }
}
