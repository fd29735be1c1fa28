/*
 * Wraps the root\cimv2 association that links a disk partition to the logical disk on it. Only the
 * Antecedent side is exposed, as a ManagementPath that Win32_DiskPartition's path constructor can
 * open. GetInstances lists every link through LogicalDiskToPartitionCollection.
 */
using System.Management;

namespace Microsoft.WMI.Storage
{
    /// <summary>
    /// Typed wrapper of the WMI association Win32_LogicalDiskToPartition in root\cimv2: a disk
    /// partition (the Antecedent) and the logical disk on it.
    /// </summary>
    public class Win32_LogicalDiskToPartition
    {
        private const string CreatedWmiNamespace = @"root\cimv2";
        private const string CreatedClassName = "Win32_LogicalDiskToPartition";

        internal Win32_LogicalDiskToPartition(ManagementObject argObject)
        {
            this._lateBoundObject = argObject;
        }

        public ManagementPath Antecedent
        {
            get
            {
                // The reference text is turned into a new ManagementPath on each read.
                return new ManagementPath((string)this._lateBoundObject["Antecedent"]);
            }
        }

        public static LogicalDiskToPartitionCollection GetInstances()
        {
            return new LogicalDiskToPartitionCollection();
        }

        public class LogicalDiskToPartitionCollection : WmiInstanceCollection
        {
            internal LogicalDiskToPartitionCollection()
                : base(CreatedWmiNamespace, CreatedClassName, obj => new Win32_LogicalDiskToPartition(obj))
            {
            }
        }

        private ManagementObject _lateBoundObject;
    }
}
