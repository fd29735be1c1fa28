/*
 * Reads partition and volume data from the Windows storage WMI classes and acts on it: it lists
 * partitions, finds one by disk and number or by drive letter, measures free space after a
 * partition, shrinks partitions, creates GPT partitions of fixed type GUIDs, formats a volume
 * found by label, and picks drive letters. Partition listing takes two routes. The async route
 * runs the WMI helper queries on a background task and converts the raw ManagementObjects in
 * NormalizePartitions, sorted by disk and offset. The synchronous GetAllPartitions walks
 * MSFT_PARTITION instances and joins each one to MSFT_PartitionToVolume. A partition is paired
 * with its volume by matching both disk number and partition number, and several lookups log
 * failures and return null, false or an empty list instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading.Tasks;
using Microsoft.WMI.Storage;
using utilities;

namespace diskmgmt
{
    /// <summary>
    /// Static helpers with no fields, so every call enumerates WMI again and nothing is cached
    /// between calls.
    /// </summary>
    public class PartitionUtils
    {
        /// <summary>
        /// The list is filled inside the thread-pool task and returned only after the await
        /// completes, so callers never see a partly filled list. The result comes from
        /// NormalizePartitions and is therefore ordered by disk index, then by offset.
        /// </summary>
        public static async Task<List<Partition>> GetAllPartitionsAsync()
        {
            List<Partition> partList = new List<Partition>();
            //WMI query to retrieve partition objects is slow in Win7 OS Payload, running it on a background task instead
            await Task.Run(() =>
            {
                var parts = WMI.GetAllPartitions();
                var partitionToVolume = WMI.GetPartitionToVolume();
                // The partitionToVolume dictionary is keyed by partition objects.
                // NormalizePartitions matches those keys by their string form, not by reference.
                var normalizedParts = NormalizePartitions(parts, partitionToVolume);
                partList.AddRange(normalizedParts);
            });
            return partList;
        }

        /// <summary>
        /// Builds Partition objects directly from MSFT_PARTITION instances. Unlike the async route,
        /// the list keeps WMI enumeration order and is not sorted, and every entry carries a null
        /// volume object.
        /// </summary>
        public static List<Partition> GetAllPartitions(bool excludeExternalDisks = false)
        {
            //WARNING: MSFT_Partition provider's GetInstances() has an issue to handle external disks gracefully.
            //         It raises out of memory or invlaid query exceptions for some external/removable devices in
            //         WinXpePE OS.That's why it's was used an workround to exclude table name MSFT_Disks.
            var internalDiskNumbers = new List<uint>();
            // When excluding, the disk numbers from DiskUtils.GetDiskMOMap are collected first.
            // Any partition whose disk number is not in that list is skipped in the loop below.
            if (excludeExternalDisks)
            {
                //workaround -->
                var diskOut = DiskUtils.GetDiskMOMap<Disk>();
                for (var i = 0; i < diskOut.Count; i++)
                {
                    internalDiskNumbers.Add(diskOut[i].Number);
                }
            }

            var partCollection = new List<Partition>();
            var msftPartCol = MSFT_PARTITION.GetInstances();
            // The association list is fetched once and then scanned in full for each partition by
            // MatchPartitionToVolume, so the cost grows with partitions times associations.
            var ptvol = MSFT_PartitionToVolume.GetInstances();
            foreach (MSFT_PARTITION msftPart in msftPartCol)
            {
                if (excludeExternalDisks && !internalDiskNumbers.Contains(msftPart.DiskNumber))
                    continue;
                var isBoot = msftPart.IsBoot;
                var diskIndex = (int)msftPart.DiskNumber;
                // The DriveLetter char is converted as it stands, with no check that it is a
                // letter.
                var driveLetter = msftPart.DriveLetter.ToString();
                // These defaults (empty file system and label, zero free space) stay in place when
                // no volume is linked to the partition.
                var fileSystem = string.Empty;
                long freeSpace = 0;
                var gptType = msftPart.GptType;
                var label = string.Empty;
                var offset = (long)msftPart.Offset;
                var partIndex = (int)msftPart.PartitionNumber;
                var size = (long)msftPart.Size;
                var typeGuid = msftPart.GptType;
                // Returns null when no association has this partition, for example a partition
                // with no volume, so the defaults above are kept.
                var volumeTable = MatchPartitionToVolume(ptvol, msftPart.PartitionNumber, msftPart.DiskNumber);
                if (volumeTable != null)
                {
                    var volume = new MSFT_Volume(volumeTable.Volume);
                    fileSystem = volume.FileSystem;
                    freeSpace = (long)volume.SizeRemaining;
                    label = volume.FileSystemLabel;
                }
                // The key wraps the partition's own WMI path. The volume object is passed as null
                // here, whereas NormalizePartitions passes the real volume object.
                var key = new ManagementObject(msftPart.Path);
                ManagementObject val = null;
                var part = new Partition(
                    isBoot,
                    diskIndex,
                    driveLetter,
                    fileSystem,
                    freeSpace,
                    gptType,
                    label,
                    offset,
                    partIndex,
                    size,
                    typeGuid,
                    key,
                    val
                );
                partCollection.Add(part);
            }

            return partCollection;
        }

        /// <summary>
        /// Linear scan: each association's Partition reference is turned into an MSFT_PARTITION,
        /// and the first one whose partition number and disk number both match is returned. Returns
        /// null when none matches.
        /// </summary>
        private static MSFT_PartitionToVolume MatchPartitionToVolume(MSFT_PartitionToVolume.PartitionToVolumeCollection argPartitionToVolumes, uint argPartitionNumber, uint argDiskNumber)
        {
            foreach (MSFT_PartitionToVolume item in argPartitionToVolumes)
            {
                var part = new MSFT_PARTITION(item.Partition);
                if (part.PartitionNumber == argPartitionNumber && part.DiskNumber == argDiskNumber)
                {
                    return item;
                }
            }
            return null;
        }

        public static async Task<Partition> GetPartitionOnDiskAsync(int diskIndex, int partIndex)
        {
            // Disk indexes start at 0 and partition numbers at 1. Values outside those ranges
            // return null without any WMI query.
            if (diskIndex < 0 || partIndex < 1)
            {
                return null;
            }

            var parts = await GetPartitionsOnDiskAsync(diskIndex);
            // Null when the disk has no partition with that number.
            return parts?.FirstOrDefault(x => x.PartitionIndex == partIndex);
        }

        public static Partition GetPartitionOnDisk(int diskIndex, int partIndex)
        {
            if (diskIndex < 0 || partIndex < 1)
            {
                return null;
            }

            // Blocks the calling thread on the async query.
            var parts = GetPartitionsOnDiskAsync(diskIndex).Result;
            return parts?.FirstOrDefault(x => x.PartitionIndex == partIndex);
        }

        /// <summary>
        /// Returns all partitions on one disk, the blocking counterpart of
        /// GetPartitionsOnDiskAsync(int).
        /// </summary>
        public static List<Partition> GetPartitionOnDisk(int diskIndex)
        {
            if (diskIndex < 0)
                return null;

            return GetPartitionsOnDiskAsync(diskIndex).Result;
        }

        public static async Task<List<Partition>> GetPartitionsOnDiskAsync(int diskIndex)
        {
            if (diskIndex < 0)
                return null;

            var parts = await GetAllPartitionsAsync();
            // Filtering keeps the disk-then-offset order produced by NormalizePartitions.
            var retParts = parts?.FindAll(el => el.DiskIndex == diskIndex);
            return retParts?.ToList();
        }

        /// <summary>
        /// Resolves a disk GUID or model string to a disk index with WMI.GetDiskIndex on a
        /// background task, then lists that disk's partitions. Blank input gives an empty list
        /// rather than null. If the index comes back negative, the inner call returns null and so
        /// does this method.
        /// </summary>
        public static async Task<List<Partition>> GetPartitionsOnDiskAsync(string guidorModel)
        {
            var partList = new List<Partition>();
            if (String.IsNullOrWhiteSpace(guidorModel))
            {
                return partList;
            }
            await Task.Run(() =>
            {
                int deviceIndex = WMI.GetDiskIndex(guidorModel);
                partList = GetPartitionsOnDiskAsync(deviceIndex).Result;
            });

            return partList;

        }

        /// <summary>
        /// Blocking wrapper. It shares the empty-list and null results of the async version.
        /// </summary>
        public static List<Partition> GetPartitionsOnDisk(string guidorModel)
        {
            return GetPartitionsOnDiskAsync(guidorModel).Result;
        }

        /// <summary>
        /// Uses the synchronous GetAllPartitions, so the result is in enumeration order and carries
        /// no volume objects. A negative index returns null.
        /// </summary>
        public static List<Partition> GetPartitionsOnDisk(int diskIndex)
        {
            if (diskIndex < 0)
                return null;

            var parts = GetAllPartitions();
            var retParts = parts?.FindAll(el => el.DiskIndex == diskIndex);
            return retParts?.ToList();
        }



        ///<summary>
        /// GetLogicalDriveLayout
        ///
        ///  mainOSDriveRootPath
        ///         like "C", "D", "E", ":", "\";
        ///
        ///  OutOf driveRootPathsInMainOSDisk
        ///        Return the paths formatted as "C:\", "D:\". The on physical drive same with where the Main OS drive resides
        ///  OutOf driveRootPathsOutsideMainOSDisk
        ///        Return the paths formatted as "F:\", "G:\". The on physical drive in the system besides the Main OS drive resides
        ///
        /// </summary>
        public static void GetLogicalDriveLayout(string mainOSDriveRootPath, out List<string> driveRootPathsInMainOSDisk, out List<string> driveRootPathsOutsideMainOSDisk)
        {
            // Both lists are created before the empty check, so callers always receive non-null
            // lists, even for empty input.
            driveRootPathsInMainOSDisk = new List<string>();
            driveRootPathsOutsideMainOSDisk = new List<string>();
            if (string.IsNullOrEmpty(mainOSDriveRootPath))
            {
                return;
            }
            MSFT_PartitionToVolume.PartitionToVolumeCollection ptvolCol = MSFT_PartitionToVolume.GetInstances();
            // Only the first character is used, so "C:\" and "c" both mean drive C. Comparisons
            // below ignore case.
            char mainOSDriveLetter = mainOSDriveRootPath[0];

            //Get Main OS disk index
            uint mainOSDiskIndex = 0; //Assume there is always one Main OS disk 0
            // The disk of the first volume whose letter matches becomes the main OS disk. If no
            // volume matches, the index stays 0.
            foreach (MSFT_PartitionToVolume pvol in ptvolCol)
            {
                MSFT_Volume vol = new MSFT_Volume(pvol.Volume);
                char driveletter = vol.DriveLetter;
                if (string.Compare(driveletter.ToString(), mainOSDriveLetter.ToString(), true) == 0)
                {
                    MSFT_PARTITION part = new MSFT_PARTITION(pvol.Partition);
                    mainOSDiskIndex = part.DiskNumber;
                    break;
                }
            }

            // The main OS volume itself goes into neither list. Every other volume with a drive
            // letter is sorted by whether it sits on the main OS disk.
            foreach (MSFT_PartitionToVolume pvol in ptvolCol)
            {
                // Example: main OS "C:\" on disk 0, D: on disk 0 and E: on disk 1 give ["D:\"] in
                // the first list and ["E:\"] in the second. Letters are uppercased before being
                // added.
                MSFT_Volume vol = new MSFT_Volume(pvol.Volume);
                char driveletter = vol.DriveLetter;
                //Don't check the Main OS drive itself, nor a volume with no drive letter
                if (Char.IsLetter(driveletter) && string.Compare(driveletter.ToString(), mainOSDriveLetter.ToString(), true) != 0)
                {
                    MSFT_PARTITION part = new MSFT_PARTITION(pvol.Partition);
                    if (mainOSDiskIndex == part.DiskNumber)
                    {
                        //In Main OS disk
                        driveRootPathsInMainOSDisk.Add(driveletter.ToString().ToUpper() + ":\\");
                    }
                    else
                    {
                        //On the other disk
                        driveRootPathsOutsideMainOSDisk.Add(driveletter.ToString().ToUpper() + ":\\");
                    }
                }
            }
        }


        /// <summary>
        /// Returns false when the partition is not found, when it is not larger than the desired
        /// size, or when Resize returns a non-zero code.
        /// </summary>
        public static bool ShrinkPartition(int argDiskNumber, int argPartitionNumber, UInt64 argDesiredSizeInBytes)
        {
            MSFT_PARTITION part = GetPartition(argDiskNumber, argPartitionNumber);
            if (part != null)
            {
                if (part.Size > argDesiredSizeInBytes)
                {
                    // Resize is given the desired size. For example, 500 GiB shrunk to 300 GiB
                    // passes 300 GiB. No call is made unless the partition is larger than the
                    // desired size.
                    ManagementBaseObject outParams = null;
                    // The output parameters from Resize are not inspected; only the return code
                    // decides success.
                    UInt32 ret = part.Resize(argDesiredSizeInBytes, ref outParams);

                    return ret == 0;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the first partition in enumeration order that satisfies the predicate.
        /// Exceptions from the WMI query or from the predicate itself are logged and give null.
        /// </summary>
        public static MSFT_PARTITION GetPartition(Predicate<MSFT_PARTITION> argPartitionPredicate)
        {
            try
            {
                MSFT_PARTITION.PARTITIONCollection ParCollection = MSFT_PARTITION.GetInstances();
                foreach (MSFT_PARTITION p in ParCollection)
                {
                    if (argPartitionPredicate(p))
                    {
                        return p;
                    }
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("Error in MSFT_PARTITION  GetPartition: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Walks logical-disk-to-partition associations and returns the partition side (Antecedent)
        /// of the first association that matches. Errors are logged and give null.
        /// </summary>
        public static Win32_DiskPartition GetPartitionWin32(Predicate<Win32_LogicalDiskToPartition> argPartitionPredicate)
        {
            try
            {
                Win32_LogicalDiskToPartition.LogicalDiskToPartitionCollection logicDiskPartCol = Win32_LogicalDiskToPartition.GetInstances();
                foreach (Win32_LogicalDiskToPartition el in logicDiskPartCol)
                {
                    if (argPartitionPredicate(el))
                    {
                        return new Win32_DiskPartition(el.Antecedent);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("Error in Win32_DiskPartition  GetPartition: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// The int arguments are compared against uint properties after widening, so a negative
        /// argument matches no partition and the result is null.
        /// </summary>
        public static MSFT_PARTITION GetPartition(int argDiskNumber, int argPartitionNumber)
        {

            return GetPartition(delegate (MSFT_PARTITION p)
            {
                return p.DiskNumber == argDiskNumber && p.PartitionNumber == argPartitionNumber;
            });
        }

        /// <summary>
        /// Returns null for a non-letter without querying WMI. Otherwise the letter is uppercased
        /// and compared exactly with each partition's DriveLetter on the given disk.
        /// </summary>
        public static MSFT_PARTITION GetPartition(int argDiskNumber, char argDriveLetter)
        {
            if (!char.IsLetter(argDriveLetter))
                return null;

            //normalize the string from the input
            argDriveLetter = char.ToUpper(argDriveLetter);

            return GetPartition(delegate (MSFT_PARTITION p)
            {
                return p.DiskNumber == argDiskNumber && p.DriveLetter == argDriveLetter;
            });
        }


        /// <summary>
        /// Only works for disk with GPT type ,please make sure the disk GPT ,and partition index is the value in the disk.
        /// </summary>
        /// <param name="argDiskNumber"></param>
        /// <param name="argPartitionNumber"></param>
        /// <returns></returns>
        public static UInt64? GetUnallocatedSizeAfterPartition(int argDiskNumber, int argPartitionNumber)
        {


            // All three positions are nullable so the end of the method can tell which facts were
            // actually found. The disk size query and the partition scan each have their own try,
            // so a failure in one still lets the other run.
            UInt64? DiskSize = null;     //disk size

            UInt64? endPosOfPartition = null;
            UInt64? startPosOfNextPartition = null;

            bool flagFoundPartition = false;
            UInt64? ret = null;

            try
            {

                // The loop does not break, so if several disks share the number, the last one
                // wins.
                foreach (MSFT_DISK disk in MSFT_DISK.GetInstances())
                {
                    if (disk.Number == argDiskNumber)
                    {
                        DiskSize = disk.Size;
                    }


                }

            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("Error in GetUnallocatedSizeAfterPartition(), " +
                    "fail to get diskSize: " + e);
            }

            try
            {
                // The gap is measured to whichever partition on the same disk is enumerated next
                // after the target. Partitions on the disk enumerated before the target are
                // ignored.
                foreach (MSFT_PARTITION part in MSFT_PARTITION.GetInstances())
                {
                    if (part.PartitionNumber == argPartitionNumber && part.DiskNumber == argDiskNumber)
                    {
                        flagFoundPartition = true;
                        endPosOfPartition = part.Offset + part.Size;

                        continue;
                    }

                    if ((flagFoundPartition) && part.DiskNumber == argDiskNumber)
                    {
                        // Offset - 1 is the last byte of the gap, which is why one is added back
                        // when the size is computed.
                        startPosOfNextPartition = part.Offset - 1;   //The byte position right before partition
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("Error in GetUnallocatedSizeAfterPartition(), " +
                    "fail to get diskSize: " + e);
            }

            if (endPosOfPartition != null && startPosOfNextPartition != null)
            {
                // Example: target offset 1,048,576 and size 104,857,600 give an end of
                // 105,906,176. A next offset of 210,763,776 makes the start 210,763,775, so the
                // result is 210,763,775 − 105,906,176 + 1 = 104,857,600 bytes.
                ret = startPosOfNextPartition - endPosOfPartition + 1;
            }
            else if (endPosOfPartition != null && DiskSize != null)
            {

                // When no later partition was found, the gap runs to the disk size, for example
                // disk 1000 and end 900 give 100. The result is clamped to 0 when the end lies
                // past the reported disk size, which also keeps the unsigned subtraction from
                // wrapping.
                if (DiskSize >= endPosOfPartition)
                {
                    ret = DiskSize - endPosOfPartition;
                }
                else
                {
                    ret = 0;
                }

            }
            else
            {

                // Null when the partition was not found, or when neither a next partition nor the
                // disk size is known.
                return null;
            }


            return ret;
        }

        /// <summary>
        /// Returns the first volume on the disk whose label equals argLabel, ignoring case, or null
        /// if none does. Only volumes reachable through a partition association are considered.
        /// </summary>
        public static MSFT_Volume GetVolume(UInt32 argDiskNumber, string argLabel)
        {
            MSFT_Volume retVolume = null;

            MSFT_PartitionToVolume.PartitionToVolumeCollection ptvolCol = MSFT_PartitionToVolume.GetInstances();

            foreach (MSFT_PartitionToVolume ptol in ptvolCol)
            {
                MSFT_PARTITION part = new MSFT_PARTITION(ptol.Partition);
                if (part.DiskNumber == argDiskNumber)
                {
                    //get volume 
                    MSFT_Volume vol = new MSFT_Volume(ptol.Volume);

                    if (string.Equals(vol.FileSystemLabel, argLabel, StringComparison.OrdinalIgnoreCase))
                    {
                        retVolume = vol;
                        break;
                    }


                }
            }

            return retVolume;
        }

        /// <summary>
        /// Gets the drive path from the device name
        /// Sample input: \device\harddisk0
        /// </summary>
        /// <param name="deviceName">the drive name</param>
        public static string GetDrivePath(string deviceName)
        {
            // Null or empty input is logged and returns null without any native call.
            if (string.IsNullOrEmpty(deviceName))
            {
                LogWrapper.Logger.Error("GetDrivePath meets error with empty device name");
                return null;
            }

            string driveName = null;

            // The buffer holds 250 chars, and 249 is passed as the maximum length.
            StringBuilder lpTargetPath = new StringBuilder(250);
            foreach (string drv in Directory.GetLogicalDrives())
            {
                // GetLogicalDrives yields roots such as "C:\". The trailing backslash is trimmed
                // so the device query receives "C:".
                NativeWrapper.WinAPI.QueryDosDevice(drv.TrimEnd('\\'), lpTargetPath, 249);

                // Returns the drive root exactly as GetLogicalDrives gave it, for example "C:\",
                // or null when no drive maps to the device name.
                if (string.Equals(deviceName, lpTargetPath.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    driveName = drv;
                    break;
                }
            }
            return driveName;
        }

        /// <summary>
        /// Among drive letters of basic data partitions, picks the fixed drive with the most
        /// available free space whose matching volume is read-writable and not removable. Returns
        /// just the letter, for example "D". Returns an empty string when no drive qualifies or
        /// when any exception occurs.
        /// </summary>
        public static string GetMaxFreeSizeLetter()
        {
            long maxFreeSize = 0;  //best assumption for a new large volume to be formatted
            long freeSize = 0;
            string letter = string.Empty;

            try
            {
                //Not a good approach to get all primary partition letters to maintain just for this purpose
                //only get letter from read_writable logical drive
                List<string> primaryLetters = GetAllPrimaryPartitionLetters();
                List<utilities.Volume> volumes = Drive_Utilities.findAllVolumes();
                foreach(string primaryLetter in primaryLetters)
                {
                    // A single drive letter is accepted by DriveInfo as a drive name.
                    DriveInfo driveInfo = new DriveInfo(primaryLetter);
                    if(driveInfo.DriveType == DriveType.Fixed)
                    {
                        foreach(utilities.Volume vol in volumes)
                        {
                            // Matching is by prefix: the drive name "D:\" is tested against each
                            // volume's logicalDrive, ignoring case.
                            if(vol.Access == Accessiable.read_writable && driveInfo.Name.StartsWith(vol.logicalDrive, StringComparison.OrdinalIgnoreCase)
                                && !Drive_Utilities.IsRemovableDriver(vol))
                            {
                                freeSize = driveInfo.AvailableFreeSpace;
                                // Strict comparison: on a tie the letter found first is kept, and
                                // a drive with 0 bytes free is never chosen.
                                if(maxFreeSize < freeSize)
                                {
                                    maxFreeSize = freeSize;
                                    letter = primaryLetter;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                letter = string.Empty;
                LogWrapper.Logger.Error("Failed to get the read_writable logical drive with maximum available free space " + ex.Message);
            }

            return letter;
        }

        /// <summary>
        /// Primary here means a GPT partition with the same basic data type GUID that
        /// GetAllPrimaryPartitionLetters and isVolumeOS test for. An offset of 0 is passed on to
        /// WMI.CreatePartition unchanged.
        /// </summary>
        public static async Task<Partition> CreatePrimaryPartitionAsync(uint diskIndex, UInt64 sizeInBytes, bool argInitializeIfNotGPT=false, UInt64 offsetInBytes = 0)
        {
            return await CreateGPTPartitionAsync(diskIndex, sizeInBytes, "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7", argInitializeIfNotGPT, offsetInBytes);
        }
        /// <summary>
        /// This and the other synchronous Create wrappers block on their async versions with
        /// .Result.
        /// </summary>
        public static Partition CreatePrimaryPartition(uint diskIndex, UInt64 sizeInBytes, bool argInitializeIfNotGPT = false, UInt64 offsetInBytes = 0)
        {
            return CreatePrimaryPartitionAsync(diskIndex, sizeInBytes, argInitializeIfNotGPT, offsetInBytes).Result;
        }

        public static async Task<Partition> CreateEFIPartitionAsync(uint diskIndex, UInt64 sizeInBytes, bool argInitializeIfNotGPT = false, UInt64 offsetInBytes = 0)
        {
            return await CreateGPTPartitionAsync(diskIndex, sizeInBytes, "C12A7328-F81F-11D2-BA4B-00A0C93EC93B", argInitializeIfNotGPT, offsetInBytes);
        }
        public static Partition CreateEFIPartition(uint diskIndex, UInt64 sizeInBytes, bool argInitializeIfNotGPT = false, UInt64 offsetInBytes = 0)
        {
            return CreateEFIPartitionAsync(diskIndex, sizeInBytes, argInitializeIfNotGPT, offsetInBytes).Result;
        }

        public static async Task<Partition> CreateMSRPartitionAsync(uint diskIndex, UInt64 sizeInBytes, bool argInitializeIfNotGPT = false, UInt64 offsetInBytes = 0)
        {
            return await CreateGPTPartitionAsync(diskIndex, sizeInBytes, "E3C9E316-0B5C-4DB8-817D-F92DF00215AE", argInitializeIfNotGPT, offsetInBytes);
        }
        public static Partition CreateMSRPartition(uint diskIndex, UInt64 sizeInBytes, bool argInitializeIfNotGPT = false, UInt64 offsetInBytes = 0)
        {
            return CreateMSRPartitionAsync(diskIndex, sizeInBytes, argInitializeIfNotGPT, offsetInBytes).Result;
        }

        /// <summary>
        /// The OEM variant never initializes the disk to GPT.
        /// </summary>
        public static async Task<Partition> CreateOEMPartitionAsync(uint diskIndex, UInt64 sizeInBytes, UInt64 offsetInBytes = 0)
        {
            return await CreateGPTPartitionAsync(diskIndex, sizeInBytes, "79FF1BC4-300C-4CEA-9781-9C6F07B8F382", false, offsetInBytes);
        }
        /// <summary>
        /// The synchronous OEM wrapper takes no offset, so 0 is always passed.
        /// </summary>
        public static Partition CreateOEMPartition(uint diskIndex, UInt64 sizeInBytes)
        {
            return CreateOEMPartitionAsync(diskIndex, sizeInBytes).Result;
        }

        public static async Task<Partition> CreateRecoveryPartitionAsync(uint diskIndex, UInt64 sizeInBytes, bool argInitializeIfNotGpt = false, UInt64 offsetInBytes = 0)
        {
            return await CreateGPTPartitionAsync(diskIndex, sizeInBytes, "DE94BBA4-06D1-4D40-A16A-BFD50179D6AC", argInitializeIfNotGpt, offsetInBytes);
        }
        public static Partition CreateRecoveryPartition(uint diskIndex, UInt64 sizeInBytes, bool argInitializeIfNotGpt = false, UInt64 offsetInBytes = 0)
        {
            return CreateRecoveryPartitionAsync(diskIndex, sizeInBytes, argInitializeIfNotGpt, offsetInBytes).Result;
        }

        /// <summary>
        /// Get the partition number list of the special partitions in the disk
        /// </summary>
        /// <param name="argDiskNumber"></param>
        /// <param name="argPartitionType"></param>
        /// <returns></returns>
        public static List<uint> GetSpecialPartitionNumbers(uint argDiskNumber, TorritixExcaliburShareWinRE.PartitionType argPartitionType)
        {
            List<uint> partNumList = new List<uint>();

            try
            {
                MSFT_PARTITION.PARTITIONCollection partitionList = MSFT_PARTITION.GetInstances();
                // The association list is fetched once and reused by every isVolume* check in the
                // loop, instead of being queried per partition.
                MSFT_PartitionToVolume.PartitionToVolumeCollection parVolList = MSFT_PartitionToVolume.GetInstances();

                foreach (MSFT_PARTITION part in partitionList)
                {
                    if (part.DiskNumber == argDiskNumber)
                    {
                        string partitionGPTType = string.Empty;

                        // A partition with no GptType keeps an empty string, which equals no GUID
                        // literal below, so it is never added.
                        if (!string.IsNullOrEmpty(part.GptType))
                        {
                            partitionGPTType = Utils.NormalizeGPTID(part.GptType);
                        }

                        switch (argPartitionType)
                        {
                            case TorritixExcaliburShareWinRE.PartitionType.DSP:

                                if (isVolumeDSP(argDiskNumber, part.PartitionNumber, partitionGPTType, parVolList) == true)
                                {
                                    partNumList.Add(part.PartitionNumber);
                                }
                                break;

                            case TorritixExcaliburShareWinRE.PartitionType.EFI:

                                // EFI is decided by the type GUID alone, with no volume or label
                                // check. The exact comparison relies on NormalizeGPTID producing
                                // the same form as the literal.
                                if ("C12A7328-F81F-11D2-BA4B-00A0C93EC93B" == partitionGPTType) //EFI
                                {
                                    partNumList.Add(part.PartitionNumber);
                                }
                                break;

                            case TorritixExcaliburShareWinRE.PartitionType.IMAGE:

                                if (isVolumeImage(argDiskNumber, part.PartitionNumber, partitionGPTType, parVolList) == true)
                                {
                                    partNumList.Add(part.PartitionNumber);
                                }
                                break;

                            case TorritixExcaliburShareWinRE.PartitionType.MSR:

                                if (isVolumeMSR(argDiskNumber, part.PartitionNumber, partitionGPTType, parVolList) == true)
                                {
                                    partNumList.Add(part.PartitionNumber);
                                }
                                break;

                            case TorritixExcaliburShareWinRE.PartitionType.OS:

                                if (isVolumeOS(argDiskNumber, part.PartitionNumber, partitionGPTType, parVolList) == true)
                                {
                                    partNumList.Add(part.PartitionNumber);
                                }
                                break;

                            case TorritixExcaliburShareWinRE.PartitionType.WINRETOOLS:

                                if (isVolumeWinreTools(argDiskNumber, part.PartitionNumber, partitionGPTType, parVolList) == true)
                                {
                                    partNumList.Add(part.PartitionNumber);
                                }

                                break;


                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error(ex.Message);
            }

            return partNumList;
        }

        /// <summary>
        /// Format the volume with the given name
        /// </summary>
        /// <param name="argDiskNumber">the number of the disk</param>
        /// <param name="argLabel">Volume label (volume name) </param>
        /// <param name="argFileSystem">FileSystem.Fat32 or FileSystem.NTFS</param>
        /// <returns>result of the format operation</returns>
        public static bool FormatVolume(uint argDiskNumber, string argLabel, FileSystem argFileSystem)
        {
            // Formats the volume on the disk whose label matches, keeping that label. Returns true
            // only when Format returns 0.
            LogWrapper.Logger.Info("Enter FormatVolume");
            bool result = false;

            string file = argFileSystem.ToString();
            // The enum name is checked case-insensitively, so Raw and Unknown are rejected before
            // any WMI lookup.
            if (string.Compare(file, "Raw", true) == 0 || string.Compare(file, "Unknown", true) == 0)
            {
                LogWrapper.Logger.Error("Invalid Filesystem type of " + file);
                return result;
            }

            MSFT_Volume vol = GetVolume(argDiskNumber, argLabel);
            if (vol == null)
            {
                LogWrapper.Logger.Error(string.Format("The target Volume with the lable:{0} is not found", argLabel));
                return result;
            }

            // 4096-byte allocation units, a quick format (Full is false) and Force set to true.
            // Every optional feature flag is off.
            uint AllocationUnitSize = 4096;
            string FileSystem = argFileSystem.ToString();
            // The volume's current label is reused, so after formatting the volume can still be
            // found by the same label.
            string FileSystemLabel = vol.FileSystemLabel;
            bool Full = false;
            bool DisableHeatGathering = false;
            bool Force = true;
            bool DisableDeleteNotification = false;
            bool Compress = false;
            bool ShortFileNameSupport = false;
            bool SetIntegrityStreams = false;
            bool UseLargeFRS = false;
            bool IsDAX = false;
            ManagementBaseObject OutStatus = null;
            ManagementPath Job = new ManagementPath();
            ManagementBaseObject CimJob = null;

            // format this volume to either Fat32 or NTFS
            // FAT32 only supports maximum volume size of 32G (the following code does FormatVolume() to FAT32 with force option to handle such case)
            // NTFS by default, support up to 256T

            UInt32 errorCode = vol.Format(AllocationUnitSize, Full, DisableHeatGathering, FileSystem, FileSystemLabel, Force,
                                         DisableDeleteNotification, Compress, ShortFileNameSupport, SetIntegrityStreams, UseLargeFRS,
                                         IsDAX, ref Job, ref CimJob, ref OutStatus);
            // Any non-zero code is only logged, at Info level, and the method returns false.
            if (errorCode == 0)
            {
                result = true;
                LogWrapper.Logger.Info("System has successfully formatted the volume.");
            }
            else
            {
                LogWrapper.Logger.Info("System was unable to format this volume. Error Code = " + errorCode);
            }

            return result;
        }

        /// <summary>
        /// Candidates run from C to Z, so A and B are never returned. Reserved letters are removed
        /// first, then the first character of each existing drive name. Example: reserved {'D'}
        /// with drives C:\ and E:\ gives "F".
        /// </summary>
        public static string GetNextAvailableDriveLetter(IEnumerable<char> reservedLetters = null)
        {
            string originalAlphabets = "CDEFGHIJKLMNOPQRSTUVWXYZ";
            // remove reserved letters
            if (reservedLetters != null && reservedLetters.Count() > 0)
            {
                // Except compares case-sensitively against this uppercase alphabet and also
                // removes duplicate letters.
                originalAlphabets = new string(originalAlphabets.Except(reservedLetters).ToArray());
            }

            // remove letters used by drives.
            char availableLetter = originalAlphabets.Except(DriveInfo.GetDrives().Select(d => d.Name.First())).FirstOrDefault();
            // When every letter is taken, FirstOrDefault gives '\0', which fails IsLetter and
            // returns an empty string.
            if (!Char.IsLetter(availableLetter))
            {
                return string.Empty;
            }
            return availableLetter.ToString();
        }

        /// <summary>
        /// Gets the disk object by index. If asked to and the disk is not GPT, initializes the
        /// matching MSFT_DISK to GPT, then creates the partition with the given type GUID. A
        /// missing disk returns null.
        /// </summary>
        private static async Task<Partition> CreateGPTPartitionAsync(uint diskIndex, UInt64 sizeInBytes, string typeGuid, bool argInitializeIfNotGpt = false, UInt64 offsetInBytes = 0)
        {
            ManagementObject mo = WMI.GetDisk(diskIndex);
            if (mo == null)
            {
                LogWrapper.Logger.Error(string.Format("Target disk (disk index = {0}) not found.", diskIndex));
                return null;
            }

            if (argInitializeIfNotGpt)
            {
                LogWrapper.Logger.Info("System was asked to initialize for non-GPT disk.");
                UInt16 disk_style = (UInt16)mo["PartitionStyle"];    //0:RAW, 1:MBR, 2:GPT

                // Both RAW and MBR styles lead to initialization, since anything other than GPT
                // qualifies.
                if (disk_style != (UInt16)PartitionStyle.GPT)
                {
                    LogWrapper.Logger.Info(string.Format("Target disk (style id = {0}) is not a type of GPT style.", disk_style));

                    MSFT_DISK.DISKCollection DiskCollection = MSFT_DISK.GetInstances();

                    bool isSuccess = false;
                    foreach (MSFT_DISK s in DiskCollection)
                    {
                        if (s.Number == diskIndex)
                        {
                            ManagementBaseObject OutStatus = null;
                            isSuccess = s.Initialize((ushort)PartitionStyle.GPT, ref OutStatus) == 0;   //Initialize type:2     "Specifies the partition style of the disk. The acceptable values for this parameter are: RAW, MBR, or GPT."

                            if (isSuccess)
                            {
                                LogWrapper.Logger.Info("Disk was successfully initialized to GPT style.");
                            }
                            // The disk object is read again, whether or not initialization
                            // succeeded, so CreatePartition sees the current partition style.
                            mo = WMI.GetDisk(diskIndex);
                            break;
                        }
                    }
                    // A failed initialization is only logged, and partition creation is still
                    // attempted on the disk.
                    if (!isSuccess)
                    {
                        LogWrapper.Logger.Info("System was unable to initialize target disk into GPT style.");
                    }
                }
            }


            return await WMI.CreatePartition(mo, sizeInBytes, typeGuid, offsetInBytes);
        }

        /// <summary>
        /// For each raw partition, finds its volume by comparing dictionary keys' string form with
        /// the partition's, ignoring case. Missing numeric properties become -1 and missing text
        /// becomes empty. A partition that fails to parse is logged and skipped, and the rest are
        /// still returned.
        /// </summary>
        private static List<Partition> NormalizePartitions(List<ManagementObject> parts, Dictionary<ManagementObject, ManagementObject> partitionToVolume)
        {
            var partList = new List<Partition>();
            foreach (var part in parts)
            {
                try
                {
                    // When nothing matches, FirstOrDefault returns a default pair whose Value is
                    // null. The ?. chains then turn that into empty strings and a free space of
                    // -1, where the synchronous route uses 0.
                    var partToVol = partitionToVolume.FirstOrDefault(el => string.Equals(el.Key.ToString(), part.ToString(), StringComparison.OrdinalIgnoreCase));
                    var isBoot = Convert.ToBoolean(part?["IsBoot"] ?? false);
                    var diskIndex = Convert.ToInt32(part?["DiskNumber"] ?? -1);
                    var driveLetter = partToVol.Value?["DriveLetter"]?.ToString() ?? string.Empty;
                    var fileSystem = partToVol.Value?["FileSystem"]?.ToString() ?? string.Empty;
                    var freeSpace = Convert.ToInt64(partToVol.Value?["SizeRemaining"] ?? -1);
                    var guid = part?["Guid"]?.ToString() ?? string.Empty;
                    var label = partToVol.Value?["FileSystemLabel"]?.ToString() ?? string.Empty;
                    var offset = Convert.ToInt64(part?["Offset"] ?? -1);
                    var partIndex = Convert.ToInt32(part?["PartitionNumber"] ?? -1);
                    var size = Convert.ToInt64(part?["Size"] ?? -1);
                    var gptType = part?["GptType"]?.ToString() ?? string.Empty;
                    var normalizedPart = new Partition(isBoot, diskIndex, driveLetter, fileSystem, freeSpace, guid, label, offset, partIndex, size, gptType, part, partToVol.Value);
                    partList.Add(normalizedPart);
                }
                catch (Exception ex)
                {
                    LogWrapper.Logger.Error(string.Format("Parsing WMI MSFT_Partition object Exception: {0}", ex.ToString()));
                }
            }

            // Sorted by disk index, then by byte offset, so partitions appear in on-disk order.
            return partList.OrderBy(e => e.DiskIndex).ThenBy(e => e.Offset).ToList();
        }

        /// <summary>
        /// Returns the volume of the first association matching both disk and partition number.
        /// When there is none, it logs an error and returns null, so every partition without a
        /// volume produces an error entry during GetSpecialPartitionNumbers.
        /// </summary>
        private static MSFT_Volume GetVolumeOfPartition(uint argDiskNumber, uint argPartitionNumber, MSFT_PartitionToVolume.PartitionToVolumeCollection argVolToPartitions)
        {

            MSFT_Volume volumeOfPartition = null;
            try
            {
                foreach (MSFT_PartitionToVolume ptol in argVolToPartitions)
                {
                    //Get the partition from the parition instance of the List
                    var msft_part = new MSFT_PARTITION(ptol.Partition);
                    //Find the partition that we want
                    if (msft_part.DiskNumber == argDiskNumber && msft_part.PartitionNumber == argPartitionNumber)
                    {
                        //Get Volume data with the partition
                        volumeOfPartition = new MSFT_Volume(ptol.Volume);
                        break;
                    }
                }

                if (volumeOfPartition == null)
                {
                    LogWrapper.Logger.Error(string.Format("There is no volume associated with partition {0} in disk {1}", argPartitionNumber, argDiskNumber));
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error(ex.Message);
            }

            return volumeOfPartition;
        }

        /// <summary>
        /// This and the following isVolume* helpers need two things at once: the partition's volume
        /// label, uppercased, must equal a ReservedPartitionNames constant, and the normalized type
        /// GUID must equal a fixed literal. A partition with no volume is never a match.
        /// </summary>
        private static bool isVolumeDSP(uint argDiskNumber, uint argPartitionNumber, string argPartitionGPTType, MSFT_PartitionToVolume.PartitionToVolumeCollection argParToVols)
        {
            //get the volume info which belongs to the given partition
            var vol = GetVolumeOfPartition(argDiskNumber, argPartitionNumber, argParToVols);

            if (vol == null)
            {
                return false;
            }


            if (vol.FileSystemLabel.ToUpper() == ReservedPartitionNames.DSP && "DE94BBA4-06D1-4D40-A16A-BFD50179D6AC" == argPartitionGPTType)
            {
                return true;
            }

            return false;

        }

        private static bool isVolumeImage(uint argDiskNumber, uint argPartitionNumber, string argPartitionGPTType, MSFT_PartitionToVolume.PartitionToVolumeCollection argParToVols)
        {
            //get the volume info which belongs to the given partition
            var vol = GetVolumeOfPartition(argDiskNumber, argPartitionNumber, argParToVols);

            if (vol == null)
            {
                return false;
            }


            // Here the IMAGE constant is uppercased as well before comparison.
            if (vol.FileSystemLabel.ToUpper() == ReservedPartitionNames.IMAGE.ToUpper() && "DE94BBA4-06D1-4D40-A16A-BFD50179D6AC" == argPartitionGPTType)
            {
                return true;
            }

            return false;

        }

        private static bool isVolumeMSR(uint argDiskNumber, uint argPartitionNumber, string argPartitionGPTType, MSFT_PartitionToVolume.PartitionToVolumeCollection argParToVols)
        {
            //get the volume info which belongs to the given partition
            var vol = GetVolumeOfPartition(argDiskNumber, argPartitionNumber, argParToVols);

            if (vol == null)
            {
                return false;
            }

            if (vol.FileSystemLabel.ToUpper() == ReservedPartitionNames.MSR && "DE94BBA4-06D1-4D40-A16A-BFD50179D6AC" == argPartitionGPTType) //MSR DE94BBA4-06D1-4D40-A16A-BFD50179D6AC
            {
                return true;
            }

            return false;

        }

        private static bool isVolumeOS(uint argDiskNumber, uint argPartitionNumber, string argPartitionGPTType, MSFT_PartitionToVolume.PartitionToVolumeCollection argParToVols)
        {
            //get the volume info which belongs to the given partition
            var vol = GetVolumeOfPartition(argDiskNumber, argPartitionNumber, argParToVols);

            if (vol == null)
            {
                return false;
            }

            if (vol.FileSystemLabel.ToUpper() == ReservedPartitionNames.OS && "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7" == argPartitionGPTType) //OS EBD0A0A2-B9E5-4433-87C0-68B6B72699C7
            {
                return true;
            }

            return false;

        }

        private static bool isVolumeWinreTools(uint argDiskNumber, uint argPartitionNumber, string argPartitionGPTType, MSFT_PartitionToVolume.PartitionToVolumeCollection argParToVols)
        {
            //get the volume info which belongs to the given partition
            var vol = GetVolumeOfPartition(argDiskNumber, argPartitionNumber, argParToVols);

            if (vol == null)
            {
                return false;
            }

            if (vol.FileSystemLabel.ToUpper() == ReservedPartitionNames.WINRETOOLS && "DE94BBA4-06D1-4D40-A16A-BFD50179D6AC" == argPartitionGPTType) //WinReTools DE94BBA4-06D1-4D40-A16A-BFD50179D6AC
            {
                return true;
            }

            return false;

        }

        /// <summary>
        /// Collects the drive letters of partitions whose GptType matches the basic data GUID
        /// through Utils.CompareGuids and whose DriveLetter is a real letter. Each letter is
        /// returned as a one-character string, for example "D".
        /// </summary>
        private static List<string> GetAllPrimaryPartitionLetters()
        {
            List<string> letters = new List<string>();
            MSFT_PARTITION.PARTITIONCollection parts = MSFT_PARTITION.GetInstances();
            foreach(MSFT_PARTITION part in parts)
            {
                // Only basic data partitions with a drive letter are collected.
                if(Utils.CompareGuids(part.GptType, "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7") && Char.IsLetter(part.DriveLetter))
                {
                    letters.Add(part.DriveLetter.ToString());
                }
            }
            return letters;
        }
    }
}
