/*
 * Keeps a quad tree over a width by height grid of leaves, with all levels in one array linked by
 * parent indices, and decodes leaf values from packet-header bits. Each node stores a lower bound
 * and, once found, its value, so later Decode calls with higher thresholds resume where earlier
 * ones stopped.
 */
namespace DicomCore;

// Tag tree used for packet-header inclusion and missing-MSB coding (B.10.2)
internal sealed class TagTree
{
    private readonly int[] parent;
    private readonly int[] value;
    private readonly int[] low;
    private readonly int[] stack = new int[64];

    public TagTree(int width, int height)
    {
        var levels = new List<(int W, int H)>();
        int w = Math.Max(width, 1), h = Math.Max(height, 1);
        while (true)
        {
            levels.Add((w, h));
            if (w == 1 && h == 1)
                break;
            // Halving rounds up; example: 5 × 3 leaves give levels 5 × 3, 3 × 2, 2 × 1 and 1 × 1,
            // 24 nodes in all.
            w = (w + 1) >> 1;
            h = (h + 1) >> 1;
        }

        var offset = new int[levels.Count];
        int total = 0;
        for (int i = 0; i < levels.Count; i++)
        {
            offset[i] = total;
            total += levels[i].W * levels[i].H;
        }

        this.parent = new int[total];
        Array.Fill(this.parent, -1);
        if (levels.Count > 1)
        {
            for (int i = 0; i < levels.Count - 1; i++)
            {
                (int lw, int lh) = levels[i];
                int pw = levels[i + 1].W;
                for (int y = 0; y < lh; y++)
                    for (int x = 0; x < lw; x++)
                        this.parent[offset[i] + (y * lw) + x] = offset[i + 1] + ((y >> 1) * pw) + (x >> 1);
            }
        }

        this.value = new int[total];
        Array.Fill(this.value, int.MaxValue);
        this.low = new int[total];
    }

    /// <summary>Decodes leaf until known to be &gt;= threshold or its exact value is resolved.</summary>
    public bool Decode(int leaf, int threshold, ref BitReader bits)
    {
        int d = 0;
        int node = leaf;
        while (node >= 0 && d < this.stack.Length)
        {
            this.stack[d++] = node;
            node = this.parent[node];
        }

        int lo = 0;
        // The walk runs from root to leaf, raising each child's lower bound to its parent's.
        for (int i = d - 1; i >= 0; i--)
        {
            int c = this.stack[i];
            if (lo > this.low[c])
                this.low[c] = lo;
            else
                lo = this.low[c];
            // Each 0 bit raises the bound by one and a 1 bit fixes the value; example: on a fresh
            // single node with threshold 2, bits 0 then 1 give value 1, and Decode returns true.
            while (lo < threshold && lo < this.value[c])
            {
                if (bits.Bit() == 1)
                    this.value[c] = lo;
                else
                    lo++;
            }

            this.low[c] = lo;
        }

        return this.value[leaf] < threshold;
    }

    public int ValueAt(int leaf) => this.value[leaf];
}
