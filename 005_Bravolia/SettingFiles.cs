/*
 * Maps a row of setting_files, which pairs a file name with the XML text of a setting object, and
 * converts between that text and objects with XmlSerializer. setSettingTxt stores any XMLFile
 * object, and getSettingObj reads it back, so its type argument must match the class that was
 * written.
 */
using System;

using Common;
using Bravolia.Audit.DB;
using System.Xml.Serialization;

namespace Bravolia.Audit
{
    /// <summary>
    /// 設定ファイルテーブルのvo情報です
    /// </summary>
    [Serializable()]
    [DBTable("setting_files")]
    public class SettingFiles
    {
        /// <summary>ファイル名</summary>
        [DBColumn(System.Data.DbType.String)]
        public string filename { get; set; }

        /// <summary>設定ファイルテキスト</summary>
        [DBColumn(System.Data.DbType.String)]
        public string setting_txt { get; set; }

        /// <summary>
        /// 設定ファイルオブジェクトをシリアライズ化しフィールドにセットします
        /// </summary>
        /// <param name="setting">設定ファイルオブジェクト</param>
        public void setSettingTxt(XMLFile setting)
        {
            using (var sw = new System.IO.StringWriter())
            {
                // The serializer is built from the runtime type rather than XMLFile, so the root
                // element names the concrete class, and that class is the one getSettingObj must
                // be given.
                var serializer = new XmlSerializer(setting.GetType());
                serializer.Serialize(sw, setting);
                this.setting_txt = sw.GetStringBuilder().ToString();
            }
        }

        /// <summary>
        /// 設定ファイルシリアライズファイルからオブジェクトを取得します
        /// </summary>
        /// <typeparam name="T">XMLFileを継承した型</typeparam>
        /// <returns></returns>
        public T getSettingObj<T>() where T : XMLFile
        {
            // StringReader throws ArgumentNullException when setting_txt is null, and XML for a
            // different root type makes Deserialize throw InvalidOperationException.
            using (var sr = new System.IO.StringReader(this.setting_txt))
            {
                var serializer = new XmlSerializer(typeof(T));
                return (T)serializer.Deserialize(sr);
            }
        }

    }
}
