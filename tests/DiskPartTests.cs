/*
 * Checks DiskPart.AssignDriveLetter on the sample machine: a free letter lands on disk 0's
 * partition 1, while a letter with a line break in it, or one already taken, is refused.
 */
using System.Threading.Tasks;
using Xunit;

namespace diskmgmt.Tests
{
    public class DiskPartTests : MachineTest
    {
        [Fact]
        public async Task AssignDriveLetter_GivesThePartitionALetter()
        {
            Assert.True(await DiskPart.AssignDriveLetter("F", 0, 1));

            Assert.Equal(0, DiskUtils.GetDiskNumberByDriverLetter('F'));
            Assert.Equal(1u, PartitionUtils.GetPartition(0, 'F').PartitionNumber);
        }

        [Fact]
        public async Task AssignDriveLetter_RefusesLineBreaksAndTakenLetters()
        {
            // CLEAN after the line break would empty disk 1 if it ran; the Single check shows its
            // partition remains.
            Assert.False(await DiskPart.AssignDriveLetter("G\r\nCLEAN", 1, 1));
            Assert.False(await DiskPart.AssignDriveLetter("D", 0, 1));

            Assert.Single(PartitionUtils.GetPartitionsOnDisk(1));
            Assert.Equal(1, DiskUtils.GetDiskNumberByDriverLetter('D'));
        }
    }
}
