/*
 * Holds the user-to-group map from UserGroupMap.xml as rows of string arrays.
 */
using System;
using System.Collections.Generic;

using Common;

namespace Bravolia.Audit
{
    /// <summary>
    /// 情シス製品の利用者ID⇒所属グループIDのマップです。
    /// UserGroupMap.xmlファイルの内容です。
    /// </summary>
    [Serializable]
    public class UserGroupMap : IManagedSetting, XMLFile
    {
        /// <summary>
        /// 利用者ID⇒グループ名
        /// </summary>
        public List<String[]> UGMap = new List<String[]>();

        /// <summary>
        /// オブジェクトをコピーしたインスタンスを返します。
        /// </summary>
        /// <returns></returns>
        public Object copyObj()
        {
            // The copy gets a new list but the same arrays, so adding rows stays separate while
            // editing an array shows in both.
            return new UserGroupMap() { UGMap = new List<String[]>(this.UGMap) };
        }
    }
}
