/*
 * Declares a setting contract built on XMLFile that must also return a copy of itself.
 */
namespace Common
{
    public interface IManagedSetting : XMLFile
    {
        /// <summary>
        /// オブジェクトをコピーする。
        /// </summary>
        /// <returns>コピーされた同一のオブジェクト</returns>
        object copyObj();
    }
}
