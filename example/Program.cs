/*
 * Prints every disk that DiskUtils.GetAllDisks returns, then every partition that
 * PartitionUtils.GetAllPartitions returns, one console line each. The two lists are fetched one
 * after the other and are not matched to each other here.
 */
using System;
using diskmgmt;

namespace example
{
    /// <summary>
    /// Lists the machine's disks and partitions.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            Console.WriteLine("Disks:");
            foreach (Disk disk in DiskUtils.GetAllDisks())
            {
                Console.WriteLine("  {0}: {1}, {2}, {3}, {4} bytes, {5}, volumes {6}", disk.Number, disk.Model, disk.Type, disk.BusType,
                    disk.Size, disk.PartitionStyle, string.Join(" ", disk.VolumeNames));
            }

            Console.WriteLine("Partitions:");
            foreach (Partition partition in PartitionUtils.GetAllPartitions())
            {
                // NUL characters are trimmed from the letter so that a partition whose letter is
                // held as "\0" prints an empty letter instead of a control character.
                Console.WriteLine("  disk {0} partition {1}: letter {2}, {3}, label {4}, {5} bytes", partition.DiskIndex, partition.PartitionIndex,
                    partition.DriveLetter.Trim('\0'), partition.FileSystem, partition.Label, partition.Size);
            }
        }
    }
}
