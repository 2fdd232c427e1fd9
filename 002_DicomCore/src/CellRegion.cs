namespace DicomCore;

/// <summary>
/// Field meanings are set by the code that uses this type.
/// </summary>
internal struct CellRegion
{
    public int RowStart;
    public int ColumnStart;
    public int LineEnd;
    public int RowEnd;
    public int ColumnEnd;
    public int Order;
}
