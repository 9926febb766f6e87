/*
 * Two enumerations for license data; Information is an alias of INFORMATION (0), so both names
 * give the same value.
 */
namespace Common.license
{
    public enum ValidityNotification
    {
        NONE,
        PATTERN_1,
        PATTERN_2
    }

    public enum PropertyType
    {
        INFORMATION,
        LIMITATION,
        PERMISSION,
        // LicenseInfoBean の名前：LicensePropertyAttribute で上の値に読み替える
        TEXT,
        NUMBER,
        FLAG,
        // LMCache の名前：ToString().ToLower() は同じ "information"
        Information = INFORMATION
    }
}
