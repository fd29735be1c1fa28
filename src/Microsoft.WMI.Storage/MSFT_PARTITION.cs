/*
 * Gives typed access to one MSFT_Partition instance, built either from an object found by
 * PARTITIONCollection or from a WMI path such as the ones MSFT_PartitionToVolume gives. Each
 * property converts the wrapped object's raw value when it is read. Resize runs the WMI method on
 * this instance and passes back its status code and extended status.
 */
using System;
using System.Management;

namespace Microsoft.WMI.Storage
{
    /// <summary>
    /// Typed wrapper of the WMI class MSFT_Partition in root\Microsoft\Windows\Storage.
    /// </summary>
    public class MSFT_PARTITION
    {
        private const string CreatedWmiNamespace = @"root\Microsoft\Windows\Storage";
        private const string CreatedClassName = "MSFT_Partition";

        /// <summary>
        /// Builds the ManagementObject from the path, so a partition reference taken from an
        /// association can be wrapped without listing every partition.
        /// </summary>
        public MSFT_PARTITION(ManagementPath argPath)
            : this(new ManagementObject(argPath))
        {
        }

        internal MSFT_PARTITION(ManagementObject argObject)
        {
            this._lateBoundObject = argObject;
        }

        /// <summary>
        /// The wrapped object's own path, which can be given back to the path constructor to reach
        /// the same partition again.
        /// </summary>
        public ManagementPath Path
        {
            get
            {
                return this._lateBoundObject.Path;
            }
        }

        public uint DiskNumber
        {
            get
            {
                return Convert.ToUInt32(this._lateBoundObject["DiskNumber"]);
            }
        }

        public uint PartitionNumber
        {
            get
            {
                return Convert.ToUInt32(this._lateBoundObject["PartitionNumber"]);
            }
        }

        public char DriveLetter
        {
            get
            {
                // Convert.ToChar maps a null value to '\0', so a partition with no letter reads as
                // the NUL character.
                return Convert.ToChar(this._lateBoundObject["DriveLetter"]);
            }
        }

        public bool IsBoot
        {
            get
            {
                return Convert.ToBoolean(this._lateBoundObject["IsBoot"]);
            }
        }

        public string GptType
        {
            get
            {
                return (string)this._lateBoundObject["GptType"];
            }
        }

        public ulong Offset
        {
            get
            {
                return Convert.ToUInt64(this._lateBoundObject["Offset"]);
            }
        }

        public ulong Size
        {
            get
            {
                return Convert.ToUInt64(this._lateBoundObject["Size"]);
            }
        }

        /// <summary>
        /// Sets only the Size input, invokes Resize and overwrites ExtendedStatus with the returned
        /// object, or null if there is none.
        /// </summary>
        public uint Resize(ulong Size, ref ManagementBaseObject ExtendedStatus)
        {
            ManagementBaseObject inParams = this._lateBoundObject.GetMethodParameters("Resize");
            inParams["Size"] = Size;
            ManagementBaseObject outParams = this._lateBoundObject.InvokeMethod("Resize", inParams, null);
            ExtendedStatus = outParams["ExtendedStatus"] as ManagementBaseObject;
            return Convert.ToUInt32(outParams["ReturnValue"]);
        }

        /// <summary>
        /// Queries WMI anew on every call, by way of the WmiInstanceCollection constructor.
        /// </summary>
        public static PARTITIONCollection GetInstances()
        {
            return new PARTITIONCollection();
        }

        public class PARTITIONCollection : WmiInstanceCollection
        {
            internal PARTITIONCollection()
                : base(CreatedWmiNamespace, CreatedClassName, obj => new MSFT_PARTITION(obj))
            {
            }
        }

        private ManagementObject _lateBoundObject;
    }
}
