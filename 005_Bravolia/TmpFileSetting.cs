/*
 * Format strings for temporary and completed CSV file names, plus the date format used in those
 * names.
 */
namespace Bravolia.Audit
{
    public static class TmpFileSetting
    {
        public const string TmpFilePtn = "tmp_{0}.tmp";
        public const string CompFilePtn = "{0}_{1}.csv";
        public const string NameDateFormat = "yyMMddHHmmss";
    }
}
