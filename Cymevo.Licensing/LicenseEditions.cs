using System;

namespace Cymevo.Licensing
{
    public static class LicenseEditions
    {
        public const string Professional = "Professional";
        public const string ProfessionalReader = "ProfessionalReader";
        public const string Compact = "Compact";
        public const string Student = "Student";

        /// <summary>
        /// One of the four edition names, matched ordinally. null is not known.
        /// </summary>
        public static bool IsKnown(string? edition)
        {
            return string.Equals(edition, Professional, StringComparison.Ordinal) ||
                string.Equals(edition, ProfessionalReader, StringComparison.Ordinal) ||
                string.Equals(edition, Compact, StringComparison.Ordinal) ||
                string.Equals(edition, Student, StringComparison.Ordinal);
        }
    }
}
