/*
 * Keeps license bytes in memory as an ILicenseStore; get and set pass the same array reference
 * through.
 */
using System;

namespace Common.license
{
    public class OnMemoryLicenseStore : ILicenseStore
    {
        private byte[] data = null;

        public byte[] getData()
        {
            return data;
        }

        public void setData(byte[] data)
        {
            this.data = data;
        }

        public bool hasData()
        {
            return this.data != null;
        }

        /// <summary>
        /// Two null payloads count as equal; otherwise byte[] uses reference equality, so only the
        /// same array instance matches, not an array with equal contents.
        /// </summary>
        public bool Equals(ILicenseStore store)
        {
            if (store == null) return false;
            else if (store.getData() == null && this.getData() == null) return true;
            else if (store.getData() == null && this.getData() != null) return false;
            else if (store.getData() != null && this.getData() == null) return false;
            else return store.getData().Equals(this.getData());
        }
    }
}
