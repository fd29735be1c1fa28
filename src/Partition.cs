/*
 * Holds one partition's details as plain values fixed when the object is built, together with the
 * live WMI objects for the partition and its volume. All fields are set only in the constructor,
 * and every property is get-only, so a Partition never changes after it is made. The public
 * properties give the snapshot, and the two internal properties give code in this assembly the WMI
 * objects for further calls.
 */
using System.Management;

namespace diskmgmt
{
    /// <summary>
    /// Snapshot of one partition and the volume on it, as the partition listings build it.
    /// </summary>
    public class Partition
    {
        /// <summary>
        /// Stores each argument as given, with no checks; null strings and null objects are kept as
        /// they are.
        /// </summary>
        public Partition(bool argIsBoot, int argDiskIndex, string argDriveLetter, string argFileSystem, long argFreeSpace, string argGuid,
            string argLabel, long argOffset, int argPartitionIndex, long argSize, string argGptType,
            ManagementObject argPartitionObject, ManagementObject argVolumeObject)
        {
            this._isBoot = argIsBoot;
            this._diskIndex = argDiskIndex;
            this._driveLetter = argDriveLetter;
            this._fileSystem = argFileSystem;
            this._freeSpace = argFreeSpace;
            this._guid = argGuid;
            this._label = argLabel;
            this._offset = argOffset;
            this._partitionIndex = argPartitionIndex;
            this._size = argSize;
            this._gptType = argGptType;
            // The live objects are kept next to the copied values so that code in this assembly
            // can still reach WMI for this partition and its volume.
            this._partitionObject = argPartitionObject;
            this._volumeObject = argVolumeObject;
        }

        #region Properties
        public bool IsBoot
        {
            get
            {
                return this._isBoot;
            }
        }

        public int DiskIndex
        {
            get
            {
                return this._diskIndex;
            }
        }

        public string DriveLetter
        {
            get
            {
                // The letter is kept as text; Program trims NUL characters from it before
                // printing, since a partition with no letter can hold "\0".
                return this._driveLetter;
            }
        }

        public string FileSystem
        {
            get
            {
                return this._fileSystem;
            }
        }

        /// <summary>
        /// Copied at construction, so the value does not follow later changes on the volume.
        /// </summary>
        public long FreeSpace
        {
            get
            {
                return this._freeSpace;
            }
        }

        public string Guid
        {
            get
            {
                return this._guid;
            }
        }

        public string Label
        {
            get
            {
                return this._label;
            }
        }

        public long Offset
        {
            get
            {
                return this._offset;
            }
        }

        public int PartitionIndex
        {
            get
            {
                return this._partitionIndex;
            }
        }

        public long Size
        {
            get
            {
                return this._size;
            }
        }

        public string GptType
        {
            get
            {
                return this._gptType;
            }
        }

        /// <summary>
        /// Internal: callers outside the assembly see only the snapshot values and never the WMI
        /// object.
        /// </summary>
        internal ManagementObject PartitionObject
        {
            get
            {
                return this._partitionObject;
            }
        }

        /// <summary>
        /// May be null if the constructor was given no volume object; nothing here checks for that.
        /// </summary>
        internal ManagementObject VolumeObject
        {
            get
            {
                return this._volumeObject;
            }
        }
        #endregion

        #region Private Member Variables

        /// <summary>
        /// This field and those below are assigned only in the constructor and have no setters.
        /// </summary>
        private bool _isBoot;
        private int _diskIndex;
        private string _driveLetter;
        private string _fileSystem;
        private long _freeSpace;
        private string _guid;
        private string _label;
        private long _offset;
        private int _partitionIndex;
        private long _size;
        private string _gptType;
        private ManagementObject _partitionObject;
        private ManagementObject _volumeObject;
        #endregion
    }
}
