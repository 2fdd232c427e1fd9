/*
 * Reads big-endian unsigned values from a marker segment, advancing Pos per byte and throwing a
 * decode error before reading past End or the array.
 */
namespace DicomCore;

internal struct MarkerReader
{
    private readonly byte[] bytes;
    public int Pos;
    public readonly int End;

    public MarkerReader(byte[] bytes, int pos, int end)
    {
        this.bytes = bytes;
        this.Pos = pos;
        this.End = end;
    }

    public readonly int Remaining => this.End - this.Pos;

    public int U8()
    {
        if (this.Pos >= this.End || this.Pos >= this.bytes.Length)
        {
            throw Jpeg2000Math.Error("truncated marker segment");
        }

        var v = this.bytes[this.Pos];
        this.Pos++;
        return v;
    }

    public int U16() => (this.U8() << 8) | this.U8();

    /// <summary>
    /// Example: bytes 00 01 00 02 give 0x10002.
    /// </summary>
    public long U32() => ((long)this.U16() << 16) | (uint)this.U16();
}
