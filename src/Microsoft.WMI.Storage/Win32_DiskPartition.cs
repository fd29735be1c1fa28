/*
 * Gives typed access to Win32_DiskPartition instances in the root\cimv2 namespace, unlike the
 * storage classes, which live in root\Microsoft\Windows\Storage. One can be opened from a path
 * such as Win32_LogicalDiskToPartition.Antecedent, or all can be listed through
 * DiskPartitionCollection.
 */
using System;
using System.Management;

namespace Microsoft.WMI.Storage
{
    /// <summary>
    /// Typed wrapper of the WMI class Win32_DiskPartition in root\cimv2.
    /// </summary>
    public class Win32_DiskPartition
    {
        private const string CreatedWmiNamespace = @"root\cimv2";
        private const string CreatedClassName = "Win32_DiskPartition";

        /// <summary>
        /// Builds the ManagementObject from the path, so an association's Antecedent reference can
        /// be opened directly.
        /// </summary>
        public Win32_DiskPartition(ManagementPath argPath)
            : this(new ManagementObject(argPath))
        {
        }

        internal Win32_DiskPartition(ManagementObject argObject)
        {
            this._lateBoundObject = argObject;
        }

        public uint DiskIndex
        {
            get
            {
                // Index of the drive that holds the partition; a null value reads as 0.
                return Convert.ToUInt32(this._lateBoundObject["DiskIndex"]);
            }
        }

        public ulong Size
        {
            get
            {
                return Convert.ToUInt64(this._lateBoundObject["Size"]);
            }
        }

        public static DiskPartitionCollection GetInstances()
        {
            return new DiskPartitionCollection();
        }

        public class DiskPartitionCollection : WmiInstanceCollection
        {
            internal DiskPartitionCollection()
                : base(CreatedWmiNamespace, CreatedClassName, obj => new Win32_DiskPartition(obj))
            {
            }
        }

        private ManagementObject _lateBoundObject;
    }
}
