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
        PERMISSION
    }
}
