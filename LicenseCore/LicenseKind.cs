/*
 * License kinds as byte-backed values numbered from one, with no zero member.
 */
namespace LicenseCore
{
    public enum LicenseKind : byte
    {
        Perpetual = 1,
        Site = 2
    }
}
