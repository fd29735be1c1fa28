namespace TorritixExcaliburShareWinRE
{
    /// <summary>
    /// The special partitions that PartitionUtils.GetSpecialPartitionNumbers looks for.
    /// </summary>
    public enum PartitionType
    {
        EFI,
        MSR,
        OS,
        WINRETOOLS,
        IMAGE,
        DSP,
        // The recovery partition is the WinRE tools partition.
        RECOVERY = WINRETOOLS
    }
}
