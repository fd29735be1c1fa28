using System;

namespace utilities
{
    internal class Utils
    {
        /// <summary>
        /// Gives the GUID text without braces and in capitals, for example
        /// "{c12a7328-f81f-11d2-ba4b-00a0c93ec93b}" gives "C12A7328-F81F-11D2-BA4B-00A0C93EC93B".
        /// </summary>
        internal static string NormalizeGPTID(string gptId)
        {
            return gptId.Trim().Trim('{', '}').ToUpper();
        }

        /// <summary>
        /// True when both texts name the same GUID, braces and case aside; false when either is
        /// not a GUID.
        /// </summary>
        internal static bool CompareGuids(string first, string second)
        {
            Guid firstGuid;
            Guid secondGuid;
            return Guid.TryParse(first, out firstGuid) && Guid.TryParse(second, out secondGuid) && firstGuid == secondGuid;
        }
    }
}
