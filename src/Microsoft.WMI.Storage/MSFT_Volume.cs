/*
 * Gives typed access to one MSFT_Volume instance reached by its WMI path, which is usually the
 * Volume path of an MSFT_PartitionToVolume link. There is no collection here, so volumes are only
 * opened one path at a time. Properties convert the raw values when they are read, and Format
 * passes all its inputs to the WMI method of that name on this instance.
 */
using System;
using System.Management;

namespace Microsoft.WMI.Storage
{
    /// <summary>
    /// Typed wrapper of the WMI class MSFT_Volume in root\Microsoft\Windows\Storage.
    /// </summary>
    public class MSFT_Volume
    {
        public MSFT_Volume(ManagementPath argPath)
        {
            // The only constructor, so the wrapped object is always bound by a path and never
            // comes from an enumeration.
            this._lateBoundObject = new ManagementObject(argPath);
        }

        public char DriveLetter
        {
            get
            {
                // Returns '\0' when the value is null, as MSFT_PARTITION.DriveLetter does.
                return Convert.ToChar(this._lateBoundObject["DriveLetter"]);
            }
        }

        public string FileSystem
        {
            get
            {
                return (string)this._lateBoundObject["FileSystem"];
            }
        }

        public string FileSystemLabel
        {
            get
            {
                return (string)this._lateBoundObject["FileSystemLabel"];
            }
        }

        public ulong SizeRemaining
        {
            get
            {
                // Converted to ulong; a null value reads as 0.
                return Convert.ToUInt64(this._lateBoundObject["SizeRemaining"]);
            }
        }

        /// <summary>
        /// Copies the twelve inputs into the parameter object by name, invokes Format, and then
        /// fills FormattedVolume and ExtendedStatus from the output.
        /// </summary>
        public uint Format(uint AllocationUnitSize, bool Full, bool DisableHeatGathering, string FileSystem, string FileSystemLabel, bool Force,
            bool DisableDeleteNotification, bool Compress, bool ShortFileNameSupport, bool SetIntegrityStreams, bool UseLargeFRS,
            bool IsDAX, ref ManagementPath CreatedStorageJob, ref ManagementBaseObject FormattedVolume, ref ManagementBaseObject ExtendedStatus)
        {
            ManagementBaseObject inParams = this._lateBoundObject.GetMethodParameters("Format");
            inParams["AllocationUnitSize"] = AllocationUnitSize;
            inParams["Full"] = Full;
            inParams["DisableHeatGathering"] = DisableHeatGathering;
            inParams["FileSystem"] = FileSystem;
            inParams["FileSystemLabel"] = FileSystemLabel;
            inParams["Force"] = Force;
            inParams["DisableDeleteNotification"] = DisableDeleteNotification;
            inParams["Compress"] = Compress;
            inParams["ShortFileNameSupport"] = ShortFileNameSupport;
            inParams["SetIntegrityStreams"] = SetIntegrityStreams;
            inParams["UseLargeFRS"] = UseLargeFRS;
            inParams["IsDAX"] = IsDAX;
            ManagementBaseObject outParams = this._lateBoundObject.InvokeMethod("Format", inParams, null);
            // "as" leaves FormattedVolume null when the output holds no object under that name.
            FormattedVolume = outParams["FormattedVolume"] as ManagementBaseObject;
            ExtendedStatus = outParams["ExtendedStatus"] as ManagementBaseObject;
            // Status code of the call; a null ReturnValue converts to 0.
            return Convert.ToUInt32(outParams["ReturnValue"]);
        }

        private ManagementObject _lateBoundObject;
    }
}
