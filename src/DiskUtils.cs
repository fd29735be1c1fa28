/*
 * Finds and describes the machine's disks through WMI storage classes. GetDiskMOMap pairs each
 * MSFT_PHYSICALDISK with a logical disk record and builds one object per pair. GetAllDisksAsync
 * runs it on a pool thread and sorts the result by disk number, and GetPrimaryDisk picks a target
 * disk from such a list. The other helpers look up one disk's sizes or number by scanning WMI
 * instances, and clearing goes through a native call or through diskpart.
 */
using TorritixExcaliburShareWinRE;
using Microsoft.WMI.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace diskmgmt
{
    public class DiskUtils
    {
        public static List<Disk> GetAllDisks()
        {
            // Blocks the calling thread until enumeration finishes, and an exception from it
            // surfaces wrapped in an AggregateException.
            return GetAllDisksAsync().Result;
        }

        public static bool ClearDisk(int diskNumber)
        {
            try
            {
                // Any exception from the native call is logged by its message only and reported as
                // false.
                return NativeWrapper.CommonNativeAPI.CleanDisk((ushort)diskNumber);
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// A null or empty list gives null. A single disk is returned only if it is internal and at
        /// least argDesiredSize bytes. With several disks, the first eligible disk in list order
        /// that has a recovery partition wins, and a null list of recovery partitions counts as
        /// none.
        /// </summary>
        public static Disk GetPrimaryDisk(List<Disk> argDisks, long argDesiredSize)
        {
            if (argDisks == null)
            {
                return null;
            }

            if (argDisks.Count == 0)
            {
                return null;
            }

            if (argDisks.Count == 1)
            {
                if (argDisks[0].IsInternalDisk)
                {
                    if ((long)argDisks[0].Size >= argDesiredSize)
                    {
                        return argDisks[0];
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }

            //Prefer a disk that already has a recovery partition
            Disk bestDisk = argDisks?.FirstOrDefault(aDisk => aDisk.Size >= (ulong)argDesiredSize && aDisk.IsInternalDisk
                && PartitionUtils.GetSpecialPartitionNumbers(aDisk.Number, PartitionType.RECOVERY)?.Count > 0);

            // Otherwise eligible disks are ordered SSD first, then by ascending size. For 200 GB
            // wanted and internal disks of HDD 500 GB, SSD 1 TB and SSD 256 GB, the 256 GB SSD is
            // chosen; null means no disk is large enough.
            if (bestDisk == null)
            {
                bestDisk = argDisks?.Where(aDisk => aDisk.Size >= (ulong)argDesiredSize && aDisk.IsInternalDisk).OrderBy(aDisk => aDisk.Type == DiskType.SSD ? 0 : 1).ThenBy(aDisk => aDisk.Size).FirstOrDefault();
            }

            return bestDisk;
        }
        /// <summary>
        /// Return the free space size of current disk.
        /// </summary>
        public static ulong GetDiskFreeSizeInBytes(uint diskNumber)
        {
            // 0 is returned both for a number no MSFT_DISK has and for a fully allocated disk.
            MSFT_DISK.DISKCollection col = MSFT_DISK.GetInstances();
            foreach (MSFT_DISK item in col)
            {
                if (item.Number == diskNumber)
                {
                    return item.Size - item.AllocatedSize;
                }
            }
            return 0;
        }
        /// <summary>
        /// Returns 0 when no MSFT_DISK has that number.
        /// </summary>
        public static ulong GetDiskTotalSizeInBytes(uint diskNumber)
        {
            MSFT_DISK.DISKCollection col = MSFT_DISK.GetInstances();
            foreach (MSFT_DISK item in col)
            {
                if (item.Number == diskNumber)
                {
                    return item.Size;
                }
            }
            return 0;
        }
        /// <summary>
        /// T needs public constructors taking (MSFT_DISK, MSFT_PHYSICALDISK) and (Win32_Diskdrive,
        /// MSFT_PHYSICALDISK), as Disk has, and Activator picks one by argument types. Each
        /// physical disk yields at most one instance, and a disk that matches nothing is only
        /// logged.
        /// </summary>
        public static List<T> GetDiskMOMap<T>()
        {
            List<T> lstInstance = new List<T>();
            MSFT_DISK.DISKCollection colDisks = MSFT_DISK.GetInstances();
            LogWrapper.Logger.Info(string.Format("MSFT_DISK's got {0} items.", colDisks.Count));
            MSFT_PHYSICALDISK.PHYSICALDISKCollection colMSFTPhysicalDisks = MSFT_PHYSICALDISK.GetInstances();
            LogWrapper.Logger.Info(string.Format("MSFT_PHYSICALDISK's got {0} items.", colMSFTPhysicalDisks.Count));

            foreach (MSFT_PHYSICALDISK objPhysicalDiskItem in colMSFTPhysicalDisks)
            {
                // File-backed virtual disks skip the serial and media checks and are paired by
                // location instead. A blank PhysicalLocation matches no disk.
                if (objPhysicalDiskItem.BusType == (int)MSFT_DISK.BusTypeValues.FileBackedVirtual)
                {
                    MSFT_DISK matchedDisk = colDisks.Cast<MSFT_DISK>().Where(dsk => !string.IsNullOrWhiteSpace(objPhysicalDiskItem.PhysicalLocation) && dsk.Location == objPhysicalDiskItem.PhysicalLocation).FirstOrDefault();
                    if (matchedDisk == null)
                    {
                        LogWrapper.Logger.Info("Virtual disk with location " + objPhysicalDiskItem.PhysicalLocation + " doesn't have a matching Msft disk");
                        continue;
                    }
                    T instance = (T)Activator.CreateInstance(typeof(T), matchedDisk, objPhysicalDiskItem);
                    lstInstance.Add(instance);
                    LogWrapper.Logger.Info("System matched a disk with MSFT_DISK and MSFT_PhysicalDisk.");
                    continue;
                }

                // Other disks need a serial, HDD or SSD media and a bus other than USB. Anything
                // else is skipped without a log entry.
                if (string.IsNullOrWhiteSpace(objPhysicalDiskItem.SerialNumber))
                {
                    continue;
                }

                if ((objPhysicalDiskItem.MediaType != MSFT_PHYSICALDISK.MediaTypeValues.HDD) &&
                    (objPhysicalDiskItem.MediaType != MSFT_PHYSICALDISK.MediaTypeValues.SSD))
                {
                    continue;
                }

                if (objPhysicalDiskItem.BusType == (int)MSFT_DISK.BusTypeValues.USB)
                {
                    continue;
                }

                var stdSerialNumberWithoutSpace = objPhysicalDiskItem.SerialNumber?.Trim().ToUpper();
                LogWrapper.Logger.Info("System got a " + objPhysicalDiskItem.MediaType + ", whose serial number is " + stdSerialNumberWithoutSpace + ".");

                bool isMatched = false;

                // The first MSFT_DISK whose trimmed, upper-cased serial matches is used.
                foreach (MSFT_DISK objMSFTDiskItem in colDisks)
                {
                    if (string.IsNullOrWhiteSpace(objMSFTDiskItem.SerialNumber))
                    {
                        continue;
                    }

                    if (objMSFTDiskItem.SerialNumber?.Trim().ToUpper() == stdSerialNumberWithoutSpace)
                    {
                        T instance = (T)Activator.CreateInstance(typeof(T), objMSFTDiskItem, objPhysicalDiskItem);
                        lstInstance.Add(instance);
                        isMatched = true;
                        LogWrapper.Logger.Info("System matched a disk with MSFT_DISK and MSFT_PhysicalDisk.");
                        break;
                    }
                }

                // Win32_Diskdrive is queried only when no MSFT_DISK matched, once for each such
                // disk, and its first serial match is used.
                if (!isMatched)
                {
                    LogWrapper.Logger.Info("System got a " + objPhysicalDiskItem.MediaType + ", which doesn't match any MSFT_DISK.");
                    foreach (Win32_Diskdrive win32DiskDriveItem in Win32_Diskdrive.GetInstances())
                    {
                        // Serials are compared trimmed and upper-cased, as above.
                        if (win32DiskDriveItem.SerialNumber?.Trim().ToUpper() == stdSerialNumberWithoutSpace)
                        {
                            T instance = (T)Activator.CreateInstance(typeof(T), win32DiskDriveItem, objPhysicalDiskItem);
                            lstInstance.Add(instance);
                            LogWrapper.Logger.Info("System matched a disk with Win32_DiskDrive and MSFT_PhysicalDisk.");
                            break;
                        }
                    }
                }
            }
            return lstInstance;
        }

        /// <summary>
        /// Compares the letter case-insensitively with each volume's drive letter. A return of -1
        /// means no volume has it.
        /// </summary>
        public static int GetDiskNumberByDriverLetter(char driverLetter)
        {
            MSFT_PartitionToVolume.PartitionToVolumeCollection col = MSFT_PartitionToVolume.GetInstances();
            foreach (MSFT_PartitionToVolume item in col)
            {
                MSFT_Volume vol = new MSFT_Volume(item.Volume);
                if (vol.DriveLetter.ToString().ToUpper() == driverLetter.ToString().ToUpper())
                {
                    MSFT_PARTITION partition = new MSFT_PARTITION(item.Partition);
                    return (int)partition.DiskNumber;
                }
            }
            return -1;
        }

        /// <summary>
        /// The result is ordered by ascending disk number.
        /// </summary>
        public static async Task<List<Disk>> GetAllDisksAsync()
        {
            List<Disk> diskList = new List<Disk>();
            await Task.Run(() =>
            {
                diskList = GetDiskMOMap<Disk>();
            });
            return diskList.OrderBy(e => e.Number).ToList();
        }


        /// <summary>
        /// Runs diskpart CLEAN instead of the native call ClearDisk uses, and returns true only
        /// when diskpart exits with 0.
        /// </summary>
        private static async Task<bool> CleanDisk(uint diskNumber)
        {
            return await DiskPart.CleanDisk(diskNumber);
        }
    }
}
