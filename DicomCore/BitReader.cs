/*
 * Reads packet-header bits most significant first from a byte range, taking only the low seven
 * bits of a byte that follows 0xFF. Reads outside the range return zero bits and set Overrun
 * instead of throwing, and Pos still advances past each loaded byte, while Align drops the rest of
 * a partial byte at a header boundary.
 */
using System.Runtime.CompilerServices;

namespace DicomCore;

// Packet-header bit reader: a byte following 0xFF carries only 7 bits.
internal struct BitReader
{
    private readonly byte[] data;
    public int Pos;
    private readonly int end;
    private int cur;
    private int ct;
    public bool Overrun;

    public BitReader(byte[] data, int pos, int end)
    {
        this.data = data;
        this.Pos = pos;
        this.end = Math.Min(end, data.Length);
        this.cur = 0;
        this.ct = 0;
        this.Overrun = false;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int Bit()
    {
        if (this.ct == 0)
        {
            bool ff = this.cur == 0xFF;
            if (this.Pos >= 0 && this.Pos < this.end)
                this.cur = this.data[this.Pos];
            else
            {
                this.cur = 0;
                this.Overrun = true;
            }

            this.Pos++;
            // Example: after 0xFF, a byte 0x5A gets ct = 7, so the next seven calls return bits 6
            // down to 0 and its top bit is never returned.
            this.ct = ff ? 7 : 8;
        }

        this.ct--;
        return (this.cur >> this.ct) & 1;
    }

    public long Bits(int n)
    {
        long v = 0;
        for (int i = 0; i < n; i++)
            v = (v << 1) | this.Bit();
        return v;
    }

    /// <summary>Drops the rest of the current byte and skips the stuffed byte that follows a 0xFF.</summary>
    public void Align()
    {
        if (this.cur == 0xFF)
            this.Pos++;
        this.cur = 0;
        this.ct = 0;
    }
}
