/*
 * Bundles six long size figures for one drive area into a value type that the constructor fills in
 * a single call.
 */
namespace Common
{
    public struct DriveArea
    {
        public long totalSize;
        public long usedSize;
        public long freeSize;
        public long otherUsedSize;
        public long bufferSize;
        public long tmUsedSize;

        /// <summary>
        /// Assigns the fields in a different order from the parameters, but each argument lands in
        /// its same-named field.
        /// </summary>
        public DriveArea(long totalSize, long usedSize, long freeSize, long otherUsedSize, long bufferSize, long  tmUsedSize)
        {
            this.totalSize = totalSize;
            this.freeSize = freeSize;
            this.usedSize = usedSize;
            this.otherUsedSize = otherUsedSize;
            this.bufferSize = bufferSize;
            this.tmUsedSize = tmUsedSize;
        }

    }
}
