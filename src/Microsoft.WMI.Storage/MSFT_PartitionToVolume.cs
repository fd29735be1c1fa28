/*
 * Wraps the association that links one storage partition to the volume on it. The two properties
 * turn the stored object references into ManagementPath values, which the path constructors of
 * MSFT_PARTITION and MSFT_Volume accept. GetInstances lists every link through
 * PartitionToVolumeCollection.
 */
using System.Management;

namespace Microsoft.WMI.Storage
{
    /// <summary>
    /// Typed wrapper of the WMI association MSFT_PartitionToVolume in
    /// root\Microsoft\Windows\Storage: one partition and the volume on it.
    /// </summary>
    public class MSFT_PartitionToVolume
    {
        private const string CreatedWmiNamespace = @"root\Microsoft\Windows\Storage";
        private const string CreatedClassName = "MSFT_PartitionToVolume";

        internal MSFT_PartitionToVolume(ManagementObject argObject)
        {
            this._lateBoundObject = argObject;
        }

        public ManagementPath Partition
        {
            get
            {
                // A new ManagementPath is built from the reference text on each read; passing it
                // to MSFT_PARTITION's path constructor opens that partition.
                return new ManagementPath((string)this._lateBoundObject["Partition"]);
            }
        }

        public ManagementPath Volume
        {
            get
            {
                // Built the same way as Partition; MSFT_Volume takes this path in its constructor.
                return new ManagementPath((string)this._lateBoundObject["Volume"]);
            }
        }

        public static PartitionToVolumeCollection GetInstances()
        {
            return new PartitionToVolumeCollection();
        }

        public class PartitionToVolumeCollection : WmiInstanceCollection
        {
            internal PartitionToVolumeCollection()
                : base(CreatedWmiNamespace, CreatedClassName, obj => new MSFT_PartitionToVolume(obj))
            {
            }
        }

        private ManagementObject _lateBoundObject;
    }
}
