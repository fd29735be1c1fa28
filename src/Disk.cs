/*
 * Holds a snapshot of one disk's properties, filled once by an Update overload from either a WMI
 * MSFT_DISK or a Win32_Diskdrive record, each paired with the MSFT_PHYSICALDISK that supplies the
 * media type. The constructors only pick the overload, and nothing else sets the stored fields.
 * FreeSizeInBytes, VolumeNames and GetsAllVolumes instead query WMI partition-to-volume
 * associations on every call, keeping entries whose partition DiskNumber equals the stored disk
 * number. Media and bus types are translated into the program's own DiskType and DiskBusType
 * enums, with unrecognised values falling back to an unknown value.
 */
using Microsoft.WMI.Storage;
using System;
using System.Collections.Generic;

namespace diskmgmt
{
    public class Disk
    {
        /// <summary>
        /// Used with a Storage API logical disk: Guid, partition style, free extent and the
        /// read-only, system, clustered and boot flags all come from the MSFT_DISK.
        /// </summary>
        public Disk(MSFT_DISK argMSFTDiskObj, MSFT_PHYSICALDISK argPhysicalDiskObj)
        {
            this.Update(argMSFTDiskObj, argPhysicalDiskObj);
        }

        /// <summary>
        /// The Win32 overload of Update does not set Guid, partition style, largest free extent or
        /// the read-only, system, clustered and boot flags, so those keep their default values.
        /// </summary>
        public Disk(Win32_Diskdrive argDiskDriveObj, MSFT_PHYSICALDISK argPhysicalDiskObj)
        {
            this.Update(argDiskDriveObj, argPhysicalDiskObj);
        }

        #region Properties
        /// <summary>
        /// Holds MSFT_DISK.Number or Win32_Diskdrive.Index, depending on the constructor, and
        /// volume lookups compare it with MSFT_PARTITION.DiskNumber.
        /// </summary>
        public uint Number
        {
            get
            {
                return this._number;
            }
        }

        public string Model
        {
            get
            {
                return this._model;
            }
        }

        public ulong Size
        {
            get
            {
                return this._size;
            }
        }

        public string Guid
        {
            get
            {
                return this._guid;
            }
        }

        public DiskBusType BusType
        {
            get
            {
                return this._busType;
            }
        }

        public DiskType Type
        {
            get
            {
                return this._type;
            }
        }

        public ulong LargestFreeExtent
        {
            get
            {
                return this._largestFreeExtent;
            }
        }

        public uint NumberOfPartitions
        {
            get
            {
                return this._numberOfPartitions;
            }
        }

        public PartitionStyle PartitionStyle
        {
            get
            {
                return this._partitionStyle;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return this._isReadOnly;
            }
        }

        public bool IsSystem
        {
            get
            {
                return this._isSystem;
            }
        }

        public string SerialNumber
        {
            get
            {
                return this._serialNumber;
            }
        }

        public bool IsClustered
        {
            get
            {
                return this._isClustered;
            }
        }

        public bool IsBoot
        {
            get
            {
                return this._isBoot;
            }
        }

        public bool BootFromDisk
        {
            get
            {
                return this._bootFromDisk;
            }
        }

        /// <summary>
        /// Only HDD and SSD count, so SCM and UNKNOWN disks are excluded. A file-backed virtual
        /// disk with unspecified media still counts when built from an MSFT_DISK, because Update
        /// then sets its type to HDD.
        /// </summary>
        public bool IsInternalDisk
        {
            get
            {
                return this.Type == DiskType.HDD || this.Type == DiskType.SSD;
            }
        }

        public string Manufacturer
        {
            get
            {
                return this._manufacturer;
            }
        }

        /// <summary>
        /// Space outside any partition, worked out once in Update. Unlike FreeSizeInBytes, it
        /// leaves out free space inside volumes.
        /// </summary>
        public ulong UnallocatedSizeInBytes
        {
            get
            {
                return this._unallocatedSizeInBytes;
            }
        }

        /// <summary>
        /// Re-queries WMI on every read and adds up SizeRemaining for each volume on this disk. For
        /// example, volumes with 10 GB and 5 GB left give 15 GB, and a disk with no volumes gives
        /// 0.
        /// </summary>
        public ulong FreeSizeInBytes
        {
            get
            {
                List<MSFT_Volume> lstVolumes = this.GetsAllVolumes();
                ulong freeSize = 0;
                foreach (var item in lstVolumes)
                {
                    freeSize += item.SizeRemaining;
                }
                return freeSize;
            }
        }

        /// <summary>
        /// Built fresh on each read. Each partition on this disk that has a drive letter adds a
        /// root path, and partitions without a letter are skipped.
        /// </summary>
        public List<string> VolumeNames
        {
            get
            {
                List<string> lstDriveLetters = new List<string>();
                foreach (MSFT_PartitionToVolume item in MSFT_PartitionToVolume.GetInstances())
                {
                    MSFT_PARTITION tempPartition = new MSFT_PARTITION(item.Partition);
                    if (tempPartition.DiskNumber == this._number)
                    {
                        // Trimming spaces and NUL characters turns a blank letter into an empty
                        // string, which the next check drops; a letter C becomes "C:\".
                        string driveLetter = Convert.ToString(tempPartition.DriveLetter).Trim(' ', '\0');
                        if (!string.IsNullOrEmpty(driveLetter))
                        {
                            lstDriveLetters.Add(driveLetter + ":\\");
                        }
                    }
                }
                return lstDriveLetters;
            }
        }

        #endregion

        /// <summary>
        /// Returns a new list on each call, with one MSFT_Volume for each association whose
        /// partition lies on this disk. The list is empty when nothing matches.
        /// </summary>
        public List<MSFT_Volume> GetsAllVolumes()
        {
            List<MSFT_Volume> lstVolumes = new List<MSFT_Volume>();
            foreach (MSFT_PartitionToVolume partitionToVolumeItem in MSFT_PartitionToVolume.GetInstances())
            {
                MSFT_PARTITION tempPartition = new MSFT_PARTITION(partitionToVolumeItem.Partition);
                if (tempPartition.DiskNumber == this._number)
                {
                    MSFT_Volume vol = new MSFT_Volume(partitionToVolumeItem.Volume);
                    lstVolumes.Add(vol);
                }
            }

            return lstVolumes;
        }

        #region Private Methods

        /// <summary>
        /// Every exposed value comes from the MSFT_DISK; only the media type is taken from the
        /// physical disk.
        /// </summary>
        private void Update(MSFT_DISK argMSFTDiskObj, MSFT_PHYSICALDISK argPhysicalDiskObj)
        {
            this._number = argMSFTDiskObj.Number;
            this._model = argMSFTDiskObj.Model;
            this._size = argMSFTDiskObj.Size;
            this._guid = argMSFTDiskObj.Guid;
            this._busType = this.ConvertFromBusType(argMSFTDiskObj.BusType);
            this._largestFreeExtent = argMSFTDiskObj.LargestFreeExtent;
            this._numberOfPartitions = argMSFTDiskObj.NumberOfPartitions;
            this._logicalSectorSize = argMSFTDiskObj.LogicalSectorSize;
            this._physicalSectorSize = argMSFTDiskObj.PhysicalSectorSize;
            this._partitionStyle = this.ConvertFromPartitionStyle(argMSFTDiskObj.PartitionStyle);
            this._isReadOnly = argMSFTDiskObj.IsReadOnly;
            this._isSystem = argMSFTDiskObj.IsSystem;
            this._isClustered = argMSFTDiskObj.IsClustered;
            this._isBoot = argMSFTDiskObj.IsBoot;
            this._bootFromDisk = argMSFTDiskObj.BootFromDisk;
            this._type = this.ConvertFromMediaType(argPhysicalDiskObj.MediaType);
            // A null serial stays null; otherwise surrounding whitespace is removed.
            this._serialNumber = argMSFTDiskObj.SerialNumber == null ? null : argMSFTDiskObj.SerialNumber.Trim();
            this._manufacturer = argMSFTDiskObj.Manufacturer;
            // Space not covered by partitions: for example, Size 500 GB with AllocatedSize 450 GB
            // leaves 50 GB.
            this._unallocatedSizeInBytes = argMSFTDiskObj.Size - argMSFTDiskObj.AllocatedSize;

            //Fix a rare issue: the Media type of VHDX disk is "Unspecified" instead of "Fixed hard disk media"
            if (argMSFTDiskObj.BusType == MSFT_DISK.BusTypeValues.FileBackedVirtual && this._type == DiskType.UNKNOWN)
            {
                this._type = DiskType.HDD;
            }
        }

        /// <summary>
        /// Bus type and media type both come from the physical disk, because the drive record
        /// supplies only identity, size and partition count here.
        /// </summary>
        private void Update(Win32_Diskdrive argWin32DiskDriveObj, MSFT_PHYSICALDISK argPhysicalDiskObj)
        {
            this._number = argWin32DiskDriveObj.Index;
            this._model = argWin32DiskDriveObj.Model;
            this._size = argWin32DiskDriveObj.Size;
            this._numberOfPartitions = argWin32DiskDriveObj.Partitions;
            // The physical disk reports the bus type with the same numbers as the bus type enum.
            this._busType = this.ConvertBusTypeFromValue(argPhysicalDiskObj.BusType);
            this._type = this.ConvertFromMediaType(argPhysicalDiskObj.MediaType);
            this._serialNumber = argWin32DiskDriveObj.SerialNumber == null ? null : argWin32DiskDriveObj.SerialNumber.Trim();
            this._manufacturer = argWin32DiskDriveObj.Manufacturer;
            // The sizes of this drive's own partitions are taken from the drive size.
            this._unallocatedSizeInBytes = argWin32DiskDriveObj.Size;
            // For example, a 1000 GB drive with two partitions of 100 GB and 400 GB whose
            // DiskIndex equals its Index ends with 500 GB. Partitions belonging to other drives
            // are skipped.
            foreach (Win32_DiskPartition item in Win32_DiskPartition.GetInstances())
            {
                if (item.DiskIndex == argWin32DiskDriveObj.Index)
                {
                    this._unallocatedSizeInBytes -= item.Size;
                }
            }
        }

        /// <summary>
        /// Each named Storage API bus type maps to its DiskBusType. Reserved_ and any value without
        /// a case become Unknown.
        /// </summary>
        private DiskBusType ConvertFromBusType(MSFT_DISK.BusTypeValues argBusTypeValue)
        {
            switch (argBusTypeValue)
            {
                case MSFT_DISK.BusTypeValues.ATA:
                    return DiskBusType.ATA;
                case MSFT_DISK.BusTypeValues.ATAPI:
                    return DiskBusType.ATAPI;
                case MSFT_DISK.BusTypeValues.Fibre_Channel:
                    return DiskBusType.FibreChannel;
                case MSFT_DISK.BusTypeValues.FileBackedVirtual:
                    return DiskBusType.FileBackedVirtual;
                case MSFT_DISK.BusTypeValues.iSCSI:
                    return DiskBusType.iSCSI;
                case MSFT_DISK.BusTypeValues.MultiMediaCard:
                    return DiskBusType.MMC;
                case MSFT_DISK.BusTypeValues.NVMe:
                    return DiskBusType.NVMe;
                case MSFT_DISK.BusTypeValues.RAID:
                    return DiskBusType.RAID;
                case MSFT_DISK.BusTypeValues.SAS:
                    return DiskBusType.SAS;
                case MSFT_DISK.BusTypeValues.SATA:
                    return DiskBusType.SATA;
                case MSFT_DISK.BusTypeValues.SCSI:
                    return DiskBusType.SCSI;
                case MSFT_DISK.BusTypeValues.SecureDigital:
                    return DiskBusType.SD;
                case MSFT_DISK.BusTypeValues.SSA:
                    return DiskBusType.SSA;
                case MSFT_DISK.BusTypeValues.StorageSpaces:
                    return DiskBusType.StorageSpaces;
                case MSFT_DISK.BusTypeValues.Unknown:
                    return DiskBusType.Unknown;
                case MSFT_DISK.BusTypeValues.USB:
                    return DiskBusType.USB;
                case MSFT_DISK.BusTypeValues._1394:
                    return DiskBusType._1394;
                case MSFT_DISK.BusTypeValues.Reserved_:
                    return DiskBusType.Unknown;
                case MSFT_DISK.BusTypeValues.Virtual:
                    return DiskBusType.Virtual;
                default:
                    return DiskBusType.Unknown;
            }
        }

        /// <summary>
        /// Works on the raw number from the physical disk rather than a named Storage API value.
        /// The catch takes any exception, so each unnamed value is logged at Info level and
        /// returned as Unknown instead of being thrown.
        /// </summary>
        private DiskBusType ConvertBusTypeFromValue(UInt32 argBusTypeValue)
        {
            try
            {
                // An enum cast from an integer does not throw for out-of-range values, so an
                // unnamed value is sent to the catch.
                if (!Enum.IsDefined(typeof(DiskBusType), (int)argBusTypeValue))
                {
                    throw new ArgumentOutOfRangeException("argBusTypeValue");
                }
                return (DiskBusType)argBusTypeValue;
            }
            catch
            {
                LogWrapper.Logger.Info(string.Format("Unknown bus type of a Win32_DiskDrive. Value = {0}", argBusTypeValue));
                return DiskBusType.Unknown;
            }
        }

        /// <summary>
        /// Raw is reported as Unknown, the same as an unrecognised style, so callers cannot tell
        /// the two apart.
        /// </summary>
        private PartitionStyle ConvertFromPartitionStyle(MSFT_DISK.PartitionStyleValues argPartitionStyleValue)
        {
            switch (argPartitionStyleValue)
            {
                case MSFT_DISK.PartitionStyleValues.GPT:
                    return PartitionStyle.GPT;
                case MSFT_DISK.PartitionStyleValues.MBR:
                    return PartitionStyle.MBR;
                case MSFT_DISK.PartitionStyleValues.Raw:
                    return PartitionStyle.Unknown;
                case MSFT_DISK.PartitionStyleValues.Unknown:
                    return PartitionStyle.Unknown;
                default:
                    return PartitionStyle.Unknown;
            }
        }

        /// <summary>
        /// Unspecified and any value without a case become UNKNOWN, which makes IsInternalDisk
        /// false.
        /// </summary>
        private DiskType ConvertFromMediaType(MSFT_PHYSICALDISK.MediaTypeValues argMediaTypeValue)
        {
            switch (argMediaTypeValue)
            {
                case MSFT_PHYSICALDISK.MediaTypeValues.HDD:
                    return DiskType.HDD;
                case MSFT_PHYSICALDISK.MediaTypeValues.Unspecified:
                    return DiskType.UNKNOWN;
                case MSFT_PHYSICALDISK.MediaTypeValues.SCM:
                    return DiskType.SCM;
                case MSFT_PHYSICALDISK.MediaTypeValues.SSD:
                    return DiskType.SSD;
                default:
                    return DiskType.UNKNOWN;
            }
        }

        #endregion

        #region Private Member Variables

        private UInt32 _number;
        private string _model;
        private ulong _size;
        private string _guid;
        private string _serialNumber;
        private DiskBusType _busType;
        private PartitionStyle _partitionStyle;
        private ulong _largestFreeExtent;
        private UInt32 _numberOfPartitions;
        private uint _logicalSectorSize;
        private uint _physicalSectorSize;
        private bool _isReadOnly;
        private bool _isSystem;
        private bool _isClustered;
        private bool _isBoot;
        private bool _bootFromDisk;
        private DiskType _type;
        private string _manufacturer;
        /// <summary>
        /// Computed once: the drive size minus allocated or partitioned space, depending on which
        /// Update overload ran.
        /// </summary>
        private ulong _unallocatedSizeInBytes;
        #endregion
    }
}
