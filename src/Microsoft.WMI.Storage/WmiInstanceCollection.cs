using System;
using System.Collections;
using System.Collections.Generic;
using System.Management;

namespace Microsoft.WMI.Storage
{
    /// <summary>
    /// Base of the typed collections: the instances of one WMI class, each handed out in its typed
    /// wrapper.
    /// </summary>
    public class WmiInstanceCollection : IEnumerable
    {
        internal WmiInstanceCollection(string argNamespace, string argClassName, Func<ManagementObject, object> argWrap)
        {
            ManagementClass clsObject = new ManagementClass(argNamespace, argClassName, null);
            foreach (ManagementObject obj in clsObject.GetInstances())
            {
                this._items.Add(argWrap(obj));
            }
        }

        public int Count
        {
            get
            {
                return this._items.Count;
            }
        }

        public IEnumerator GetEnumerator()
        {
            return this._items.GetEnumerator();
        }

        private List<object> _items = new List<object>();
    }
}
