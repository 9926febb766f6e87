namespace Common
{
    /// <summary>
    /// XMLファイルに保存する設定クラスの目印（XmlSerializerで読み書きできること）
    /// </summary>
    public interface XMLFile
    {
    }
}
