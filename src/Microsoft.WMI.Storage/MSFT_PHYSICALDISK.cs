/*
 * Gives typed access to MSFT_PhysicalDisk instances: media type, bus type, location and serial
 * number, each converted from the wrapped object when read. GetInstances lists every instance
 * through PHYSICALDISKCollection, and each one is wrapped by the internal constructor.
 */
using System;
using System.Management;

namespace Microsoft.WMI.Storage
{
    /// <summary>
    /// Typed wrapper of the WMI class MSFT_PhysicalDisk in root\Microsoft\Windows\Storage.
    /// </summary>
    public class MSFT_PHYSICALDISK
    {
        private const string CreatedWmiNamespace = @"root\Microsoft\Windows\Storage";
        private const string CreatedClassName = "MSFT_PhysicalDisk";

        internal MSFT_PHYSICALDISK(ManagementObject argObject)
        {
            this._lateBoundObject = argObject;
        }

        /// <summary>
        /// The numbering has gaps: raw values 1 and 2 have no member, so the cast in MediaType
        /// turns them into unnamed enum values rather than failing.
        /// </summary>
        public enum MediaTypeValues
        {
            Unspecified = 0,
            HDD = 3,
            SSD = 4,
            SCM = 5
        }

        public MediaTypeValues MediaType
        {
            get
            {
                return (MediaTypeValues)Convert.ToInt32(this._lateBoundObject["MediaType"]);
            }
        }

        public ushort BusType
        {
            get
            {
                // Left as the raw number rather than an enum; a null value converts to 0.
                return Convert.ToUInt16(this._lateBoundObject["BusType"]);
            }
        }

        public string PhysicalLocation
        {
            get
            {
                return (string)this._lateBoundObject["PhysicalLocation"];
            }
        }

        public string SerialNumber
        {
            get
            {
                return (string)this._lateBoundObject["SerialNumber"];
            }
        }

        /// <summary>
        /// Builds a new collection, and so runs a new query, on each call.
        /// </summary>
        public static PHYSICALDISKCollection GetInstances()
        {
            return new PHYSICALDISKCollection();
        }

        public class PHYSICALDISKCollection : WmiInstanceCollection
        {
            internal PHYSICALDISKCollection()
                : base(CreatedWmiNamespace, CreatedClassName, obj => new MSFT_PHYSICALDISK(obj))
            {
            }
        }

        private ManagementObject _lateBoundObject;
    }
}
