/*
 * Distinguishes local storage from network storage.
 */
namespace Bravolia.Audit
{
    public enum StorageType
    {
        Local,
        Network
    }
}
