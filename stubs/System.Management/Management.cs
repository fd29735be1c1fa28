// Stand-in for System.Management (WMI) off Windows: the members that diskmgmt calls, served from
// the JSON store that the environment variable WMI_STORE names (see WmiStore.cs).
using System.Collections;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace System.Management
{
    public class ManagementScope
    {
        public ManagementScope(string path)
        {
        }

        /// <summary>
        /// Fails, as WMI does, when the machine's store cannot be read.
        /// </summary>
        public void Connect()
        {
            WmiStore.Load();
        }
    }

    public class ObjectGetOptions
    {
        public ObjectGetOptions(object context, TimeSpan timeout, bool useAmendedQualifiers)
        {
        }
    }

    public class InvokeMethodOptions
    {
    }

    /// <summary>
    /// A WMI object path such as root\cimv2:Win32_DiskDrive.DeviceID="PHYSICALDRIVE0".
    /// </summary>
    public class ManagementPath
    {
        public ManagementPath()
        {
        }

        public ManagementPath(string path)
        {
            this.Path = path;
        }

        public string Path { get; set; }

        public string ClassName
        {
            get
            {
                string classPath = ClassPathOf(this.Path ?? string.Empty);
                return classPath.Substring(classPath.IndexOf(':') + 1);
            }
        }

        /// <summary>
        /// The path without its keys: the namespace and the class.
        /// </summary>
        internal static string ClassPathOf(string path)
        {
            int keyStart = path.IndexOf('.', path.IndexOf(':') + 1);
            return keyStart < 0 ? path : path.Substring(0, keyStart);
        }

        public override string ToString()
        {
            return this.Path;
        }
    }

    /// <summary>
    /// A WMI object: its class and its properties, typed as WMI hands them. A property the object
    /// does not hold reads as null.
    /// </summary>
    public class ManagementBaseObject : IDisposable
    {
        internal ManagementBaseObject(string classPath, Dictionary<string, object> properties)
        {
            this._classPath = classPath;
            this._properties = properties;
        }

        public object this[string propertyName]
        {
            get
            {
                object value;
                this.Properties.TryGetValue(propertyName, out value);
                return value;
            }
            set
            {
                this.Properties[propertyName] = value;
            }
        }

        public ManagementPath ClassPath
        {
            get
            {
                return new ManagementPath(this._classPath);
            }
        }

        internal virtual Dictionary<string, object> Properties
        {
            get
            {
                return this._properties;
            }
        }

        public void Dispose()
        {
        }

        private string _classPath;
        protected Dictionary<string, object> _properties;
    }

    /// <summary>
    /// A WMI instance. One made from a path reads its properties from the store when first used.
    /// </summary>
    public class ManagementObject : ManagementBaseObject
    {
        public ManagementObject(string path)
            : this(new ManagementPath(path))
        {
        }

        public ManagementObject(ManagementPath path)
            : this(path, null)
        {
        }

        internal ManagementObject(ManagementPath path, Dictionary<string, object> properties)
            : base(ManagementPath.ClassPathOf(path.Path), properties)
        {
            this._path = path;
        }

        public ManagementPath Path
        {
            get
            {
                return this._path;
            }
        }

        internal override Dictionary<string, object> Properties
        {
            get
            {
                if (this._properties == null)
                {
                    WmiStore store = WmiStore.Load();
                    this._properties = store.Read(store.Find(this._path.Path));
                }
                return this._properties;
            }
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject("__PARAMETERS", new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase));
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            return StorageMethods.Invoke(this._path.Path, methodName, inParameters);
        }

        public override string ToString()
        {
            return this._path.Path;
        }

        private ManagementPath _path;
    }

    public class ManagementClass
    {
        public ManagementClass(string scope, string path, ObjectGetOptions options)
        {
            this._className = path;
        }

        /// <summary>
        /// The class's instances as the store holds them now, matched by class name without regard
        /// to case.
        /// </summary>
        public ManagementObjectCollection GetInstances()
        {
            WmiStore store = WmiStore.Load();
            List<ManagementBaseObject> instances = new List<ManagementBaseObject>();
            foreach (JsonObject instance in store.OfClass(this._className))
            {
                instances.Add(new ManagementObject(new ManagementPath(WmiStore.PathOf(instance)), store.Read(instance)));
            }
            return new ManagementObjectCollection(instances);
        }

        private string _className;
    }

    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>
    {
        internal ManagementObjectCollection(List<ManagementBaseObject> instances)
        {
            this._instances = instances;
        }

        public IEnumerator<ManagementBaseObject> GetEnumerator()
        {
            return this._instances.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        private List<ManagementBaseObject> _instances;
    }
}
