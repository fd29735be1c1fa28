/*
 * Lists the machine's ready drives as volumes and tells whether a volume's drive is removable;
 * both read drive state through DriveInfo when called, so results follow the drives present at
 * that moment.
 */
using System.Collections.Generic;
using System.IO;

namespace utilities
{
    internal class Drive_Utilities
    {
        /// <summary>
        /// One volume for each ready drive; a CD-ROM drive is read-only, any other read-writable.
        /// </summary>
        internal static List<Volume> findAllVolumes()
        {
            List<Volume> volumes = new List<Volume>();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                // Drives without media, such as an empty optical drive, are left out.
                if (drive.IsReady)
                {
                    volumes.Add(new Volume(drive.Name, drive.DriveType == DriveType.CDRom ? Accessiable.read_only : Accessiable.read_writable));
                }
            }
            return volumes;
        }

        internal static bool IsRemovableDriver(Volume volume)
        {
            // The type is read afresh from the drive root, not taken from the Volume's access.
            return new DriveInfo(volume.logicalDrive).DriveType == DriveType.Removable;
        }
    }
}
