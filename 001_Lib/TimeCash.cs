/*
 * Caches values by string key for a limited number of minutes, guarded by one
 * ReaderWriterLockSlim. get returns entries younger than the reload limit. It removes an expired
 * entry and throws KeyNotFoundException, and a missing key throws the same exception. set stores
 * an entry stamped with the current time, and first empties the whole cache once more than
 * resetSpanHour hours have passed since the last reset.
 */
using System;
using System.Collections.Generic;
using System.Threading;


namespace Common
{
    public class TimeCash<T>
    {
        /// <summary>
        /// lastGet holds the time the entry was set; get never updates it, so an entry's age counts
        /// from its last set, not its last read.
        /// </summary>
        private class CashData<T1>
        {
            public DateTime lastGet;
            public T1 data;
        }

        private int resetSpanHour = 3;
        private DateTime resetTime = DateTime.Now;

        private ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();
        private int reload = 60;
        private Dictionary<string, CashData<T>> cash = new Dictionary<string, CashData<T>>();

        //reloadMinute キャッシュの寿命（分）
        public TimeCash(int reloadMinute)
        {
            this.reload = reloadMinute;
        }
        public T get(string key)
        {
            // The upgradeable read lock lets the removal below take the write lock without
            // releasing first. Only one thread can hold it at a time, so get calls run one after
            // another.
            _lock.EnterUpgradeableReadLock();
            try
            {
                // The indexer throws KeyNotFoundException for an absent key, the same type thrown
                // for an expired one, so callers treat both as a miss.
                CashData<T> data = cash[key];
                // With reload 60 and an entry set at 10:00, a get at 10:59 returns it, and one at
                // 11:00 removes it and throws.
                if ((DateTime.Now - data.lastGet).TotalMinutes < reload) return data.data;
                else
                {
                    _lock.EnterWriteLock();
                    try
                    {
                        cash.Remove(key);
                    }
                    finally
                    {
                        _lock.ExitWriteLock();
                    }
                    throw new KeyNotFoundException(key);
                }
            }
            finally
            {
                _lock.ExitUpgradeableReadLock();
            }
        }

        public void set(string key, T value)
        {
            DateTime now = DateTime.Now;
            //リセットタイム超えたら
            if ((now - this.resetTime).TotalHours > this.resetSpanHour)
            {
                clear();
                this.resetTime = now;
            }
            _lock.EnterWriteLock();
            try
            {
                CashData<T> data = new CashData<T>();
                data.data = value;
                data.lastGet = now;
                cash[key] = data;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        public void clear()
        {
            _lock.EnterWriteLock();
            try
            {
                cash.Clear();
                // Swaps in a fresh dictionary after clearing the old one, still under the write
                // lock.
                cash = new Dictionary<string, CashData<T>>();
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }
    }
}
