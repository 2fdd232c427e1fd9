/*
 * Builds the lookup tables the Tier-1 decoder indexes, once at type initialization: MQ state
 * transitions, zero-coding contexts for each subband orientation, and sign-coding contexts. Each
 * entry packs several values, so one array read yields all of them.
 */
namespace DicomCore;

internal static class ContextTables
{
    // Context numbering: ZC 0-8, sign 9-13, magnitude 14-16, then 17-18 fixed run/uniform.
    internal const int CtxRunLength = 17;
    internal const int CtxUniform = 18;

    // ISO/IEC 15444-1 Table C.2 (Qe probabilities, NMPS and NLPS tables).
    private static uint[] BuildMQTable()
    {
        // Entry per state and MPS, packed as Qe | (NLPS<<16) | (NMPS<<24)
        uint[] qe =
        {
            0x5601, 0x3401, 0x1801, 0x0AC1, 0x0521, 0x0221, 0x5601, 0x5401, 0x4801, 0x3801,
            0x3001, 0x2401, 0x1C01, 0x1601, 0x5601, 0x5401, 0x5101, 0x4801, 0x3801, 0x3401,
            0x3001, 0x2801, 0x2401, 0x2201, 0x1C01, 0x1801, 0x1601, 0x1401, 0x1201, 0x1101,
            0x0AC1, 0x09C1, 0x08A1, 0x0521, 0x0441, 0x02A1, 0x0221, 0x0141, 0x0111, 0x0085,
            0x0049, 0x0025, 0x0015, 0x0009, 0x0005, 0x0001, 0x5601,
        };
        int[] nlps =
        {
            1, 2, 3, 4, 5, 38, 7, 8, 9, 10, 11, 12, 13, 29, 15, 16,
            17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 27, 28, 29, 30, 31, 32,
            33, 34, 35, 36, 37, 38, 39, 40, 41, 42, 43, 44, 45, 45, 46,
        };
        int[] nmps =
        {
            1, 6, 9, 12, 29, 33, 6, 14, 14, 14, 17, 18, 20, 21, 14, 14,
            15, 16, 17, 18, 19, 19, 20, 21, 22, 23, 24, 25, 26, 27, 28, 29,
            30, 31, 32, 33, 34, 35, 36, 37, 38, 39, 40, 41, 42, 43, 46,
        };
        // Entries are indexed state * 2 + MPS, the same value a context byte holds, and the stored
        // next states use that encoding too, so the decoder writes them straight back into the
        // context. Bits 16-23 hold the next state used when the decoder returns the MPS, and bits
        // 24-31 hold the one used when it returns the other symbol.
        var table = new uint[qe.Length * 2];
        for (int i = 0; i < qe.Length; i++)
        {
            // For states 0, 6 and 14 the second successor flips the MPS; example: state 0 with MPS
            // 0 packs 0x5601 | (2 << 16) | (3 << 24).
            bool exchange = i is 0 or 6 or 14;
            for (int mps = 0; mps < 2; mps++)
            {
                uint nl = (uint)((nlps[i] * 2) + mps);
                uint nm = (uint)((nmps[i] * 2) + (exchange ? 1 - mps : mps));
                table[(i * 2) + mps] = qe[i] | (nl << 16) | (nm << 24);
            }
        }

        return table;
    }

    internal static readonly uint[] MQTable = BuildMQTable();

    // Zero-coding contexts per orientation: 0 LL/LH, 1 HL (horizontal and vertical
    // counts swapped), 2 HH; index = h | (v << 2) | (d << 4).
    private static byte[] BuildZeroCodingTable()
    {
        // Three orientations of 128 entries each; the h and v counts reach 2 and d reaches 4, so
        // the largest index, 2 | (2 << 2) | (4 << 4) = 74, fits.
        var table = new byte[3 * 128];
        for (int orient = 0; orient < 3; orient++)
        {
            for (int i = 0; i < 128; i++)
            {
                int h = i & 3;
                int v = (i >> 2) & 3;
                int d = (i >> 4) & 7;
                int o;
                if (orient == 2) // HH: diagonal significance dominates
                {
                    int hv = h + v;
                    // Example: d = 1 with h + v = 1 gives context 4.
                    o = d >= 3 ? 8
                        : d == 2 ? (hv >= 1 ? 7 : 6)
                        : d == 1 ? (hv >= 2 ? 5 : hv == 1 ? 4 : 3)
                        : (hv >= 2 ? 2 : hv);
                }
                else
                {
                    if (orient == 1)
                        (h, v) = (v, h);
                    // Example: h = 1, v = 0, d = 2 gives context 6.
                    o = h >= 2 ? 8
                        : h == 1 ? (v >= 1 ? 7 : d >= 1 ? 6 : 5)
                        : (v >= 2 ? 4 : v == 1 ? 3 : d >= 2 ? 2 : d);
                }

                table[(orient * 128) + i] = (byte)o;
            }
        }

        return table;
    }

    internal static readonly byte[] ZeroCodingTable = BuildZeroCodingTable();

    // Sign-coding context and XOR bit, packed as (ctx << 1) | xor
    private static byte[] BuildSignTable()
    {
        var table = new byte[9];
        (int Ctx, int Xor)[] pairs =
        {
            (13, 1), (12, 1), (11, 1), (10, 1), (9, 0), (10, 0), (11, 0), (12, 0), (13, 0),
        };
        // Entry i and entry 8 - i share a context and differ only in the XOR bit, and index 4
        // gives context 9 without XOR; example: index 1 stores (12 << 1) | 1 = 25.
        for (int i = 0; i < pairs.Length; i++)
            table[i] = (byte)((pairs[i].Ctx << 1) | pairs[i].Xor);
        return table;
    }

    internal static readonly byte[] SignTable = BuildSignTable();
}
