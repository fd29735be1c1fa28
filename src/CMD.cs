/*
 * Renames a volume by running the system label.exe with the path and new label on a pool thread,
 * and reports success only when the tool exits with code 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace diskmgmt
{
    internal class CMD
    {
        internal static async Task<bool> SetFileSystemLabel(string path, string label)
        {
            bool blnRes = false;
            // A missing directory or a blank label returns false without starting any process.
            if (!Directory.Exists(path) || string.IsNullOrWhiteSpace(label))
            {
                return blnRes;
            }
            await Task.Run(() =>
            {
                ProcessStartInfo processInfo = new ProcessStartInfo();
                processInfo.FileName = Path.Combine(Environment.SystemDirectory, @"label.exe");
                processInfo.Arguments = string.Format("{0} {1}", path, label);
                processInfo.WindowStyle = ProcessWindowStyle.Hidden;
                processInfo.CreateNoWindow = true;
                processInfo.UseShellExecute = false;
                using (Process process = Process.Start(processInfo))
                {
                    process.WaitForExit();
                    // blnRes is set inside the task, and the await finishes that task before
                    // blnRes is returned.
                    blnRes = process.ExitCode == 0;
                }
            });
            return blnRes;
        }
    }
}
