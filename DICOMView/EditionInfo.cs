/*
 * Fixes this build's edition and product constants. Each edition-dependent property compares
 * Current with Students, so with Current set to Teachers they all return the Teachers values.
 * Product holds the trial length, contact and web addresses, and builds a purchase address that
 * carries this machine's code.
 */
using LicenseCore;

namespace DICOMView
{
    internal static class EditionInfo
    {
        public const Edition Current = Edition.Teachers;

        public static bool IsStudents => Current == Edition.Students;

        public static string AppName => IsStudents ? "DICOM View Studenti" : "DICOM View Docenti";

        public static string Title => IsStudents ? L.T("Students Edition") : L.T("Teachers Edition");

        public static string Key => IsStudents ? "Studenti" : "Docenti";
    }

    internal static class Product
    {
        public const int TrialDays = 15;
        public const string SupportEmail = "info@vendor.example";

        // Public download / info page
        public const string WebsiteUrl = "https://software.vendor.example/dicom-view/";
        public const string SchoolUrl = "https://software.vendor.example/dicom-view/#scuola";

        /// <summary>
        /// The machine code goes in the query string, before the fragment.
        /// </summary>
        public static string PurchaseUrl =>
            $"{WebsiteUrl}?mac={LicenseCore.ThisMachine.Code}#docenti";

        public const string ContactMail = "mailto:info@vendor.example?subject=DICOM%20View";
    }
}
