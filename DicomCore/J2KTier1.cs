/*
 * Decodes code-block bits from a byte range through raw pointers. MqDecoder performs MQ arithmetic
 * decoding against a context byte the caller owns, and RawBitReader reads uncoded bypass bits.
 * Both read any position at or past end as 0xFF. After a 0xFF, both treat a byte above 0x8F as a
 * marker and feed 1 bits without advancing. The pointed-to data and table must stay fixed and
 * valid while a decoder is in use.
 */
using System.Runtime.CompilerServices;

namespace DicomCore;

/// <summary>
/// MQ arithmetic decoder (ISO/IEC 15444-1 Annex C). A context byte holds the
/// state index times two plus the MPS; <c>table</c> is <see cref="ContextTables.MQTable"/>.
/// </summary>
internal struct MqDecoder
{
    private readonly unsafe byte* data;
    private readonly int end;
    private readonly unsafe uint* table;
    private int bp;
    private uint a;
    private uint c;
    private int ct;

    public unsafe MqDecoder(byte* data, int start, int end, uint* table)
    {
        this.data = data;
        this.end = end;
        this.table = table;
        this.bp = start;
        this.a = 0x8000;
        this.ct = 0;
        // The first byte goes into bits 16-23 of C and ByteIn adds the next one; shifting by 7,
        // with ct reduced to match, aligns C for the first decision.
        this.c = (uint)((start < end ? data[start] : 0xFF) << 16);
        ByteIn();
        this.c <<= 7;
        this.ct -= 7;
        this.a = 0x8000;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private readonly unsafe uint Byte(int i) => i < this.end ? this.data[i] : 0xFFu;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void ByteIn()
    {
        // bp indexes the byte most recently loaded; after 0xFF, a next byte up to 0x8F is consumed
        // with only seven bits, shifted by 9 instead of 8.
        if (Byte(this.bp) == 0xFF)
        {
            uint b1 = Byte(this.bp + 1);
            if (b1 > 0x8F)
            {
                this.c += 0xFF00;
                this.ct = 8;
            }
            else
            {
                this.bp++;
                this.c += b1 << 9;
                this.ct = 7;
            }
        }
        else
        {
            this.bp++;
            this.c += Byte(this.bp) << 8;
            this.ct = 8;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void Renormalize()
    {
        do
        {
            if (this.ct == 0)
                ByteIn();
            this.a <<= 1;
            this.c <<= 1;
            this.ct--;
        } while ((this.a & 0x8000) == 0);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe int Decode(byte* cx)
    {
        // The context byte indexes the table directly, and its low bit is the current MPS; the low
        // 16 bits of the entry give Qe.
        int i = *cx;
        uint v = this.table[i];
        uint qe = v & 0xFFFF;
        int mps = i & 1;
        this.a -= qe;
        // When the high part of C is below Qe, A becomes Qe; the MPS is returned if the reduced A
        // was smaller than Qe, and the other symbol otherwise.
        if ((this.c >> 16) < qe)
        {
            // LPS/MPS exchange path
            int d;
            if (this.a < qe)
            {
                d = mps;
                *cx = (byte)(v >> 16);
            }
            else
            {
                d = mps ^ 1;
                *cx = (byte)(v >> 24);
            }

            this.a = qe;
            Renormalize();
            return d;
        }

        this.c -= qe << 16;
        // An MPS decision without renormalization leaves the context unchanged; example: A =
        // 0x9000 and Qe = 0x0AC1 leave A = 0x853F, with bit 15 still set.
        if ((this.a & 0x8000) != 0)
            return mps;
        {
            int d;
            if (this.a < qe)
            {
                d = mps ^ 1;
                *cx = (byte)(v >> 24);
            }
            else
            {
                d = mps;
                *cx = (byte)(v >> 16);
            }

            Renormalize();
            return d;
        }
    }
}

/// <summary>Raw (bypass) bit decoder: a byte following 0xFF carries only 7 bits.</summary>
internal struct RawBitReader
{
    private readonly unsafe byte* data;
    private readonly int end;
    private int bp;
    private uint c;
    private int ct;

    public unsafe RawBitReader(byte* data, int start, int end)
    {
        this.data = data;
        this.end = end;
        this.bp = start;
        this.c = 0;
        this.ct = 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe int Bit()
    {
        if (this.ct == 0)
        {
            uint v;
            // c holds the previous byte, so a reload after 0xFF applies the same marker and
            // seven-bit rules as the MQ decoder.
            if (this.c == 0xFF)
            {
                uint b = this.bp < this.end ? this.data[this.bp] : 0xFFu;
                if (b > 0x8F)
                {
                    v = 0xFF;
                    this.ct = 8;
                }
                else
                {
                    v = b;
                    this.bp++;
                    this.ct = 7;
                }
            }
            else
            {
                v = this.bp < this.end ? this.data[this.bp] : 0xFFu;
                this.bp++;
                this.ct = 8;
            }

            this.c = v;
        }

        this.ct--;
        return (int)(this.c >> this.ct) & 1;
    }
}
