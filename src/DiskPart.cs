/*
 * Makes disk changes through the Windows diskpart tool. Each method builds a short script as an
 * array of lines starting with SELECT DISK and hands it to ExecuteDiskPartScript. That method
 * writes the lines to a temporary file, runs diskpart on it through cmd.exe on a pool thread, logs
 * each output line, deletes the file, and returns true only when the process exits with code 0.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using System;

namespace diskmgmt
{
    public class DiskPart
    {
        public static async Task<bool> AssignDriveLetter(string driveLetter, int diskIndex, int partitionIndex)
        {
            string[] scripts = new string[] {
                string.Format("SELECT DISK {0}", diskIndex),
                string.Format("SELECT PARTITION {0}", partitionIndex),
                string.Format("ASSIGN LETTER={0}", driveLetter)};

            return await ExecuteDiskPartScript(scripts);
        }

        internal static async Task<bool> SetPartitionGPTType(uint diskIndex, uint partitionIndex, string typeGuid)
        {
            string[] scripts = new string[] {
                string.Format("SELECT DISK {0}", diskIndex),
                string.Format("SELECT PARTITION {0}", partitionIndex),
                string.Format("SET ID={0}", typeGuid)};

            return await ExecuteDiskPartScript(scripts);
        }

        /// <summary>
        /// A null, empty or whitespace attribute string returns false before any script is built.
        /// Otherwise the value goes into the GPT ATTRIBUTES line exactly as given.
        /// </summary>
        internal static async Task<bool> SetPartitionGPTAttributes(uint diskIndex, uint partitionIndex, string attributes = "0x8000000000000001")
        {
            if (string.IsNullOrWhiteSpace(attributes))
            {
                return false;
            }

            string[] scripts = new string[] {
                string.Format("SELECT DISK {0}", diskIndex),
                string.Format("SELECT PARTITION {0}", partitionIndex),
                string.Format("GPT ATTRIBUTES={0}", attributes)};

            return await ExecuteDiskPartScript(scripts);
        }

        /// <summary>
        /// The file system is written by its enum name and the label inside double quotes. For
        /// example, label Data with quickFormat gives LABEL="Data" QUICK. Unknown or a blank label
        /// returns false.
        /// </summary>
        internal static async Task<bool> FormatPartition(uint diskIndex, uint partitionIndex, FileSystem fileSystem, string label, bool quickFormat)
        {
            if (fileSystem == FileSystem.Unknown || string.IsNullOrWhiteSpace(label))
            {
                return false;
            }

            string[] scripts = new string[] {
                string.Format("SELECT DISK {0}", diskIndex),
                string.Format("SELECT PARTITION {0}", partitionIndex),
                string.Format(@"FORMAT FS={0} LABEL=""{1}"" {2}", fileSystem.ToString(), label, quickFormat ? "QUICK" : string.Empty)};

            return await ExecuteDiskPartScript(scripts);
        }

        internal static async Task<bool> CleanDisk(uint diskIndex)
        {
            string[] scripts = new string[] {
                string.Format("SELECT DISK {0}", diskIndex),
                "CLEAN"};

            return await ExecuteDiskPartScript(scripts);
        }

        private static async Task<bool> ExecuteDiskPartScript(string[] scripts)
        {
            bool blnRes = false;
            if (scripts == null || scripts.Length == 0)
            {
                return blnRes;
            }
            // Each element must stay a single script line, so a carriage return or line feed in
            // any element rejects the whole script. Null elements pass this check and are written
            // as empty lines.
            if (scripts.Any(line => line != null && (line.IndexOf('\r') >= 0 || line.IndexOf('\n') >= 0)))
            {
                return blnRes;
            }
            // GetTempFileName creates the empty file before the task runs. The finally block below
            // deletes it whether diskpart succeeded, failed or threw.
            string strScriptPath = Path.GetTempFileName();
            await Task.Run(() =>
            {
                try
                {
                    FileInfo fileInfo = new FileInfo(strScriptPath);
                    fileInfo.Attributes = FileAttributes.Temporary;
                    using (StreamWriter writer = new StreamWriter(strScriptPath))
                    {
                        foreach (var item in scripts)
                        {
                            writer.WriteLine(item);
                        }
                    }

                    // chcp 437 sets the console code page before diskpart starts, and && runs
                    // diskpart only if that succeeds, so the exit code cmd returns then comes from
                    // diskpart.
                    ProcessStartInfo processInfo = new ProcessStartInfo
                    {
                        FileName = Path.Combine(Environment.SystemDirectory, @"cmd.exe"),
                        Arguments = string.Format(@"/c chcp 437 && diskpart /s ""{0}""", strScriptPath),
                        CreateNoWindow = true,
                        RedirectStandardError = true,
                        RedirectStandardOutput = true,
                        UseShellExecute = false
                    };

                    LogWrapper.Logger.Info(string.Format("Start to executing DISKPART in command line. Arguments: {0}", processInfo.Arguments));

                    using (Process process = Process.Start(processInfo))
                    {
                        // The handler is attached before reading begins, and each output line is
                        // logged as it arrives while WaitForExit blocks.
                        process.OutputDataReceived += OnOutputArrival;
                        process.BeginOutputReadLine();
                        process.WaitForExit();
                        blnRes = process.ExitCode == 0;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception is logged and leaves the result false.
                    LogWrapper.Logger.Error(string.Format("DiskPart ExecuteDiskPartScript Exception: {0}", ex.ToString()));
                }
                finally
                {
                    if (File.Exists(strScriptPath))
                    {
                        File.Delete(strScriptPath);
                    }
                }
            });

            return blnRes;
        }

        private static void OnOutputArrival(object sender, DataReceivedEventArgs e)
        {
            // Blank lines are skipped, and so is the null Data that marks the end of the stream.
            if (!string.IsNullOrWhiteSpace(e.Data))
            {
                LogWrapper.Logger.Info(string.Format("DISKPART Output: {0}", e.Data));
            }
        }
    }
}
