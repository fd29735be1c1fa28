namespace NativeWrapper
{
    internal class CommonNativeAPI
    {
        /// <summary>
        /// Wipes the partition table of the disk through diskpart's CLEAN.
        /// </summary>
        internal static bool CleanDisk(ushort diskIndex)
        {
            return diskmgmt.DiskPart.CleanDisk(diskIndex).Result;
        }
    }
}
