/*
 * Gives typed access to one MSFT_Disk instance and lets a caller list all of them. Each property
 * reads the wrapped ManagementObject through its indexer on every access and converts the raw
 * value, so nothing is cached in the wrapper. Initialize runs the WMI method of the same name on
 * the same object. GetInstances builds a DISKCollection, whose base constructor queries the class
 * named by the two constants and wraps each instance in a new MSFT_DISK.
 */
using System;
using System.Management;

namespace Microsoft.WMI.Storage
{
    /// <summary>
    /// Typed wrapper of the WMI class MSFT_Disk in root\Microsoft\Windows\Storage.
    /// </summary>
    public class MSFT_DISK
    {
        /// <summary>
        /// Namespace and class name that DISKCollection passes to WmiInstanceCollection for the
        /// query.
        /// </summary>
        private const string CreatedWmiNamespace = @"root\Microsoft\Windows\Storage";
        private const string CreatedClassName = "MSFT_Disk";

        /// <summary>
        /// Internal, so outside this assembly instances come only from DISKCollection, which hands
        /// in the objects it enumerates.
        /// </summary>
        internal MSFT_DISK(ManagementObject argObject)
        {
            this._lateBoundObject = argObject;
        }

        /// <summary>
        /// The raw BusType integer is cast to this enum without a range check, so a value with no
        /// member here, such as 99, comes through as (BusTypeValues)99 and no error is raised.
        /// </summary>
        public enum BusTypeValues
        {
            Unknown = 0,
            SCSI = 1,
            ATAPI = 2,
            ATA = 3,
            _1394 = 4,
            SSA = 5,
            Fibre_Channel = 6,
            USB = 7,
            RAID = 8,
            iSCSI = 9,
            SAS = 10,
            SATA = 11,
            SecureDigital = 12,
            MultiMediaCard = 13,
            Virtual = 14,
            FileBackedVirtual = 15,
            StorageSpaces = 16,
            NVMe = 17,
            Reserved_ = 18
        }

        /// <summary>
        /// Filled by a plain cast just as BusTypeValues is: for example a raw 2 gives GPT, while a
        /// number with no member gives an unnamed enum value.
        /// </summary>
        public enum PartitionStyleValues
        {
            Raw = 0,
            MBR = 1,
            GPT = 2,
            Unknown = 3
        }

        public uint Number
        {
            get
            {
                // Convert.ToUInt32 turns a null property value into 0, so a disk whose Number is
                // unset reads as disk 0.
                return Convert.ToUInt32(this._lateBoundObject["Number"]);
            }
        }

        public string Model
        {
            get
            {
                // A direct cast: a null value gives null, and a value that is not a string throws
                // InvalidCastException.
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

        public string Guid
        {
            get
            {
                return (string)this._lateBoundObject["Guid"];
            }
        }

        public BusTypeValues BusType
        {
            get
            {
                // The raw value goes through int before the enum cast; for example 17 gives NVMe
                // and 11 gives SATA.
                return (BusTypeValues)Convert.ToInt32(this._lateBoundObject["BusType"]);
            }
        }

        public ulong LargestFreeExtent
        {
            get
            {
                return Convert.ToUInt64(this._lateBoundObject["LargestFreeExtent"]);
            }
        }

        public uint NumberOfPartitions
        {
            get
            {
                return Convert.ToUInt32(this._lateBoundObject["NumberOfPartitions"]);
            }
        }

        public uint LogicalSectorSize
        {
            get
            {
                return Convert.ToUInt32(this._lateBoundObject["LogicalSectorSize"]);
            }
        }

        public uint PhysicalSectorSize
        {
            get
            {
                return Convert.ToUInt32(this._lateBoundObject["PhysicalSectorSize"]);
            }
        }

        public PartitionStyleValues PartitionStyle
        {
            get
            {
                return (PartitionStyleValues)Convert.ToInt32(this._lateBoundObject["PartitionStyle"]);
            }
        }

        public bool IsReadOnly
        {
            get
            {
                // Convert.ToBoolean maps a null value to false, so an unset flag reads as false;
                // the other flag properties behave the same way.
                return Convert.ToBoolean(this._lateBoundObject["IsReadOnly"]);
            }
        }

        public bool IsSystem
        {
            get
            {
                return Convert.ToBoolean(this._lateBoundObject["IsSystem"]);
            }
        }

        public bool IsClustered
        {
            get
            {
                return Convert.ToBoolean(this._lateBoundObject["IsClustered"]);
            }
        }

        public bool IsBoot
        {
            get
            {
                return Convert.ToBoolean(this._lateBoundObject["IsBoot"]);
            }
        }

        public bool BootFromDisk
        {
            get
            {
                return Convert.ToBoolean(this._lateBoundObject["BootFromDisk"]);
            }
        }

        public string SerialNumber
        {
            get
            {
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

        public ulong AllocatedSize
        {
            get
            {
                return Convert.ToUInt64(this._lateBoundObject["AllocatedSize"]);
            }
        }

        public string Location
        {
            get
            {
                return (string)this._lateBoundObject["Location"];
            }
        }

        /// <summary>
        /// Fills a fresh parameter object from GetMethodParameters, invokes Initialize on this
        /// instance and reads two results. ExtendedStatus is always overwritten, whatever the
        /// caller passed in.
        /// </summary>
        public uint Initialize(ushort PartitionStyle, ref ManagementBaseObject ExtendedStatus)
        {
            ManagementBaseObject inParams = this._lateBoundObject.GetMethodParameters("Initialize");
            inParams["PartitionStyle"] = PartitionStyle;
            ManagementBaseObject outParams = this._lateBoundObject.InvokeMethod("Initialize", inParams, null);
            // The "as" cast leaves ExtendedStatus null when the output holds no object there.
            ExtendedStatus = outParams["ExtendedStatus"] as ManagementBaseObject;
            // The method's status code; a null ReturnValue converts to 0.
            return Convert.ToUInt32(outParams["ReturnValue"]);
        }

        /// <summary>
        /// Every call builds a new collection, so each call queries WMI again and sees the current
        /// set of disks.
        /// </summary>
        public static DISKCollection GetInstances()
        {
            return new DISKCollection();
        }

        /// <summary>
        /// The lambda wraps each enumerated ManagementObject, so enumerating the collection yields
        /// MSFT_DISK objects typed as object.
        /// </summary>
        public class DISKCollection : WmiInstanceCollection
        {
            internal DISKCollection()
                : base(CreatedWmiNamespace, CreatedClassName, obj => new MSFT_DISK(obj))
            {
            }
        }

        /// <summary>
        /// The only state the wrapper holds; all properties and the method call go through it.
        /// </summary>
        private ManagementObject _lateBoundObject;
    }
}
