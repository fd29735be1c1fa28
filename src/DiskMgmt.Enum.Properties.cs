/*
 * Enumerations for disk bus and media types, file systems, GPT and partition categories and
 * partition styles; WMI.cs depends on some member names and values.
 */
using System.Management;

namespace diskmgmt {
    public enum DiskBusType
    {
        Unknown = 0,
        SCSI = 1,
        ATAPI = 2,
        ATA = 3,
        _1394 = 4,
        SSA = 5,
        FibreChannel = 6,
        USB = 7,
        RAID = 8,
        iSCSI = 9,
        SAS = 10,
        SATA = 11,
        SD = 12,
        MMC = 13,
        Virtual = 14,
        FileBackedVirtual = 15,
        StorageSpaces = 16,
        NVMe = 17
    };

    public enum DiskType
    {
        UNKNOWN = 0,
        HDD = 3,
        SSD = 4,
        SCM = 5
    };

    /// <summary>
    /// FormatPartition sends ToString() of a member as the WMI file system name, so member names
    /// are the values sent.
    /// </summary>
    public enum FileSystem
    {
        ExFAT,
        FAT,
        FAT32,
        NTFS,
        Raw,
        ReFS,
        Unknown
    }

    public enum GptType
    {
        System_Partition,
        Microsoft_Reserved,
        Basic_data,
        LDM_Metadata,
        LDM_Data,
        Microsoft_Recovery,
        TORRITIX_SUPPORT_OEM,
        Unknown
    }

    public enum PartitionClass
    {
        ESP,
        OS,
        MSR,
        WinreTools,
        Image,
        TorritixSupport,
        Other
    }

    /// <summary>
    /// The implicit values 0, 1 and 2 are cast to ushort as the disk PartitionStyle number, so
    /// member order must not change.
    /// </summary>
    public enum PartitionStyle
    {
        Unknown,
        MBR,
        GPT
    }
}
