/*
 * Declares a base64 string constant and a two-member enumeration.
 */
namespace DICOMView;

internal static class LicenseKey
{
    public const string PublicKeyBase64 = "Wud6iJQPazlSRFRwBO1IkVHkzzRRQY6wXJGLbGgUZ+M=";
}

internal enum Edition { Students, Teachers }
