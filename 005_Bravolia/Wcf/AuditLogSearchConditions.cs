/*
 * Carries an audit log search request through WCF: a required time range and sort order, optional
 * text filters each paired with a DetailCondition, four access-kind flags and a success/failure
 * keyword. A text filter can hold several values separated by semicolons. The *List properties
 * split them on each read; they carry no DataMember attribute, so they are not serialized.
 * getAccessList turns the four flags into the access codes to filter by.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Common.Mail;
using Common.eventlog;

namespace Bravolia.Audit.Wcf
{
    // 通常の型を使用して、複合型を WCF サービスに追加できます。

    [DataContract(Namespace = "wcf", Name = "AuditLogSearchConditions")]
    public class AuditLogSearchConditions
    {
        /// <summary>
        /// アクセス日時(From)
        /// </summary>
        [DataMember(IsRequired = true)]
        public DateTime time_created_start { get; set; }

        /// <summary>
        /// アクセス日時(To)
        /// </summary>
        [DataMember(IsRequired = true)]
        public DateTime time_created_end { get; set; }

        /// <summary>
        /// アクセス日時の降順かどうか [true:降順 / false:昇順]
        /// </summary>
        [DataMember(IsRequired = true)]
        public bool is_desc_of_time_created { get; set; }

        /// <summary>
        /// ＩＰアドレス
        /// </summary>
        [DataMember(IsRequired = false)]
        public string ip_address { get; set; }
        /// <summary>
        /// Recomputed from ip_address on every read; null when the filter is blank.
        /// </summary>
        public string[] ip_addressList
        {
            get { return spritStr(ip_address); }
        }
       
        /// <summary>
        /// ＩＰアドレスの条件方法
        /// </summary>
        [DataMember(IsRequired = false)]
        public DetailCondition ip_address_detail_condition { get; set; }

        /// <summary>
        /// ユーザ名
        /// </summary>
        [DataMember(IsRequired = false)]
        public string user_domain_name { get; set; }
        /// <summary>
        /// Like the other *List properties, this splits the raw string again on each access, so
        /// callers get a new array every time.
        /// </summary>
        public string[] user_domain_nameList
        {
            get
            {
                return spritStr(user_domain_name);
            }
        }
        /// <summary>
        /// ユーザ名の条件方法
        /// </summary>
        [DataMember(IsRequired = false)]
        public DetailCondition user_domain_name_detail_condition { get; set; }

        /// <summary>
        /// ユーザグループ名
        /// </summary>
        [DataMember(IsRequired = false)]
        public string subject_group_names { get; set; }
        public string[] subject_group_namesList
        {
            get
            {
                return spritStr(subject_group_names);
            }
        }
        /// <summary>
        /// ユーザグループ名の条件方法
        /// </summary>
        [DataMember(IsRequired = false)]
        public DetailCondition subject_group_names_detail_condition { get; set; }

        /// <summary>
        /// ファイルサーバ名
        /// </summary>
        [DataMember(IsRequired = false)]
        public string share_path { get; set; }

        /// <summary>
        /// パスのキーワード
        /// </summary>
        [DataMember(IsRequired = false)]
        public string path_keyword { get; set; }
        public string[] path_keywordList
        {
            get
            {
                return spritStr(path_keyword);
            }
        }
       
        /// <summary>
        /// パスのキーワードの条件方法
        /// </summary>
        [DataMember(IsRequired = false)]
        public DetailCondition path_keyword_detail_condition { get; set; }

        /// <summary>
        /// アクセス種別:参照
        /// </summary>
        [DataMember(IsRequired = true)]
        public bool access_list_read { get; set; }

        /// <summary>
        /// アクセス種別:作成・更新
        /// </summary>
        [DataMember(IsRequired = true)]
        public bool access_list_write { get; set; }

        /// <summary>
        /// アクセス種別:削除
        /// </summary>
        [DataMember(IsRequired = true)]
        public bool access_list_delete { get; set; }

        /// <summary>
        /// アクセス種別:その他
        /// </summary>
        [DataMember(IsRequired = true)]
        public bool access_list_other { get; set; }


        /// <summary>
        /// 成功／失敗
        /// </summary>
        [DataMember(IsRequired = true)]
        public System.Diagnostics.Eventing.Reader.StandardEventKeywords keywords { get; set; }

        /// <summary>
        /// Splits on semicolons and trims each piece, so " a ; b" gives ["a", "b"]. Empty pieces
        /// are kept, so "a;;b" gives three entries with an empty middle one. Null, empty or
        /// whitespace-only input gives null rather than an empty array.
        /// </summary>
        private string[] spritStr(string str)
        {
            if (string.IsNullOrWhiteSpace(str))
                return null;
            else
            {
                string[] tmp = str.Split(';');
                for (int i = 0; i < tmp.Count(); i++)
                {
                    tmp[i] = tmp[i].Trim();
                }
                return tmp;
            }
        }
        public List<FilesystemAccessList> getAccessList()
        {
            // アクセス種別はいずれかが未選択の場合のみ検索条件に含める
            List<FilesystemAccessList> access = null;
            // When all four flags are set, access kinds are not filtered and the method returns
            // null. Otherwise it returns the codes for the selected kinds, which is an empty list
            // when none is selected. For example, with read and delete checked, the list holds
            // DeleteFile and then ReadData.
            if (!(access_list_delete && access_list_read && access_list_write && access_list_other))
            {
                access = new List<FilesystemAccessList>();
                if (this.access_list_delete)
                {
                    access.Add(FilesystemAccessList.DeleteFile);        // 1537
                }
                if (this.access_list_read)
                {
                    access.Add(FilesystemAccessList.ReadData);          // 4416
                }
                if (this.access_list_write)
                {
                    // The write kind covers both file and folder creation, so it adds two codes,
                    // and the other kind adds ten.
                    access.Add(FilesystemAccessList.CreateFile);        // 4417
                    access.Add(FilesystemAccessList.CreateFolder);      // 4418
                }
                if (this.access_list_other)
                {
                    access.Add(FilesystemAccessList.ReadAttributes);    //1538
                    access.Add(FilesystemAccessList.WriteAttributes);   //1539
                    access.Add(FilesystemAccessList.WriteExtentdedAttributes);  //1540
                    access.Add(FilesystemAccessList.ApplyACL);          // 1541
                    access.Add(FilesystemAccessList.Change);            // 1542
                    access.Add(FilesystemAccessList.readDACL);          //4419
                    access.Add(FilesystemAccessList.writeDACL);         //4420 
                    access.Add(FilesystemAccessList.readOWNER);         //4421 
                    access.Add(FilesystemAccessList.writeOWNER);        //4423
                    access.Add(FilesystemAccessList.readCentralPolicy); //4424
                }
            }
            return access;
        }
    }

}
