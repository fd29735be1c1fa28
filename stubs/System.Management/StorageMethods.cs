// Stand-in for the storage provider's methods: each works on the store (WmiStore.cs) and writes it
// back when it succeeds. Disks keep partitions from FirstUsableOffset to their size; any method
// not written here answers a non-zero ReturnValue, as an unsupported method does.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace System.Management
{
    internal class StorageMethods
    {
        internal const ulong FirstUsableOffset = 1048576;
        private const uint Success = 0;
        private const uint NotSupported = 1;
        private const uint Failed = 2;

        internal static ManagementBaseObject Invoke(string path, string methodName, ManagementBaseObject inParams)
        {
            WmiStore store = WmiStore.Load();
            JsonObject target = store.Find(path);
            Dictionary<string, object> outParams = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            uint result;
            switch (string.Format("{0}.{1}", target["__CLASS"], methodName).ToUpper())
            {
                case "MSFT_DISK.CREATEPARTITION":
                    result = CreatePartition(store, target, inParams, outParams);
                    break;
                case "MSFT_DISK.INITIALIZE":
                    result = Initialize(target, inParams);
                    break;
                case "MSFT_PARTITION.RESIZE":
                    result = Resize(store, target, inParams);
                    break;
                case "MSFT_VOLUME.FORMAT":
                    result = Format(target, inParams);
                    break;
                default:
                    result = NotSupported;
                    break;
            }
            if (result == Success)
            {
                store.Save();
            }
            outParams["ReturnValue"] = result;
            return new ManagementBaseObject("__PARAMETERS", outParams);
        }

        private static uint CreatePartition(WmiStore store, JsonObject disk, ManagementBaseObject inParams, Dictionary<string, object> outParams)
        {
            // Only Size, Offset and GptType are read here, so a zero Size fails; the storage
            // provider's CreatePartition also accepts UseMaximumSize, which takes the largest free
            // extent, and AssignDriveLetter, and this stub ignores both.
            ulong size = Convert.ToUInt64(inParams["Size"]);
            bool offsetGiven = inParams["Offset"] != null;
            ulong offset = Convert.ToUInt64(inParams["Offset"]);
            List<JsonObject> partitions = PartitionsOf(store, disk);
            // The first unallocated extent that holds the size, or the one that holds it at the
            // offset given.
            KeyValuePair<ulong, ulong> extent = FreeExtents(disk, partitions).FirstOrDefault(free => offsetGiven
                ? free.Key <= offset && offset + size <= free.Key + free.Value
                : free.Value >= size);
            if (size == 0 || extent.Value == 0)
            {
                return Failed;
            }
            if (!offsetGiven)
            {
                offset = extent.Key;
            }

            uint number = partitions.Count == 0 ? 1 : partitions.Max(part => (uint)part["PartitionNumber"]) + 1;
            string partitionId = string.Format("{0}-part{1}", disk["ObjectId"], number);
            string volumeId = string.Format("{0}-vol{1}", disk["ObjectId"], number);
            string ns = @"root\Microsoft\Windows\Storage:";
            JsonObject partition = new JsonObject
            {
                ["__CLASS"] = "MSFT_Partition",
                ["__PATH"] = string.Format("{0}MSFT_Partition.ObjectId=\"{1}\"", ns, partitionId),
                ["ObjectId"] = partitionId,
                ["DiskNumber"] = (uint)disk["Number"],
                ["PartitionNumber"] = number,
                ["DriveLetter"] = "",
                ["Offset"] = offset,
                ["Size"] = size,
                ["GptType"] = Convert.ToString(inParams["GptType"]).ToLower(),
                ["Guid"] = Guid.NewGuid().ToString("B"),
                ["IsBoot"] = false
            };
            JsonObject next = partitions.FirstOrDefault(part => (ulong)part["Offset"] > offset);
            store.Instances.Insert(next == null ? store.Instances.Count : store.Instances.IndexOf(next), partition);
            JsonObject volume = new JsonObject
            {
                ["__CLASS"] = "MSFT_Volume",
                ["__PATH"] = string.Format("{0}MSFT_Volume.ObjectId=\"{1}\"", ns, volumeId),
                ["ObjectId"] = volumeId,
                ["DriveLetter"] = "",
                ["FileSystem"] = "",
                ["FileSystemLabel"] = "",
                ["Size"] = size,
                ["SizeRemaining"] = 0UL
            };
            store.Instances.Add(volume);
            store.Instances.Add(new JsonObject
            {
                ["__CLASS"] = "MSFT_PartitionToVolume",
                ["__PATH"] = string.Format("{0}MSFT_PartitionToVolume.Partition=\"{1}\",Volume=\"{2}\"", ns, partitionId, volumeId),
                ["Partition"] = (string)partition["__PATH"],
                ["Volume"] = (string)volume["__PATH"]
            });
            Refresh(store, disk);
            outParams["CreatedPartition"] = new ManagementBaseObject(ns + "MSFT_Partition", store.Read(partition));
            return Success;
        }

        private static uint Initialize(JsonObject disk, ManagementBaseObject inParams)
        {
            if ((ushort)disk["PartitionStyle"] != 0)
            {
                return Failed;
            }
            disk["PartitionStyle"] = Convert.ToUInt16(inParams["PartitionStyle"]);
            return Success;
        }

        /// <summary>
        /// Grows or shrinks the partition in place; it must end before the next partition, and its
        /// volume must keep room for what it holds.
        /// </summary>
        private static uint Resize(WmiStore store, JsonObject partition, ManagementBaseObject inParams)
        {
            ulong size = Convert.ToUInt64(inParams["Size"]);
            JsonObject disk = store.OfClass("MSFT_Disk").First(candidate => (uint)candidate["Number"] == (uint)partition["DiskNumber"]);
            JsonObject next = PartitionsOf(store, disk).FirstOrDefault(part => (ulong)part["Offset"] > (ulong)partition["Offset"]);
            ulong end = next == null ? (ulong)disk["Size"] : (ulong)next["Offset"];
            JsonObject volume = VolumeOf(store, partition);
            ulong used = volume == null ? 0 : (ulong)volume["Size"] - (ulong)volume["SizeRemaining"];
            if (size < used || (ulong)partition["Offset"] + size > end)
            {
                return Failed;
            }
            partition["Size"] = size;
            if (volume != null)
            {
                volume["Size"] = size;
                volume["SizeRemaining"] = size - used;
            }
            Refresh(store, disk);
            return Success;
        }

        /// <summary>
        /// Only FileSystem and FileSystemLabel are read and no FormattedVolume is returned, while
        /// the provider's Format takes further options and hands back the volume; the whole size is
        /// reported free here, though a real file system keeps some of it for its own structures.
        /// </summary>
        private static uint Format(JsonObject volume, ManagementBaseObject inParams)
        {
            volume["FileSystem"] = Convert.ToString(inParams["FileSystem"]);
            volume["FileSystemLabel"] = Convert.ToString(inParams["FileSystemLabel"]);
            volume["SizeRemaining"] = (ulong)volume["Size"];
            return Success;
        }

        private static List<JsonObject> PartitionsOf(WmiStore store, JsonObject disk)
        {
            return store.OfClass("MSFT_Partition").Where(part => (uint)part["DiskNumber"] == (uint)disk["Number"]).OrderBy(part => (ulong)part["Offset"]).ToList();
        }

        private static JsonObject VolumeOf(WmiStore store, JsonObject partition)
        {
            JsonObject link = store.OfClass("MSFT_PartitionToVolume").FirstOrDefault(candidate => string.Equals((string)candidate["Partition"], WmiStore.PathOf(partition), StringComparison.OrdinalIgnoreCase));
            return link == null ? null : store.Find((string)link["Volume"]);
        }

        /// <summary>
        /// The disk's unallocated extents as offset and length, in on-disk order.
        /// </summary>
        private static List<KeyValuePair<ulong, ulong>> FreeExtents(JsonObject disk, List<JsonObject> partitions)
        {
            List<KeyValuePair<ulong, ulong>> extents = new List<KeyValuePair<ulong, ulong>>();
            ulong cursor = FirstUsableOffset;
            foreach (JsonObject part in partitions)
            {
                if ((ulong)part["Offset"] > cursor)
                {
                    extents.Add(new KeyValuePair<ulong, ulong>(cursor, (ulong)part["Offset"] - cursor));
                }
                cursor = Math.Max(cursor, (ulong)part["Offset"] + (ulong)part["Size"]);
            }
            if ((ulong)disk["Size"] > cursor)
            {
                extents.Add(new KeyValuePair<ulong, ulong>(cursor, (ulong)disk["Size"] - cursor));
            }
            return extents;
        }

        /// <summary>
        /// Brings the disk's AllocatedSize, NumberOfPartitions and LargestFreeExtent in line with
        /// its partitions.
        /// </summary>
        private static void Refresh(WmiStore store, JsonObject disk)
        {
            List<JsonObject> partitions = PartitionsOf(store, disk);
            disk["AllocatedSize"] = partitions.Aggregate(0UL, (sum, part) => sum + (ulong)part["Size"]);
            disk["NumberOfPartitions"] = (uint)partitions.Count;
            disk["LargestFreeExtent"] = FreeExtents(disk, partitions).Select(free => free.Value).DefaultIfEmpty(0UL).Max();
        }
    }
}
