using System.Runtime.InteropServices;
using System.Text;

namespace NativeWrapper
{
    /// <summary>
    /// Win32 calls made through P/Invoke.
    /// </summary>
    internal class WinAPI
    {
        /// <summary>
        /// Writes the target path of a DOS device name, such as "C:", into lpTargetPath.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern uint QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);
    }
}
