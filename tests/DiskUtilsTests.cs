/*
 * Runs DiskUtils against a fresh copy of the sample machine in each test: the disk listing and its
 * filters, per-disk volumes and free space, the choice of primary disk, clearing, size queries and
 * letter lookups. Several tests change one stored property with SetProperty and query again, since
 * the store is read afresh on each query, so an edit shows up without rebuilding anything.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace diskmgmt.Tests
{
    public class DiskUtilsTests : MachineTest
    {
        [Fact]
        public async Task GetAllDisks_ListsTheInternalDisksByNumber()
        {
            List<Disk> disks = DiskUtils.GetAllDisks();

            // E: sits on disk 2, yet the listing skips disk 2, the disk the partition tests treat
            // as external; the sync, async and map forms all agree on four disks.
            Assert.Equal(new uint[] { 0, 1, 3, 4 }, disks.Select(disk => disk.Number));
            Assert.Equal(new uint[] { 0, 1, 3, 4 }, (await DiskUtils.GetAllDisksAsync()).Select(disk => disk.Number));
            Assert.Equal(4, DiskUtils.GetDiskMOMap<Disk>().Count);
            Disk system = disks[0];
            Assert.Equal("NVMe SSD 256GB", system.Model);
            Assert.Equal(DiskType.SSD, system.Type);
            Assert.Equal(DiskBusType.NVMe, system.BusType);
            Assert.Equal(PartitionStyle.GPT, system.PartitionStyle);
            Assert.Equal(256 * GiB, system.Size);
        }

        [Fact]
        public void GetDiskMOMap_LeavesOutUsbUnserialedAndOtherMedia_MatchesVirtualByLocation_FallsBackToWin32()
        {
            List<Disk> disks = DiskUtils.GetAllDisks();
            Disk vhd = disks.Single(disk => disk.Number == 3);
            Assert.Equal(DiskBusType.FileBackedVirtual, vhd.BusType);
            Assert.Equal(DiskType.HDD, vhd.Type);
            Disk win32 = disks.Single(disk => disk.Number == 4);
            Assert.Equal("SATA SSD 512GB", win32.Model);
            Assert.Equal("S4X7NX0N700123", win32.SerialNumber);
            Assert.Equal(DiskType.SSD, win32.Type);
            Assert.Equal(DiskBusType.SATA, win32.BusType);
            // Expects disk 4's byte size less the 400 GiB its partitions take.
            Assert.Equal(512110190592 - 400 * GiB, win32.UnallocatedSizeInBytes);

            // Each edit drops one disk: disk 1 loses its serial number, disk 4 takes a media type
            // the filter rejects, and disk 3's virtual disk no longer matches by file location,
            // leaving only disk 0.
            this.SetProperty("pd1", "SerialNumber", "");
            this.SetProperty("pd4", "MediaType", 5);
            this.SetProperty("pd3", "PhysicalLocation", @"C:\VMs\other.vhdx");
            Assert.Equal(new uint[] { 0 }, DiskUtils.GetAllDisks().Select(disk => disk.Number));
        }

        [Fact]
        public void Disk_ReadsItsVolumesAndFreeSpaceLive()
        {
            Disk system = DiskUtils.GetAllDisks()[0];

            Assert.Equal(new[] { "C:\\" }, system.VolumeNames);
            // VolumeNames holds only lettered volumes, while GetsAllVolumes counts all three.
            Assert.Equal(3, system.GetsAllVolumes().Count);
            // Free size sums the volumes' SizeRemaining: 70 MiB, 100 GiB and 512 MiB.
            Assert.Equal(70 * MiB + 100 * GiB + 512 * MiB, system.FreeSizeInBytes);

            // The same Disk object read before the edits sees them: the new S: comes ahead of C:
            // in partition order, and zeroing disk0-vol1's 70 MiB leaves 100 GiB + 512 MiB.
            this.SetProperty("disk0-part1", "DriveLetter", "S");
            this.SetProperty("disk0-vol1", "SizeRemaining", 0);
            Assert.Equal(new[] { "S:\\", "C:\\" }, system.VolumeNames);
            Assert.Equal(100 * GiB + 512 * MiB, system.FreeSizeInBytes);
        }

        [Fact]
        public void GetPrimaryDisk_PrefersTheDiskWithARecoveryPartition()
        {
            // Disk 0 carries the recovery partition and holds 100 GiB, so it is chosen.
            Assert.Equal(0u, DiskUtils.GetPrimaryDisk(DiskUtils.GetAllDisks(), (long)(100 * GiB)).Number);
        }

        [Fact]
        public void GetPrimaryDisk_Rules()
        {
            // A null or empty list gives null rather than an exception.
            Assert.Null(DiskUtils.GetPrimaryDisk(null, 1));
            Assert.Null(DiskUtils.GetPrimaryDisk(new List<Disk>(), 1));
            Dictionary<uint, Disk> disks = DiskUtils.GetAllDisks().ToDictionary(disk => disk.Number);
            // Disk 1 alone is too small for 2000 GiB and gives null; asked for 2 GiB it is
            // returned.
            Assert.Null(DiskUtils.GetPrimaryDisk(new List<Disk> { disks[1] }, (long)(2000 * GiB)));
            Assert.Equal(1u, DiskUtils.GetPrimaryDisk(new List<Disk> { disks[1] }, (long)(2 * GiB)).Number);
            // SSD before HDD, then the smallest disk that fits.
            Assert.Equal(4u, DiskUtils.GetPrimaryDisk(new List<Disk> { disks[1], disks[3], disks[4] }, (long)GiB).Number);
            // Among HDDs the smaller disk 3 wins at 1 GiB, but at 100 GiB it is passed over for
            // disk 1.
            Assert.Equal(3u, DiskUtils.GetPrimaryDisk(new List<Disk> { disks[1], disks[3] }, (long)GiB).Number);
            Assert.Equal(1u, DiskUtils.GetPrimaryDisk(new List<Disk> { disks[1], disks[3] }, (long)(100 * GiB)).Number);

            // The recovery partition wins over an SSD, and a disk of other media is never picked.
            this.SetProperty("pd0", "MediaType", 3);
            this.SetProperty("pd3", "MediaType", 5);
            disks = DiskUtils.GetAllDisks().ToDictionary(disk => disk.Number);
            // Disk 0 is now an HDD, yet its recovery partition still beats SSD disk 4.
            Assert.Equal(0u, DiskUtils.GetPrimaryDisk(new List<Disk> { disks[3], disks[4], disks[0] }, (long)GiB).Number);
            // Even for one byte, a disk of other media gives null.
            Assert.Null(DiskUtils.GetPrimaryDisk(new List<Disk> { disks[3] }, 1));
        }

        [Fact]
        public void ClearDisk_LeavesTheDiskRawWithNoPartitions()
        {
            Assert.True(DiskUtils.ClearDisk(1));

            Assert.Empty(PartitionUtils.GetPartitionsOnDisk(1));
            Disk cleared = DiskUtils.GetAllDisks().Single(disk => disk.Number == 1);
            // A cleared disk has no partitions, an Unknown partition style and no volume names.
            Assert.Equal(PartitionStyle.Unknown, cleared.PartitionStyle);
            Assert.Empty(cleared.VolumeNames);
            // Disk 9 does not exist, so clearing it returns false.
            Assert.False(DiskUtils.ClearDisk(9));
        }

        [Fact]
        public void GetDiskSizes_GiveUnallocatedAndTotalBytes()
        {
            // Free size is total less allocated, so every unpartitioned byte counts, including the
            // leading 1 MiB and the 10 GiB gap after the OS partition: 256 GiB − (100 MiB + 16 MiB
            // + 200 GiB + 1 GiB).
            ulong allocated = 100 * MiB + 16 * MiB + 200 * GiB + GiB;

            Assert.Equal(256 * GiB - allocated, DiskUtils.GetDiskFreeSizeInBytes(0));
            Assert.Equal(256 * GiB, DiskUtils.GetDiskTotalSizeInBytes(0));
            // An unknown disk reports a total size of 0.
            Assert.Equal(0ul, DiskUtils.GetDiskTotalSizeInBytes(9));
        }

        [Fact]
        public void GetDiskNumberByDriverLetter_FindsTheDiskOfAVolume()
        {
            // The letter matches in either case; a letter that no volume holds gives -1.
            Assert.Equal(1, DiskUtils.GetDiskNumberByDriverLetter('d'));
            Assert.Equal(2, DiskUtils.GetDiskNumberByDriverLetter('E'));
            Assert.Equal(-1, DiskUtils.GetDiskNumberByDriverLetter('Z'));
        }
    }
}
