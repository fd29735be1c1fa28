using System.Collections.Generic;
using System.Linq;
using Microsoft.WMI.Storage;
using TorritixExcaliburShareWinRE;
using System.Threading.Tasks;
using Xunit;

namespace diskmgmt.Tests
{
    public class PartitionUtilsTests : MachineTest
    {
        private const string BasicDataType = "{ebd0a0a2-b9e5-4433-87c0-68b6b72699c7}";

        [Fact]
        public async Task GetAllPartitions_ListsEveryPartitionOrLeavesOutExternalDisks()
        {
            List<Partition> partitions = await PartitionUtils.GetAllPartitionsAsync();

            // Listed by disk, then by partition number; disk 2's one partition is included here
            // and dropped below once external disks are excluded.
            Assert.Equal(new[] { "0:1", "0:2", "0:3", "0:4", "1:1", "2:1" }, partitions.Select(part => part.DiskIndex + ":" + part.PartitionIndex));
            Partition os = partitions[2];
            Assert.Equal("C", os.DriveLetter);
            Assert.Equal("NTFS", os.FileSystem);
            Assert.Equal("OS", os.Label);
            // FreeSpace is the volume's remaining bytes, 100 GiB on the OS partition.
            Assert.Equal((long)(100 * GiB), os.FreeSpace);
            Assert.True(os.IsBoot);
            Assert.Equal(6, PartitionUtils.GetAllPartitions().Count);
            // Passing true drops disk 2, the external disk on this machine.
            Assert.DoesNotContain(PartitionUtils.GetAllPartitions(true), part => part.DiskIndex == 2);
        }

        [Fact]
        public async Task GetPartitionsOnDisk_FindsTheDiskByNumberGuidOrModel()
        {
            Assert.Equal(4, PartitionUtils.GetPartitionsOnDisk(0).Count);
            Assert.Equal(4, (await PartitionUtils.GetPartitionsOnDiskAsync(0)).Count);
            Assert.Equal("OS", PartitionUtils.GetPartitionOnDisk(0, 3).Label);
            Assert.Equal("WINRETOOLS", (await PartitionUtils.GetPartitionOnDiskAsync(0, 4)).Label);
            // Partition numbers start at 1, so 0 finds nothing.
            Assert.Null(PartitionUtils.GetPartitionOnDisk(0, 0));
            // The disk can also be named by its GUID or, in any case, by its model; both lead to
            // disk 1's DATA partition.
            Assert.Equal("DATA", PartitionUtils.GetPartitionsOnDisk("{9C0B7A6D-5E4F-4A3B-8C2D-1E0F9A8B7C6D}").Single().Label);
            Assert.Equal("DATA", PartitionUtils.GetPartitionsOnDisk("sata hdd 1tb").Single().Label);
        }

        [Fact]
        public void GetLogicalDriveLayout_SortsVolumesByTheMainOSDisk()
        {
            List<string> inMainOSDisk;
            List<string> outsideMainOSDisk;

            // C: lies on disk 0 but is not listed itself; D: and E: are on other disks.
            PartitionUtils.GetLogicalDriveLayout("C:\\", out inMainOSDisk, out outsideMainOSDisk);

            Assert.Equal(new[] { "D:\\", "E:\\" }, outsideMainOSDisk);
            Assert.Empty(inMainOSDisk);

            // Giving disk 0's fourth volume a lower-case letter puts it in the in-disk list,
            // reported in upper case with a root backslash.
            this.SetProperty("disk0-vol4", "DriveLetter", "r");
            PartitionUtils.GetLogicalDriveLayout("C:\\", out inMainOSDisk, out outsideMainOSDisk);
            Assert.Equal(new[] { "R:\\" }, inMainOSDisk);
        }

        [Fact]
        public void ShrinkPartition_ResizesToTheDesiredSizeOnlyWhenSmaller()
        {
            Assert.True(PartitionUtils.ShrinkPartition(0, 3, 150 * GiB));

            Assert.Equal(150 * GiB, PartitionUtils.GetPartition(0, 3).Size);
            Assert.Equal((long)(50 * GiB), PartitionUtils.GetPartitionOnDisk(0, 3).FreeSpace);
            // A size no smaller than the current one is refused, as is a partition that does not
            // exist.
            Assert.False(PartitionUtils.ShrinkPartition(0, 3, 150 * GiB));
            Assert.False(PartitionUtils.ShrinkPartition(0, 9, GiB));
        }

        [Fact]
        public void GetPartition_FindsByPredicateNumberOrLetter()
        {
            // Matching on GptType finds partition 4, the same one counted as recovery further
            // down.
            Assert.Equal(4u, PartitionUtils.GetPartition(part => part.GptType == "{de94bba4-06d1-4d40-a16a-bfd50179d6ac}").PartitionNumber);
            Assert.Equal(GiB, PartitionUtils.GetPartition(0, 4).Size);
            Assert.Equal(3u, PartitionUtils.GetPartition(0, 'c').PartitionNumber);
            Assert.Null(PartitionUtils.GetPartition(1, 'c'));
            Assert.Null(PartitionUtils.GetPartition(0, '1'));
            // The trailing comma keeps "Disk #1," from also matching Disk #10 or higher in the
            // Win32 path.
            Win32_DiskPartition data = PartitionUtils.GetPartitionWin32(link => link.Antecedent.Path.Contains("Disk #1,"));
            Assert.Equal(500 * GiB, data.Size);
        }

        [Fact]
        public void GetUnallocatedSizeAfterPartition_CountsToTheNextPartitionOrTheDiskEnd()
        {
            // The gap after the OS partition is 10 GiB; partition 1 is followed directly by
            // partition 2, giving 0.
            Assert.Equal(10 * GiB, PartitionUtils.GetUnallocatedSizeAfterPartition(0, 3));
            Assert.Equal(0ul, PartitionUtils.GetUnallocatedSizeAfterPartition(0, 1));
            // After partition 4 the free run reaches the disk's end: 256 GiB less the 1 MiB
            // lead-in, the 100 MiB and 16 MiB partitions, 200 GiB plus its 10 GiB gap, and the
            // final 1 GiB.
            Assert.Equal(256 * GiB - (MiB + 100 * MiB + 16 * MiB + 210 * GiB + GiB), PartitionUtils.GetUnallocatedSizeAfterPartition(0, 4));
            // An unknown partition gives null, not 0.
            Assert.Null(PartitionUtils.GetUnallocatedSizeAfterPartition(0, 9));
        }

        [Fact]
        public void GetVolume_FindsAVolumeByLabel()
        {
            // The label matches in any case but only on the disk named, so disk 0 has no DATA.
            MSFT_Volume data = PartitionUtils.GetVolume(1, "data");

            Assert.Equal('D', data.DriveLetter);
            Assert.Equal("NTFS", data.FileSystem);
            Assert.Null(PartitionUtils.GetVolume(0, "DATA"));
        }

        [Fact]
        public async Task CreatePrimaryPartition_AddsAPartitionInTheFreeSpace()
        {
            Partition created = await PartitionUtils.CreatePrimaryPartitionAsync(1, 10 * GiB);

            Assert.Equal(2, created.PartitionIndex);
            Partition listed = PartitionUtils.GetPartitionOnDisk(1, 2);
            Assert.Equal((long)(MiB + 500 * GiB), listed.Offset);
            Assert.Equal((long)(10 * GiB), listed.Size);
            Assert.Equal(BasicDataType, listed.GptType);
            Assert.Equal(2u, DiskUtils.GetAllDisks().Single(disk => disk.Number == 1).NumberOfPartitions);
        }

        [Fact]
        public void CreatePartition_RefusesNonGptDisksAndSizesThatDoNotFit_InitializesARawDiskWhenAsked()
        {
            // Disk 2 is not GPT, disk 3 is raw and not asked to be initialized, and 1000 GiB
            // exceeds disk 1's free space; each gives null, and disk 1 keeps its single partition.
            Assert.Null(PartitionUtils.CreateOEMPartition(2, GiB));
            Assert.Null(PartitionUtils.CreateRecoveryPartition(3, GiB));
            Assert.Null(PartitionUtils.CreateMSRPartition(1, 1000 * GiB));
            Assert.Single(PartitionUtils.GetPartitionsOnDisk(1));

            // With the flag set, raw disk 3 is first initialized as GPT and then gets its one EFI
            // partition.
            Partition efi = PartitionUtils.CreateEFIPartition(3, 100 * MiB, true);

            Assert.Equal("{c12a7328-f81f-11d2-ba4b-00a0c93ec93b}", efi.GptType);
            Assert.Equal(PartitionStyle.GPT, DiskUtils.GetAllDisks().Single(disk => disk.Number == 3).PartitionStyle);
            Assert.Single(PartitionUtils.GetPartitionsOnDisk(3));
        }

        [Fact]
        public void GetSpecialPartitionNumbers_FindsEachSpecialPartition()
        {
            // Special types are looked up per disk; partition 4 counts as both WINRETOOLS and
            // RECOVERY.
            Assert.Equal(new uint[] { 1 }, PartitionUtils.GetSpecialPartitionNumbers(0, PartitionType.EFI));
            Assert.Equal(new uint[] { 3 }, PartitionUtils.GetSpecialPartitionNumbers(0, PartitionType.OS));
            Assert.Equal(new uint[] { 4 }, PartitionUtils.GetSpecialPartitionNumbers(0, PartitionType.WINRETOOLS));
            Assert.Equal(new uint[] { 4 }, PartitionUtils.GetSpecialPartitionNumbers(0, PartitionType.RECOVERY));
            Assert.Empty(PartitionUtils.GetSpecialPartitionNumbers(1, PartitionType.OS));

            // Relabelling partition 4's volume moves it to the type the label names, matched
            // regardless of case.
            this.SetProperty("disk0-vol4", "FileSystemLabel", "image");
            Assert.Equal(new uint[] { 4 }, PartitionUtils.GetSpecialPartitionNumbers(0, PartitionType.IMAGE));
            this.SetProperty("disk0-vol4", "FileSystemLabel", "dsp");
            Assert.Equal(new uint[] { 4 }, PartitionUtils.GetSpecialPartitionNumbers(0, PartitionType.DSP));
            this.SetProperty("disk0-vol4", "FileSystemLabel", "msr");
            Assert.Equal(new uint[] { 4 }, PartitionUtils.GetSpecialPartitionNumbers(0, PartitionType.MSR));
        }

        [Fact]
        public void FormatVolume_FormatsTheVolumeWithThatLabel()
        {
            Assert.True(PartitionUtils.FormatVolume(0, "winretools", FileSystem.FAT32));

            MSFT_Volume formatted = PartitionUtils.GetVolume(0, "WINRETOOLS");
            Assert.Equal("FAT32", formatted.FileSystem);
            Assert.Equal(GiB, formatted.SizeRemaining);
        }

        [Fact]
        public void FormatVolume_RefusesRawUnknownAndUnknownLabels()
        {
            // Raw and Unknown are refused as target file systems, and a label with no volume
            // fails; DATA keeps NTFS throughout.
            Assert.False(PartitionUtils.FormatVolume(1, "DATA", FileSystem.Raw));
            Assert.False(PartitionUtils.FormatVolume(1, "DATA", FileSystem.Unknown));
            Assert.False(PartitionUtils.FormatVolume(1, "NONE", FileSystem.NTFS));
            Assert.Equal("NTFS", PartitionUtils.GetVolume(1, "DATA").FileSystem);
        }

        [Fact]
        public void GetNextAvailableDriveLetter_SkipsReservedLetters()
        {
            // This machine's drives are mount points, so no letter is taken by a drive.
            Assert.Equal("C", PartitionUtils.GetNextAvailableDriveLetter());
            // Letters passed in are skipped too, so with C, D and E excluded the first free letter
            // is F.
            Assert.Equal("F", PartitionUtils.GetNextAvailableDriveLetter("CDE"));
        }
    }
}
