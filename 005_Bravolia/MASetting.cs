/*
 * Thread-shared list of managed agent servers with their proxy setting, plus a sorted cache of
 * status wrappers. Each cache entry wraps the very same ManagedAgentServer object held in
 * Settings, so a change made through either side is visible through both. All mutations and reads
 * of the cache take the one lock object. The cache starts empty and only add and ResetCache fill
 * it, so a freshly constructed or loaded instance needs ResetCache before cache lookups find
 * anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Common;

namespace Bravolia.Audit
{
    /// <summary>
    /// 管理対象のVaultCAAgentリストセッティング
    /// <para>[説明] </para>
    /// <para>[Note ]スレッド共有オブジェクト</para>
    /// </summary>
    public class MASetting : IManagedSetting, XMLFile
    {
        #region フィールド
        /// <summary>
        /// Kept in ServerName order through ManagedAgentServerInfo.CompareTo. Entries share their
        /// ManagedAgentServer with Settings.
        /// </summary>
        List<ManagedAgentServerInfo> _cache;

        #region 管理サーバリスト

        /// <summary>
        /// 管理対象のVaultCAAgent設定
        /// </summary>
        public List<ManagedAgentServer> Settings { get; set; }

        #endregion

        #region サーバのプロキシ設定

        /// <summary>プロキシ設定</summary>
        public ProxySetting Proxy { get; set; }

        #endregion

        /// <summary>
        /// Guards both Settings and _cache. copyObj hands the same instance to copies, so a copy
        /// and its source lock together.
        /// </summary>
        private object loclobj = new object();
        #endregion

        public MASetting()
        {
            // Both lists start empty, so the instance is usable before any setting is loaded.
            Settings    = new List<ManagedAgentServer>();
            _cache = new List<ManagedAgentServerInfo>();
        }

        /// <summary>
        /// 保存している値をコピーする
        /// </summary>
        /// <returns>設定値</returns>
        public object copyObj()
        {
            // With no Settings, the result is a fresh instance with its own empty cache and its
            // own lock, not one shared with this instance.
            if (Settings == null)
            {
                return new MASetting();
            }
            // Only the list of Settings is new; its elements, Proxy, the cache and the lock are
            // shared with this instance.
            var setting = new MASetting
            {
                Settings = new List<ManagedAgentServer>(Settings),
                Proxy = Proxy,
                //以下は参照でコピー
                _cache = _cache,
                loclobj = loclobj
            };
            return setting;
        }

        #region 設定(Settiongsの更新)

        /// <summary>
        /// 管理するVaultCAAgentを追加する
        /// </summary>
        /// <param name="list">サーバ情報</param>
        /// <returns>追加した管理サーバ情報(管理サーバの情報がリスト)</returns>
        public List<ManagedAgentServerInfo> add(List<ManagedAgentServer> list)
        {
            // Each incoming server is mutated in place (it may get a new ServerID, and always gets
            // a CreateDate) and then stored in both lists. No check is made for an existing
            // ServerID, so adding the same ID twice produces two entries.
            var infList = new List<ManagedAgentServerInfo>();
            lock (loclobj)
            {
                foreach (ManagedAgentServer mas in list)
                {
                    if (String.IsNullOrEmpty(mas.ServerID)) {
                        mas.ServerID = Guid.NewGuid().ToString();
                    }
                    mas.CreateDate = DateTime.Now;
                    var srv = new ManagedAgentServerInfo(mas, ManagedAgentServerStatus.DuringConnection);
                    _cache.Add(srv);
                    infList.Add(srv);
                    Settings.Add(mas);
                }
                // One sort after the loop keeps the cache in name order however many servers were
                // added.
                _cache.Sort();
            }
            return infList;
        }

        #endregion

        #region キャッシュ

        /// <summary>
        /// 管理するVaultCAAgentの情報を編集する
        /// </summary>
        /// <param name="list">サーバ情報リスト</param>
        public List<ManagedAgentServerInfo> update(List<ManagedAgentServer> list)
        {
            // The cache is re-sorted only when some server's name actually changed.
            bool refreshSort = false;
            var result = new List<ManagedAgentServerInfo>();
            lock (loclobj)
            {
                foreach (ManagedAgentServer mas in list)
                {
                    #region cache

                    // getCachedInf takes the same lock again, which Monitor allows on the same
                    // thread. It also copies Proxy into the server data when IsUseProxy is set.
                    var serverInf = getCachedInf(mas.ServerID);
                    if (serverInf != null)
                    {
                        if (!refreshSort)
                        {
                            //名前順ソートのため
                            refreshSort = !serverInf.ServerName.Equals(mas.ServerName);
                        }
                        // When isUpdateAccessPrm reports a change, the entry is returned to the
                        // caller and reset to DuringConnection. This check must run before
                        // setData, because afterwards the shared object already holds the new
                        // values.
                        if (serverInf.getData().isUpdateAccessPrm(mas))
                        {
                            //VaultCAAgentとの通信で使用するアクセス情報(URLやプロキシ)が変更されたら
                            result.Add(serverInf);
                            serverInf.ServerStatus = ManagedAgentServerStatus.DuringConnection;
                        }
                        serverInf.setData(mas);
                    }

                    #endregion

                    //Settings[idx]はキャッシュと同じオブジェクトなので、変更の判定（上）の後に書き換える
                    #region Settings

                    int idx = getIndex(mas.ServerID);
                    // IDs that are in neither list are skipped without error.
                    if (idx != -1)
                    {
                        Settings[idx].setData(mas);
                    }

                    #endregion
                }
                if (refreshSort)
                {
                    _cache.Sort();
                }
            }
            return result;
        }

        /// <summary>
        /// 指定インデックスを返す
        /// </summary>
        /// <param name="serverId">サーバID</param>
        /// <returns></returns>
        private int getIndex(string serverId)
        {
            // Callers hold the lock already. A null serverId throws NullReferenceException.
            return Settings.FindIndex(x => serverId.Equals(x.ServerID));
        }

        #endregion

        /// <summary>
        /// キャッシュのサーバ情報を取得する
        /// </summary>
        /// <param name="serverId">サーバID</param>
        /// <returns>サーバ情報</returns>
        public ManagedAgentServerInfo getCachedInf(string serverId)
        {
            lock (loclobj)
            {
                // The live cache object is returned, not a copy, so callers that change it change
                // the shared state.
                var mas = _cache.Find(x => serverId.Equals(x.ServerID));
                if (mas != null && mas.getData().IsUseProxy)
                {
                    mas.getData().Proxy = Proxy;
                }
                return mas;
            }
        }

        /// <summary>
        /// 管理するVaultCAAgentを削除する
        /// </summary>
        /// <param name="idList">削除する管理サーバのIDリスト</param>
        /// <returns>削除した管理サーバの情報</returns>
        public List<ManagedAgentServer> delete(List<string> idList)
        {
            // Removal from Settings and from the cache is independent. Only servers found in the
            // cache appear in the result, and IDs found nowhere are skipped.
            var buf = new List<ManagedAgentServer>(idList.Count);
            lock (loclobj)
            {
                foreach (string id in idList)
                {
                    int s;
                    s = getIndex(id);
                    if (s != -1) {
                        Settings.RemoveAt(s);
                    }
                    s = _cache.FindIndex(x => id.Equals(x.ServerID));
                    if (s != -1)
                    {
                        buf.Add(_cache[s].getData());
                        _cache.RemoveAt(s);
                    }
                }
            }
            return buf;
        }

        /// <summary>
        /// サーバ情報のキャッシュを作り直す
        /// </summary>
        public void ResetCache()
        {
            lock (loclobj)
            {
                // The rebuild discards every status, count and message held in the old entries;
                // each server restarts at DuringConnection.
                _cache.Clear();
                #region ChachedServerInfoList作成(Status.Retrieving)

                foreach (ManagedAgentServer mas in Settings)
                {
                    var srv = new ManagedAgentServerInfo(mas, ManagedAgentServerStatus.DuringConnection);
                    _cache.Add(srv);
                }

                #endregion
                _cache.Sort();
            }
        }

        /// <summary>
        /// ソート済みキャッシュ情報リストを取得する
        /// </summary>
        /// <returns>ソート済み管理サーバ情報リスト</returns>
        public List<ManagedAgentServerInfo> getAllInfCacheData()
        {
            lock (loclobj)
            {
                // The new list is a snapshot of the order, but its elements are the live cache
                // objects.
                return new List<ManagedAgentServerInfo>(_cache);
            }
        }
    }
}
