namespace diskmgmt
{
    /// <summary>
    /// Volume labels of the special partitions that PartitionUtils looks for.
    /// </summary>
    internal class ReservedPartitionNames
    {
        internal const string DSP = "DSP";
        internal const string IMAGE = "Image";
        internal const string MSR = "MSR";
        internal const string OS = "OS";
        internal const string WINRETOOLS = "WINRETOOLS";
    }
}
