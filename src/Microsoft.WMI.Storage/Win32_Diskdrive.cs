/*
 * Gives typed access to Win32_DiskDrive instances in root\cimv2: index, model, size, partition
 * count, serial number and manufacturer, each converted from the wrapped object when read. The
 * only way to get instances is GetInstances, which queries the class and wraps each drive through
 * the internal constructor.
 */
using System;
using System.Management;

namespace Microsoft.WMI.Storage
{
    /// <summary>
    /// Typed wrapper of the WMI class Win32_DiskDrive in root\cimv2.
    /// </summary>
    public class Win32_Diskdrive
    {
        private const string CreatedWmiNamespace = @"root\cimv2";
        private const string CreatedClassName = "Win32_DiskDrive";

        internal Win32_Diskdrive(ManagementObject argObject)
        {
            this._lateBoundObject = argObject;
        }

        public uint Index
        {
            get
            {
                // A null value converts to 0, which cannot be told apart from a drive whose index
                // really is 0.
                return Convert.ToUInt32(this._lateBoundObject["Index"]);
            }
        }

        public string Model
        {
            get
            {
                return (string)this._lateBoundObject["Model"];
            }
        }

        public ulong Size
        {
            get
            {
                return Convert.ToUInt64(this._lateBoundObject["Size"]);
            }
        }

        public uint Partitions
        {
            get
            {
                // A count read from WMI as it stands and not checked against any partition
                // listing; a null value gives 0.
                return Convert.ToUInt32(this._lateBoundObject["Partitions"]);
            }
        }

        public string SerialNumber
        {
            get
            {
                // A direct cast: null stays null, and a value that is not a string throws
                // InvalidCastException.
                return (string)this._lateBoundObject["SerialNumber"];
            }
        }

        public string Manufacturer
        {
            get
            {
                return (string)this._lateBoundObject["Manufacturer"];
            }
        }

        /// <summary>
        /// Each call queries root\cimv2 again through a new DiskDriveCollection.
        /// </summary>
        public static DiskDriveCollection GetInstances()
        {
            return new DiskDriveCollection();
        }

        public class DiskDriveCollection : WmiInstanceCollection
        {
            internal DiskDriveCollection()
                : base(CreatedWmiNamespace, CreatedClassName, obj => new Win32_Diskdrive(obj))
            {
            }
        }

        private ManagementObject _lateBoundObject;
    }
}
