namespace diskmgmt
{
    /// <summary>
    /// The smallest and largest sizes, in bytes, that a partition can be resized to.
    /// </summary>
    internal class PartitionSupportedSize
    {
        internal PartitionSupportedSize(ulong argMin, ulong argMax)
        {
            this._min = argMin;
            this._max = argMax;
        }

        internal ulong Min
        {
            get
            {
                return this._min;
            }
        }

        internal ulong Max
        {
            get
            {
                return this._max;
            }
        }

        private ulong _min;
        private ulong _max;
    }
}
