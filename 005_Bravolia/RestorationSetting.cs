/*
 * Keeps restoration state as an XML-serializable setting: a raw integer status, an enum view of it
 * left out of the XML, and a list of records for tables dropped because of pgrn damage. Callers
 * add, look up, update and clear those records by the pair of table type and number taken from an
 * EventLogTableBean. copyObj returns an instance with its own list that still holds the same
 * record objects.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Bravolia.Audit
{
    /// <summary>
    /// 復旧設定
    /// </summary>
    public class RestorationSetting : IManagedSetting, XMLFile
    {
        #region プロパティ.
        /// <summary>復旧ステータス.</summary>
        public int restorationStatus { get; set; }

        /// <summary>
        /// 復旧ステータス(列挙).
        /// シリアライズ対象外
        /// </summary>
        [XmlIgnore]
        public RestorationStatus RestorationStatusEnum
        {
            get { return (RestorationStatus)restorationStatus; }
            set { restorationStatus = (int)value; }
        }

        /// <summary>統合基盤のpgrn障害検出の有無(シリアライズ対象外).</summary>
        [XmlIgnore]
        public bool IsExecRestore
        {
            // True only when the status equals DetectPgrnDamage; every other value gives false,
            // including an integer with no enum name.
            get { return this.RestorationStatusEnum == RestorationStatus.DetectPgrnDamage; }
        }
        #endregion

        /// <summary>pgrn破損によるドロップテーブル一覧(ドロップした時にAddします)</summary>
        public List<RestorationTable> PgrnDropTables { get; set; }

        /// <summary>コンストラクター.</summary>
        public RestorationSetting()
        {
            // Creating the list here means a new instance never starts with a null list, and
            // XmlSerializer also runs this parameterless constructor before it sets properties.
            PgrnDropTables = new List<RestorationTable>();
        }

        /// <summary>
        /// コピーを返します。
        /// </summary>
        /// <returns>コピーオブジェクト</returns>
        public object copyObj()
        {
            RestorationSetting tmp = (RestorationSetting)this.MemberwiseClone();
            // MemberwiseClone alone would leave both objects sharing one list. A new list keeps
            // additions and removals apart, but the RestorationTable elements are shared, so a
            // Status change made through either copy is seen by both.
            tmp.PgrnDropTables = new List<RestorationTable>(this.PgrnDropTables);
            return tmp;
        }

        /// <summary>
        /// drop対象高速テーブルをua_eventlog_tableから削除する際に管理用リストをリセットします
        /// </summary>
        public void ClearPgrnDropTables()
        {
            PgrnDropTables.Clear();
        }

        /// <summary>
        /// drop対象高速テーブルをua_eventlog_tableから削除した記録を残します(RestoreテーブルにDownsetStatusUpdate履歴として書きます)
        /// </summary>
        public void AddPgrnDropTables(EventLogTableBean elt, EventLogTableDataStatus status)
        {
            // Existing records are not checked, so adding the same table twice leaves two entries,
            // and the lookup methods below see only the first.
            this.PgrnDropTables.Add(new RestorationTable(elt, status));
        }

        /// <summary>
        /// pgrn障害検出リストに含まれるか判定
        /// </summary>
        /// <param name="elt"></param>
        /// <returns></returns>
        public bool ContainsPgrnDropTables(EventLogTableBean elt)
        {
            // A record matches on an equal number and a case-sensitive string match of the type; a
            // record with a null TableType throws here once its number matches.
            return PgrnDropTables.Exists(x => x.TableNumber == elt.table_number && x.TableType.Equals(elt.table_type));
        }

        /// <summary>
        /// drop対象高速テーブルのステータスを変更する際に管理用リストを変更します(単独テーブルだけ)
        /// </summary>
        public bool UpdatePgrnDropTables(EventLogTableBean elt, EventLogTableDataStatus status)
        {
            // Find returns the first matching record or null; only that record's Status changes,
            // and the method returns false when nothing matches.
            var rt = PgrnDropTables.Find(x => x.TableNumber == elt.table_number && x.TableType.Equals(elt.table_type));
            if (rt == null)
            {
                return false;
            }

            rt.Status = status;

            return true;
        }
    }

    /// <summary>
    /// 復旧テーブルを表したクラス
    /// </summary>
    [Serializable]
    public class RestorationTable
    {
        /// <summary>テーブルタイプ.</summary>
        public string TableType { get; set; }

        /// <summary>テーブルナンバー.</summary>
        public int TableNumber { get; set; }

        /// <summary>ステータス.</summary>
        public EventLogTableDataStatus Status { get; set; }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public RestorationTable(){ }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="elt"></param>
        /// <param name="stat"></param>
        public RestorationTable(EventLogTableBean elt, EventLogTableDataStatus stat)
        {
            // Type and number are copied at this moment, so later changes to elt do not change the
            // record.
            this.TableType = elt.table_type;
            this.TableNumber = elt.table_number;
            this.Status = stat;
        }
    }
}
