/*
 * Chooses whether compression changes only the given path or, for a directory, every entry beneath
 * it as well.
 */
namespace Bravolia.Audit.Compression
{
    public enum CompressOption
    {
        TargetOnly,
        All
    }
}
