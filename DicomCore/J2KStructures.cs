/*
 * Models a codestream for decoding: coding and quantization parameters gathered from markers,
 * tile-part data ranges, and the geometry of each tile component down through resolutions,
 * subbands, precincts and code blocks. A TileComponent owns its Resolutions. Each Resolution owns
 * its SubBands and a list of precinct arrays, and each SubBand owns its CodeBlock array. A
 * precinct's two tag trees are sized by its width and height in code blocks.
 */
#pragma warning disable CA1819 // the codestream model mirrors the standard's
namespace DicomCore;

internal readonly record struct ComponentInfo(
    int Precision, bool Signed, int Dx, int Dy);

// Coding style (COD and its component overrides)

internal sealed class CodingStyle
{
    public int Levels;
    public int CodeBlockWidth = 6, CodeBlockHeight = 6;
    public int Style;
    public bool Reversible = true;
    /// <summary>
    /// One byte per resolution: the low nibble is the precinct width exponent and the high nibble
    /// the height exponent, as the two accessors below read them.
    /// </summary>
    public List<byte> Precincts = [];

    /// <summary>
    /// Resolutions beyond the list fall back to exponent 15, a precinct side of 32768.
    /// </summary>
    public int PrecinctWidthLog2(int r) => r < this.Precincts.Count ? this.Precincts[r] & 15 : 15;

    public int PrecinctHeightLog2(int r) => r < this.Precincts.Count ? this.Precincts[r] >> 4 : 15;
}

// Quantization (QCD/QCC)
internal sealed class QuantizationStyle
{
    public int Style;
    public int GuardBits = 2;
    public List<int> Exponents = [];
    public List<int> Mantissas = [];
}

// I.4 codestream parameters established by the markers seen so far
internal sealed class CodingParameters
{
    public bool HasCOD;
    public int Layers = 1;
    public int Order;
    public CodingStyle Cod = new();
    public Dictionary<int, CodingStyle> Cocs = new();
    public int Mct;
    public bool Sop, Eph;
    public bool HasQCD;
    public QuantizationStyle Qcd = new();
    public Dictionary<int, QuantizationStyle> Qccs = new();
    // RGN ROI shifts per component
    public Dictionary<int, int> Rgn = new();
    public List<ProgressionChange> Pocs = [];

    /// <summary>
    /// The dictionaries and the POC list are copied, so adding entries to the clone leaves this
    /// object unchanged. Cod and Qcd are shared references, though, so change them on a clone by
    /// assigning new objects, not by editing their fields.
    /// </summary>
    public CodingParameters Clone()
    {
        var c = new CodingParameters
        {
            HasCOD = this.HasCOD,
            Order = this.Order,
            Layers = this.Layers,
            Mct = this.Mct,
            Sop = this.Sop,
            Eph = this.Eph,
            Cod = this.Cod,
            Cocs = new Dictionary<int, CodingStyle>(this.Cocs),
            HasQCD = this.HasQCD,
            Qcd = this.Qcd,
            Qccs = new Dictionary<int, QuantizationStyle>(this.Qccs),
            Rgn = new Dictionary<int, int>(this.Rgn),
            Pocs = [.. this.Pocs],
        };
        return c;
    }
}

// Tile-part parameters, data parts and PPT-delivered packet headers.
internal sealed class TileHeader
{
    public bool HasPacked;
    public CodingParameters Params = new();
    public List<(int Start, int End)> Parts = [];
    public List<byte> PackedHeaders = [];
}

// Tier-2 decoding structures
internal struct CodeBlock
{
    public long X0, Y0, X1, Y1;
    public bool Included;
    public int Lblock;
    public int ZeroPlanes;
    public List<int> SegPasses;
    public List<int> Chunks;

    /// <summary>
    /// As a struct, an element of a SubBand's Blocks array must be updated in place through its
    /// index or a ref, because changes to a local copy are lost. Lblock starts at 3, and SegPasses
    /// and Chunks stay null until assigned.
    /// </summary>
    public CodeBlock(long x0, long y0, long x1, long y1)
    {
        X0 = x0;
        Y0 = y0;
        X1 = x1;
        Y1 = y1;
        Lblock = 3;
    }
}

internal sealed class SubBand
{
    public readonly int Type;
    public readonly long X0, Y0, X1, Y1, OffX, OffY, Cbx0, Cby0, Ncbx, Ncby;
    public readonly int Mb;
    public readonly float Delta;
    public CodeBlock[] Blocks = [];

    public SubBand(int type, long x0, long y0, long x1, long y1, long offX, long offY,
        long cbx0, long cby0, long ncbx, long ncby, int mb, float delta)
    {
        Type = type;
        X0 = x0;
        Y0 = y0;
        X1 = x1;
        Y1 = y1;
        OffX = offX;
        OffY = offY;
        Cbx0 = cbx0;
        Cby0 = cby0;
        Ncbx = ncbx;
        Ncby = ncby;
        Mb = mb;
        Delta = delta;
    }
}

// One precinct (I.1) of a band: its first code block, size in code blocks and tag trees.
internal sealed class CodeBlockGroup
{
    public readonly long Cx0, Cy0;
    public readonly int Width, Height;
    public readonly TagTree? Inclusion, ZeroPlanes;

    public CodeBlockGroup(long cx0, long cy0, int w, int h)
    {
        Cx0 = cx0;
        Cy0 = cy0;
        Width = w;
        Height = h;
        // A precinct without code blocks has no tag trees, so Inclusion and ZeroPlanes are null
        // and must be checked before use.
        if (w > 0 && h > 0)
        {
            Inclusion = new TagTree(w, h);
            ZeroPlanes = new TagTree(w, h);
        }
    }
}

internal sealed class Resolution
{
    public readonly long TileResX0, TileResY0, TileResX1, TileResY1;
    public readonly int Ppx, Ppy, NumPrecinctsWide, NumPrecinctsHigh;
    public readonly List<SubBand> Bands = [];
    public readonly List<CodeBlockGroup[]> Precincts = [];

    public Resolution(long trx0, long try0, long trx1, long try1,
        int ppx, int ppy, int npw, int nph)
    {
        TileResX0 = trx0;
        TileResY0 = try0;
        TileResX1 = trx1;
        TileResY1 = try1;
        Ppx = ppx;
        Ppy = ppy;
        NumPrecinctsWide = npw;
        NumPrecinctsHigh = nph;
    }
}

internal sealed class TileComponent
{
    public readonly int Index;
    public readonly long X0, Y0, X1, Y1;
    public readonly CodingStyle Coding;
    public readonly int RoiShift;
    public readonly List<Resolution> Resolutions = [];
    /// <summary>
    /// Both sample buffers start as empty arrays.
    /// </summary>
    public int[] Ints = [];
    public float[] Floats = [];

    public TileComponent(int index, long x0, long y0, long x1, long y1, CodingStyle coding,
        int roiShift)
    {
        Index = index;
        X0 = x0;
        Y0 = y0;
        X1 = x1;
        Y1 = y1;
        Coding = coding;
        RoiShift = roiShift;
    }
}

/// <summary>
/// As a record struct, a PacketId compares by its four fields, so equal ids match as dictionary
/// keys or set members.
/// </summary>
internal readonly record struct PacketId(int Component, int Resolution, int Precinct, int Layer);
#pragma warning restore CA1819
