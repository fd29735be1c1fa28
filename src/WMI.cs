/*
 * Wraps the Windows storage WMI namespace to list disks, physical disks, partitions and
 * partition-to-volume links, and to run disk operations such as initialize, clear, create, delete,
 * resize, format, label, access paths, attributes and online. Enumerations connect the shared
 * MSFT_SCOPE, list class instances with the shared GETOPTION, and rebuild each instance as a
 * ManagementObject bound to its path. Operation methods first check the object's WMI class with
 * IsValidManagementObject, then call GetMethodParameters and InvokeMethod inside a thread-pool
 * task, and count only ReturnValue 0 as success. Failures are logged and come back as false, null
 * or partial collections instead of exceptions.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace diskmgmt {

    /// <summary>
    /// Has only static members; the scopes and get options are shared by every call, and there is
    /// no instance state.
    /// </summary>
    internal class WMI
    {
        /// <summary>
        /// Session of Storage/msft wmi classes
        /// </summary>
        private static ManagementScope MSFT_SCOPE = new ManagementScope(MSFT_NAMESPACE);
        /// <summary>
        /// Session of virtualization wmi classes
        /// </summary>
        private static ManagementScope MSVM_SCOPE = new ManagementScope(MSVM_NAMESPACE);
        /// <summary>
        /// GETOPTION for wmi object's GET action
        /// </summary>
        private static ObjectGetOptions GETOPTION = new ObjectGetOptions(null, TimeSpan.FromSeconds(60), false);

        #region Constant
        /// <summary>
        /// Both paths address the local machine through \\.\; the storage path serves every
        /// enumeration and method below, and the virtualization path only initializes MSVM_SCOPE.
        /// </summary>
        private const string MSFT_NAMESPACE = @"\\.\root\microsoft\windows\storage";
        private const string MSVM_NAMESPACE = @"\\.\root\virtualization";

        /// <summary>
        /// IsValidManagementObject compares these names ignoring case, so MSFT_PARTITION matches
        /// objects whose class is reported as MSFT_Partition.
        /// </summary>
        private const string MSFT_PARTITION_CLASS_NAME = @"MSFT_PARTITION";
        private const string MSFT_PARTITIONTOVOLUME_CLASS_NAME = @"MSFT_PartitionToVolume";
        private const string MSFT_DISK_CLASS_NAME = @"MSFT_DISK";
        private const string MSFT_PHYSICAL_DISK_CLASS_NAME = @"MSFT_PhysicalDisk";
        private const string MSFT_VOLUME_CLASS_NAME = @"MSFT_Volume";
        private const string MSVM_IMAGEMANAGEMENTSERVICE_CLASS_NAME = @"MSVM_IMAGEMANAGEMENTSERVICE";

        private const string UNIQUE_ID_PROPER = "UniqueId";
        /// <summary>
        /// GetDiskMOMap pairs each MSFT_Disk with an MSFT_PhysicalDisk by comparing this property
        /// on both classes.
        /// </summary>
        private const string SERIAL_NUMBER = "SerialNumber";
        #endregion

        #region MSFT
        /// <summary>
        /// Get all storage partitions
        /// </summary>
        /// <returns></returns>
        internal static List<ManagementObject> GetAllPartitions()
        {
            List<ManagementObject> parts = new List<ManagementObject>();
            try
            {
                // Connects the shared scope, though the ManagementClass on the next line is built
                // from the namespace path string rather than from this scope.
                MSFT_SCOPE.Connect();
                var instances = new ManagementClass(MSFT_NAMESPACE, MSFT_PARTITION_CLASS_NAME, GETOPTION).GetInstances();
                foreach (var instance in instances)
                {
                    // ToString() of an enumerated instance is its WMI path, so the new
                    // ManagementObject is bound to that path, reads its properties from the
                    // provider when they are first accessed, and can invoke methods.
                    parts.Add(new ManagementObject(instance.ToString()));
                }
            }
            catch (Exception ex)
            {
                // A failure partway through is logged and the list keeps whatever was added before
                // it, possibly nothing; the exception never reaches the caller.
                LogWrapper.Logger.Error(string.Format("WMI GetAllPartitions Exception: {0}", ex.ToString()));
            }

            return parts;
        }

        /// <summary>
        /// Get the MSFT_Partition to MSFT_Volume map
        /// </summary>
        /// <returns></returns>
        internal static Dictionary<ManagementObject, ManagementObject> GetPartitionToVolume()
        {
            Dictionary<ManagementObject, ManagementObject> pToV = new Dictionary<ManagementObject, ManagementObject>();
            try
            {
                MSFT_SCOPE.Connect();
                var instances = new ManagementClass(MSFT_NAMESPACE, MSFT_PARTITIONTOVOLUME_CLASS_NAME, GETOPTION).GetInstances();
                foreach (ManagementBaseObject instance in instances)
                {
                    // Partition and Volume on the association hold object paths, so each side is
                    // rebuilt as a path-bound object, the same way GetAllPartitions does.
                    ManagementObject part = new ManagementObject(instance["Partition"].ToString());
                    ManagementObject vol = new ManagementObject(instance["Volume"].ToString());

                    // Keys are freshly built objects, so callers such as CreatePartition find
                    // entries by comparing ToString() paths; an Add that throws ends the loop, and
                    // the map built so far is returned.
                    pToV.Add(part, vol);
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error(string.Format("WMI GetPartitionToVolume Exception: {0}", ex.ToString()));
            }

            return pToV;
        }

        /// <summary>
        /// Get the disk index that match the guid or model
        /// </summary>
        /// <param name="guidorModel"></param>
        /// <returns></returns>
        internal static int GetDiskIndex(string guidorModel)
        {
            // A missing disk turns the ?. chain into null and ?? substitutes -1, so the caller
            // gets -1; a disk whose Number is 2 yields 2 through Convert.ToInt32.
            return Convert.ToInt32(GetDisk(guidorModel)?["Number"] ?? -1);
        }

        /// <summary>
        /// Get all MSFT_Disks
        /// </summary>
        /// <returns></returns>
        internal static List<ManagementObject> GetAllDisks()
        {
            // Each call runs a fresh enumeration; nothing is cached between calls.
            return GetDiskMO(MSFT_DISK_CLASS_NAME);
        }

        /// <summary>
        /// Get mapping from MSFT_Disk to MSFT_PhysicalDisk
        /// </summary>
        /// <returns></returns>
        internal static Dictionary<ManagementObject, ManagementObject> GetDiskMOMap()
        {
            // Both lists are enumerated again on every call; the map holds only MSFT_Disk objects
            // that have a non-empty serial number and a physical disk with the same serial.
            var msft_disks = GetDiskMO(MSFT_DISK_CLASS_NAME);
            var msft_phys_disks = GetDiskMO(MSFT_PHYSICAL_DISK_CLASS_NAME);

            if (msft_disks == null || msft_phys_disks == null)
                return null;

            var disk_diskPhys_map = new Dictionary<ManagementObject, ManagementObject>();
            foreach (var msftDisk in msft_disks)
            {
                // Serials are trimmed and uppercased, so " ab12 " and "AB12" count as equal; a
                // disk reporting no serial is left out of the map.
                var sn = msftDisk[SERIAL_NUMBER]?.ToString().Trim().ToUpper();
                if (string.IsNullOrEmpty(sn))
                    continue;

                ManagementObject diskPhys = null;
                // Linear scan for each disk that reads every physical disk's serial again; the
                // first physical disk with a matching serial wins.
                foreach (var msftPD in msft_phys_disks)
                {
                    var pSn = msftPD[SERIAL_NUMBER]?.ToString().Trim().ToUpper();
                    if (!string.IsNullOrEmpty(pSn) &&
                        string.Compare(sn, pSn, true) == 0)
                    {
                        diskPhys = msftPD;
                        break;
                    }
                }

                // Unmatched disks are skipped rather than mapped to null, so GetDiskMOPair cannot
                // find them.
                if (diskPhys != null)
                    disk_diskPhys_map.Add(msftDisk, diskPhys);
            }

            return disk_diskPhys_map;
        }

        /// <summary>
        /// Get MSFT_Disk or MSFT_PhyiscalDisk
        /// </summary>
        /// <param name="className"></param>
        /// <returns></returns>
        private static List<ManagementObject> GetDiskMO(string className)
        {
            List<ManagementObject> disks = new List<ManagementObject>();
            try
            {
                MSFT_SCOPE.Connect();
                var instances = new ManagementClass(MSFT_NAMESPACE, className, GETOPTION).GetInstances();
                foreach (var instance in instances)
                {
                    // Same path rebinding as GetAllPartitions; className selects MSFT_Disk or
                    // MSFT_PhysicalDisk.
                    disks.Add(new ManagementObject(instance.ToString()));
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and the partial or empty list is returned; the result is never
                // null.
                LogWrapper.Logger.Error(string.Format("WMI GetDiskMO Exception: {0}", ex.ToString()));
            }

            return disks;
        }

        /// <summary>
        /// Get the disk mo with guidorModel
        /// </summary>
        /// <param name="guidorModel"></param>
        /// <returns></returns>
        private static ManagementObject GetDisk(string guidorModel)
        {
            var disks = GetAllDisks();
            if (disks == null)
                return null;

            // Returns the first disk whose Guid or Model equals the argument, ignoring case, so of
            // two disks with the same model the one enumerated first wins; a null argument matches
            // the first disk whose Guid or Model is null.
            return disks.FirstOrDefault(el => string.Equals(el["Guid"]?.ToString(), guidorModel, StringComparison.OrdinalIgnoreCase)
            || string.Equals(el["Model"]?.ToString(), guidorModel, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Get the matched disk mo
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        internal static ManagementObject GetDisk(uint index)
        {
            var disks = GetAllDisks();
            if (disks == null)
                return null;

            // Number is compared as text, so index 3 matches a disk whose Number renders as "3";
            // no match gives null.
            return disks.FirstOrDefault(el => string.Equals(el["Number"]?.ToString(), index.ToString(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Get the matched diskMOPair
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        internal static KeyValuePair<ManagementObject, ManagementObject> GetDiskMOPair(uint index)
        {
            var map = GetDiskMOMap();
            // If no paired disk has that Number, FirstOrDefault yields a pair whose Key and Value
            // are both null; disks missing from GetDiskMOMap are never returned.
            return map.FirstOrDefault(
                    el => string.Equals(el.Key["Number"]?.ToString(), index.ToString(), StringComparison.OrdinalIgnoreCase)
                );
        }

        /// <summary>
        /// Format the partition
        /// </summary>
        /// <param name="volumeObj"></param>
        /// <param name="label"></param>
        /// <param name="fs"></param>
        /// <param name="quickFormat"></param>
        /// <returns></returns>
        internal static async System.Threading.Tasks.Task<bool> FormatPartition(ManagementObject volumeObj, string label, FileSystem fs, bool quickFormat)
        {
            bool ret = false;
            // A null object or one that is not an MSFT_Volume is rejected before any WMI traffic,
            // and the result stays false.
            if (!IsValidManagementObject(volumeObj, MSFT_VOLUME_CLASS_NAME))
                return ret;

            if (fs == FileSystem.Unknown)
            {
                LogWrapper.Logger.Warn("WMI FormatPartition - Unknown FileSystem");
                return ret;
            }

            // The blocking WMI call runs on a thread-pool task; ret is captured by the lambda and
            // read after the await, so the value returned is the call's outcome.
            await System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    using (ManagementBaseObject inParams = volumeObj.GetMethodParameters("Format"))
                    {
                        // The enum name is the string sent, so FileSystem.NTFS becomes "NTFS";
                        // Full is the inverse of quickFormat, so quickFormat true sends Full
                        // false.
                        inParams["FileSystem"] = fs.ToString();
                        inParams["FileSystemLabel"] = label;
                        inParams["Full"] = !quickFormat;

                        using (ManagementBaseObject outParams = volumeObj.InvokeMethod("Format", inParams, null))
                        {
                            // ReturnValue is unboxed as uint; only 0 counts as success, and a
                            // failed unboxing or call goes to the catch with ret still false.
                            uint result = (uint) outParams["ReturnValue"];
                            ret = result == 0;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogWrapper.Logger.Error(string.Format("WMI InvokeMethod Format Exception: {0}", ex.ToString()));
                }
            });

            return ret;
        }

        /// <summary>
        /// Resize the partion
        /// </summary>
        /// <param name="partitionObj"></param>
        /// <param name="sizeInBytes"></param>
        /// <returns></returns>
        internal static async System.Threading.Tasks.Task<bool> ResizePartition(ManagementObject partitionObj, ulong sizeInBytes)
        {
            bool ret = false;
            if (!IsValidManagementObject(partitionObj, MSFT_PARTITION_CLASS_NAME))
                return ret;

            // Don't resize it if the target size not in the supported range
            var sizes = await GetPartitionSupportedSize(partitionObj);
            // Bounds are inclusive: with Min 1 GiB and Max 10 GiB, a request of 5 GiB or exactly
            // 10 GiB proceeds, while 12 GiB returns false without calling Resize; a null result
            // from a failed size query also stops here.
            if (sizes == null || sizes.Max < sizeInBytes || sizes.Min > sizeInBytes)
                return ret;
            
            await System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    using (ManagementBaseObject inParams = partitionObj.GetMethodParameters("Resize"))
                    {
                            inParams["Size"] = sizeInBytes;

                        using (ManagementBaseObject outParams = partitionObj.InvokeMethod("Resize", inParams, null))
                        {
                            uint result = (uint) outParams["ReturnValue"];
                            ret = result == 0;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogWrapper.Logger.Error(string.Format("WMI InvokeMethod Resize Exception: {0}", ex.ToString()));
                }
            });

            return ret;
        }

        /// <summary>
        /// Create a new paritition
        /// </summary>
        /// <param name="diskObj"></param>
        /// <param name="sizeInBytes"></param>
        /// <param name="offsetInBytes"></param>
        /// <returns></returns>
        internal static async System.Threading.Tasks.Task<Partition> CreatePartition(ManagementObject diskObj, ulong sizeInBytes,
            string gptType = "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7", ulong offsetInBytes = 0)
        {
            LogWrapper.Logger.Info($"Start to create partition with size {sizeInBytes}.");
            Partition partition = null;
            if (!IsValidManagementObject(diskObj, MSFT_DISK_CLASS_NAME))
            {
                LogWrapper.Logger.Error($"Create partition failed. Class name doesn't match the {MSFT_DISK_CLASS_NAME}");
                return partition;
            }

            // check free space
            var largestFreeExtent = (ulong)diskObj["LargestFreeExtent"];
            
            // if LargestFreeExtent == 0, it means the disk has partitions 
            // now we give the alternative way to check partition.
            if (largestFreeExtent == 0)
            {
                // Fallback total of free bytes, Size minus AllocatedSize, so 100 GB minus 60 GB
                // gives 40 GB; this adds up free space instead of measuring a single extent.
                LogWrapper.Logger.Warn($"Cannot get the disk's LargestFreeExtent size, now try to use the alternative way: diskSize({diskObj["Size"]}) - AllocatedSize({diskObj["AllocatedSize"]}).");
                largestFreeExtent = (ulong)diskObj["Size"] - (ulong)diskObj["AllocatedSize"];
                // if LargestFreeExtent == 0 still. it means the disk no free space
                if (largestFreeExtent == 0)
                {
                    LogWrapper.Logger.Error($"Create partition failed. There is no free space on the destination partition.");
                    return partition;
                }
            }

            LogWrapper.Logger.Info($"Get the disk free space size is {largestFreeExtent}.");
            // A request larger than the free value fails before any WMI call; a request equal to
            // it passes.
            if (sizeInBytes > largestFreeExtent)
            {
                LogWrapper.Logger.Error($"Create partition failed. Free space {largestFreeExtent} is less than the desired space {sizeInBytes}.");
                return partition;
            }

            // a new created partition must be GPT disk
            var partitionStyleId = (ushort)diskObj["PartitionStyle"];
            // The stored style is unboxed to ushort and compared with PartitionStyle.GPT (2); MBR
            // (1) and uninitialized (0) disks are refused, so an uninitialized disk needs InitDisk
            // with its default style before this succeeds.
            if (partitionStyleId != (ushort)PartitionStyle.GPT)
            {
                LogWrapper.Logger.Error($"Create partition failed. Target disk (style id = {partitionStyleId}) is not a type of GPT style.");
                return partition;
            }

            await System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    using (ManagementBaseObject inParams = diskObj.GetMethodParameters("CreatePartition"))
                    {
                        inParams["Size"] = sizeInBytes;
                        inParams["AssignDriveLetter"] = false;
                        // Braces are added here, so callers pass the GUID without them; a braced
                        // argument would be sent with doubled braces.
                        inParams["GptType"] = $"{{{gptType}}}";

                        // An offset of 0 leaves Offset unset so the service places the partition;
                        // any nonzero offset is sent as given.
                        if (offsetInBytes > 0) 
                        { 
                            inParams["Offset"] = offsetInBytes; 
                        }

                        using (ManagementBaseObject outParams = diskObj.InvokeMethod("CreatePartition", inParams, null))
                        {
                            uint result = (uint)outParams["ReturnValue"];
                            
                            if (result == 0)
                            {
                                // CreatedPartition comes back as an embedded ManagementBaseObject,
                                // so all partitions are enumerated again and matched by ObjectId
                                // to get a path-bound ManagementObject that the validating methods
                                // accept.
                                var parts = GetAllPartitions();
                                using (var rawObj = (ManagementBaseObject)outParams["CreatedPartition"])
                                {
                                    var part = parts.FirstOrDefault(aPart => string.Equals(aPart["ObjectId"].ToString(), rawObj["ObjectId"].ToString(), StringComparison.OrdinalIgnoreCase));
                                    if (part != null)
                                    {
                                        // The volume is found by comparing partition paths as
                                        // text; a partition with no volume yields a default pair,
                                        // so the Partition receives a null volume object.
                                        var partMOPair = GetPartitionToVolume().FirstOrDefault((el) => string.Equals(el.Key.ToString(), part.ToString(), StringComparison.OrdinalIgnoreCase));
                                        // Values not read from the partition here are passed as
                                        // empty strings or -1, numeric properties fall back to -1
                                        // when null, and GptType is read for two separate
                                        // parameters.
                                        partition = new Partition(Convert.ToBoolean(part?["IsBoot"] ?? false),
                                            Convert.ToInt32(part?["DiskNumber"] ?? -1),
                                            "", "", -1,
                                            part?["GptType"].ToString() ?? "",
                                            "",
                                            Convert.ToInt64(part?["Offset"] ?? -1),
                                            Convert.ToInt32(part?["PartitionNumber"] ?? -1),
                                            Convert.ToInt64(part?["Size"] ?? -1),
                                            part?["GptType"].ToString() ?? "",
                                            part, partMOPair.Value);
                                    }
                                    else
                                    {
                                        LogWrapper.Logger.Error($"The partition object is null when create it.");
                                    }
                                }
                            }
                            else
                            {
                                LogWrapper.Logger.Error($"The return value of CreatePartition is {result}. It should be 0");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogWrapper.Logger.Error($"WMI InvokeMethod CreatePartition Exception: {ex.ToString()}");
                }
            });

            // partition stays null on every failure path: wrong class, no free space, size too
            // large, non-GPT style, nonzero return, no matching ObjectId, or an exception.
            return partition;
        }

        /// <summary>
        /// Delete the target partition
        /// </summary>
        /// <param name="partitionObj"></param>
        /// <returns></returns>
        internal static async System.Threading.Tasks.Task<bool> DeletePartition(ManagementObject partitionObj)
        {
            bool ret = false;
            if (!IsValidManagementObject(partitionObj, MSFT_PARTITION_CLASS_NAME))
                return ret;

            await System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // DeleteObject takes no input parameters, so null is passed in place of a
                    // parameter object.
                    using (ManagementBaseObject outParams = partitionObj.InvokeMethod("DeleteObject", null, null))
                    {
                        uint result = (uint)outParams["ReturnValue"];
                        ret = result == 0;
                    }
                }
                catch (Exception ex)
                {
                    LogWrapper.Logger.Error(string.Format("WMI InvokeMethod DeleteObject Exception: {0}", ex.ToString()));
                }
            });

            return ret;
        }

        /// <summary>
        /// Assign drive letter to specific partition
        /// </summary>
        /// <param name="partitionObj"></param>
        /// <param name="letter"></param>
        /// <returns></returns>
        internal static async System.Threading.Tasks.Task<bool> AssignDriveLetter(ManagementObject partitionObj, string letter)
        {
            bool ret = false;
            if (!IsValidManagementObject(partitionObj, MSFT_PARTITION_CLASS_NAME))
                return ret;

            await System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    using (ManagementBaseObject inParams = partitionObj.GetMethodParameters("AddAccessPath"))
                    {
                        // A blank letter returns from the lambda before the call, leaving ret
                        // false with no log entry.
                        if (string.IsNullOrWhiteSpace(letter))
                            return;

                        // Only a single bare letter passes because the check appends the colon
                        // itself: "E" becomes "E:", while "E:" becomes "E::" and is rejected,
                        // again with no log entry.
                        if (IsValidDriveLetter(letter))
                        {
                            // The service takes a drive letter access path as "X:".
                            inParams["AccessPath"] = string.Format(@"{0}:", letter);
                        }
                        else
                        {
                            return;
                        }

                        using (ManagementBaseObject outParams = partitionObj.InvokeMethod("AddAccessPath", inParams, null))
                        {
                            uint result = (uint)outParams["ReturnValue"];
                            ret = result == 0;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogWrapper.Logger.Error(string.Format("WMI InvokeMethod AddAccessPath Exception: {0}", ex.ToString()));
                }
            });

            return ret;
        }

        /// <summary>
        /// Mount the partion with specific path
        /// </summary>
        /// <param name="partitionObj">partition wmi object</param>
        /// <param name="mountPath"> target path to mount to</param>
        /// <returns></returns>
        internal static async System.Threading.Tasks.Task<bool> MountPartition(ManagementObject partitionObj, string mountPath)
        {
            bool ret = false;
            if (!IsValidManagementObject(partitionObj, MSFT_PARTITION_CLASS_NAME))
                return ret;

            await System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    using (ManagementBaseObject inParams = partitionObj.GetMethodParameters("AddAccessPath"))
                    {
                        // check if the dir is on a valid partition
                        if (IsPathOnNTFSVolume(mountPath))
                        {
                            // mountPath is sent unchanged; the check above only requires that the
                            // directory exists.
                            inParams["AccessPath"] = mountPath;
                        }
                        else
                        {
                            // A missing directory ends the task with ret false and nothing logged.
                            return;
                        }
                        using (ManagementBaseObject outParams = partitionObj.InvokeMethod("AddAccessPath", inParams, null))
                        {
                            uint result = (uint)outParams["ReturnValue"];
                            ret = result == 0;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogWrapper.Logger.Error(string.Format("WMI InvokeMethod AddAccessPath Exception: {0}", ex.ToString()));
                }
            });

            return ret;
        }

        /// <summary>
        /// UnMount the partition with the specific path
        /// </summary>
        /// <param name="partitionObj"></param>
        /// <param name="letterOrPath"></param>
        /// <returns></returns>
        internal static async System.Threading.Tasks.Task<bool> UnMountPartition(ManagementObject partitionObj, string letterOrPath)
        {
            bool ret = false;
            // A blank path is refused before the object is even validated.
            if (string.IsNullOrWhiteSpace(letterOrPath))
                return false;

            if (!IsValidManagementObject(partitionObj, MSFT_PARTITION_CLASS_NAME))
                return ret;

            await System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    using (ManagementBaseObject inParams = partitionObj.GetMethodParameters("RemoveAccessPath"))
                    {
                        // Unlike AssignDriveLetter, no colon is appended; the string is sent
                        // exactly as given.
                        inParams["AccessPath"] = letterOrPath;
                        using (ManagementBaseObject outParams = partitionObj.InvokeMethod("RemoveAccessPath", inParams, null))
                        {
                            uint result = (uint)outParams["ReturnValue"];
                            ret = result == 0;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogWrapper.Logger.Error(string.Format("WMI InvokeMethod RemoveAccessPath Exception: {0}", ex.ToString()));
                }
            });

            return ret;
        }

        /// <summary>
        /// Clear disk 
        /// </summary>
        /// <param name="diskObj"></param>
        internal static async System.Threading.Tasks.Task<bool> ClearDisk(ManagementObject diskObj)
        {
            bool ret = false;
            if (!IsValidManagementObject(diskObj, MSFT_DISK_CLASS_NAME))
                return ret;

            await System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    using (ManagementBaseObject inParams = diskObj.GetMethodParameters("Clear"))
                    {
                        // All three flags are set, so the call removes data and OEM partitions and
                        // zeroes the whole disk; the task, and therefore the await, lasts as long
                        // as that takes.
                        inParams["RemoveData"] = true;
                        inParams["RemoveOEM"] = true;
                        inParams["ZeroOutEntireDisk"] = true;

                        using (ManagementBaseObject outParams = diskObj.InvokeMethod("Clear", inParams, null))
                        {
                            uint result = (uint)outParams["ReturnValue"];
                            ret = result == 0;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogWrapper.Logger.Error(string.Format("WMI InvokeMethod Clear Exception: {0}", ex.ToString()));
                }
            });

            return ret;
        }

        /// <summary>
        /// Set the file system label of the volume
        /// </summary>
        /// <param name="volumeObj"></param>
        internal static async System.Threading.Tasks.Task<bool> SetFileSystemLabel(ManagementObject volumeObj, string label)
        {
            if (!IsValidManagementObject(volumeObj, MSFT_VOLUME_CLASS_NAME))
                return false;

            bool ret = false;
            await System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    using (ManagementBaseObject inParams = volumeObj.GetMethodParameters("SetFileSystemLabel"))
                    {
                        // The label is passed through without any check, so null or empty strings
                        // reach the service as they are.
                        inParams["FileSystemLabel"] = label;                        
                        using (ManagementBaseObject outParams = volumeObj.InvokeMethod("SetFileSystemLabel", inParams, null))
                        {
                            uint result = (uint)outParams["ReturnValue"];
                            ret = (result == 0);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogWrapper.Logger.Error(string.Format("WMI InvokeMethod SetFileSystemLabel Exception: {0}", ex.ToString()));
                }
            });

            return ret;
        }

        internal static async System.Threading.Tasks.Task<bool> SetPartitionAttributes(ManagementObject partitionObj, bool isReadOnly, bool noDefaultDriveLetter, bool isActive, bool isHidden)
        {
            if (!IsValidManagementObject(partitionObj, MSFT_PARTITION_CLASS_NAME))
                return false;

            bool ret = false;
            await System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    using (ManagementBaseObject inParams = partitionObj.GetMethodParameters("SetAttributes"))
                    {
                        // All four attributes are always sent, so a caller changing one must pass
                        // the current values for the other three.
                        inParams["IsReadOnly"] = isReadOnly;
                        inParams["NoDefaultDriveLetter"] = noDefaultDriveLetter;
                        inParams["IsActive"] = isActive;
                        inParams["IsHidden"] = isHidden;

                        using (ManagementBaseObject outParams = partitionObj.InvokeMethod("SetAttributes", inParams, null))
                        {
                            uint result = (uint)outParams["ReturnValue"];
                            ret = (result == 0);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogWrapper.Logger.Error(string.Format("WMI InvokeMethod SetAttributes Exception: {0}", ex.ToString()));
                }
            });

            return ret;
        }

        /// <summary>
        /// Returns null for a wrong class, a nonzero return or an exception, and otherwise the
        /// minimum and maximum sizes the service reports; ResizePartition checks requests against
        /// these.
        /// </summary>
        internal static async System.Threading.Tasks.Task<PartitionSupportedSize> GetPartitionSupportedSize(ManagementObject partitionObj)
        {
            PartitionSupportedSize sizes = null;
            if (!IsValidManagementObject(partitionObj, MSFT_PARTITION_CLASS_NAME))
                return sizes;

            await System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    using (ManagementBaseObject outParams = partitionObj.InvokeMethod("GetSupportedSize", null, null))
                    {
                        uint result = (uint)outParams["ReturnValue"];
                        if (result == 0)
                            sizes = new PartitionSupportedSize((ulong)outParams["SizeMin"], (ulong)outParams["SizeMax"]);
                    }
                }
                catch (Exception ex)
                {
                    LogWrapper.Logger.Error(string.Format("WMI InvokeMethod GetSupportedSize Exception: {0}", ex.ToString()));
                }
            });

            return sizes;
        }

        /// <summary>
        /// partStyle defaults to 2, PartitionStyle.GPT, and (ushort)PartitionStyle.MBR gives 1; the
        /// value is sent without being checked against the enum.
        /// </summary>
        internal static async System.Threading.Tasks.Task<bool> InitDisk(ManagementObject diskObj, ushort partStyle = (ushort)PartitionStyle.GPT)
        {
            bool ret = false;
            if (!IsValidManagementObject(diskObj, MSFT_DISK_CLASS_NAME))
                return ret;

            await System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    using (ManagementBaseObject inParams = diskObj.GetMethodParameters("Initialize"))
                    {
                        inParams["PartitionStyle"] = partStyle;

                        using (ManagementBaseObject outParams = diskObj.InvokeMethod("Initialize", inParams, null))
                        {
                            uint result = (uint)outParams["ReturnValue"];
                            ret = result == 0;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogWrapper.Logger.Error(string.Format("WMI InvokeMethod Initialize Exception: {0}", ex.ToString()));
                }
            });

            return ret;
        }

        /// <summary>
        /// Requires an MSFT_Partition, not a volume, and calls its parameterless Online method;
        /// success again means ReturnValue 0.
        /// </summary>
        internal static async System.Threading.Tasks.Task<bool> OnlineVolume(ManagementObject partitionObj)
        {
            bool ret = false;
            if (!IsValidManagementObject(partitionObj, MSFT_PARTITION_CLASS_NAME))
                return ret;

            await System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    using (ManagementBaseObject outParams = partitionObj.InvokeMethod("Online", null, null))
                    {
                        uint result = (uint)outParams["ReturnValue"];
                        ret = result == 0;
                    }
                }
                catch (Exception ex)
                {
                    LogWrapper.Logger.Error(string.Format("WMI InvokeMethod GetSupportedSize Exception: {0}", ex.ToString()));
                }
            });

            return ret;
        }
        #endregion

        /// <summary>
        /// Null objects and blank class names are invalid; otherwise the class name in the object's
        /// class path must equal className, ignoring case.
        /// </summary>
        private static bool IsValidManagementObject(ManagementObject obj, string className)
        {
            if (string.IsNullOrWhiteSpace(className) || obj == null)
                return false;

            return string.Equals(obj.ClassPath?.ClassName, className, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsValidDriveLetter(string letter)
        {
            // Because the colon is appended first, the input must be exactly one letter: "C" gives
            // "C:" of length 2, and anything longer fails the length test.
            string driveName = string.Format(@"{0}:", letter);
            // check if the drive name format is X:
            if ((driveName.Length != 2) || (driveName[1] != ':') || !char.IsLetter(driveName[0]))
            {
                return false;
            }

            return true;
        }

        private static bool IsPathOnNTFSVolume(string path)
        {
            // Only Directory.Exists is tested, so any existing directory returns true and the file
            // system of its volume is not examined.
            return System.IO.Directory.Exists(path);
        }
    }
}
