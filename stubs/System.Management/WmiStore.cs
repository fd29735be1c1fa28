// Stand-in for the WMI repository and the disks behind it: a JSON file whose path is the
// environment variable WMI_STORE. "Classes" gives each class's properties and their CIM types;
// "Instances" holds the objects, each with its class in __CLASS and its path in __PATH. The file is
// read afresh at each query and bind, and written back after each method that changes it.
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace System.Management
{
    internal class WmiStore
    {
        private WmiStore(string file)
        {
            this._file = file;
            this._root = JsonNode.Parse(File.ReadAllText(file), new JsonNodeOptions { PropertyNameCaseInsensitive = true }).AsObject();
        }

        internal static WmiStore Load()
        {
            string file = Environment.GetEnvironmentVariable("WMI_STORE");
            if (string.IsNullOrEmpty(file))
            {
                throw new InvalidOperationException("WMI_STORE names no store file.");
            }
            return new WmiStore(file);
        }

        internal JsonArray Instances
        {
            get
            {
                return this._root["Instances"].AsArray();
            }
        }

        internal static string PathOf(JsonObject instance)
        {
            return (string)instance["__PATH"];
        }

        internal List<JsonObject> OfClass(string className)
        {
            List<JsonObject> instances = new List<JsonObject>();
            foreach (JsonNode instance in this.Instances)
            {
                if (string.Equals((string)instance["__CLASS"], className, StringComparison.OrdinalIgnoreCase))
                {
                    instances.Add(instance.AsObject());
                }
            }
            return instances;
        }

        internal JsonObject Find(string path)
        {
            foreach (JsonNode instance in this.Instances)
            {
                if (string.Equals(PathOf(instance.AsObject()), path, StringComparison.OrdinalIgnoreCase))
                {
                    return instance.AsObject();
                }
            }
            throw new ArgumentException(string.Format("Not found: {0}", path));
        }

        /// <summary>
        /// The instance's properties, each typed by its class: uint16 as ushort, uint32 as uint,
        /// uint64 as ulong, boolean as bool, char16 as char ("" is '\0'), string and reference as
        /// string.
        /// </summary>
        internal Dictionary<string, object> Read(JsonObject instance)
        {
            Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, JsonNode> property in this._root["Classes"][(string)instance["__CLASS"]].AsObject())
            {
                JsonNode value = instance[property.Key];
                if (value == null)
                {
                    properties[property.Key] = null;
                    continue;
                }
                switch ((string)property.Value)
                {
                    case "uint16":
                        properties[property.Key] = (ushort)value;
                        break;
                    case "uint32":
                        properties[property.Key] = (uint)value;
                        break;
                    case "uint64":
                        properties[property.Key] = (ulong)value;
                        break;
                    case "boolean":
                        properties[property.Key] = (bool)value;
                        break;
                    case "char16":
                        string letter = (string)value;
                        properties[property.Key] = letter.Length == 0 ? '\0' : letter[0];
                        break;
                    default:
                        properties[property.Key] = (string)value;
                        break;
                }
            }
            return properties;
        }

        internal void Save()
        {
            JsonSerializerOptions options = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            File.WriteAllText(this._file, this._root.ToJsonString(options));
        }

        private string _file;
        private JsonObject _root;
    }
}
