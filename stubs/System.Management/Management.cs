// Stand-in for WMI (System.Management) and the UWF provider it serves; not part of the product.
// Mono's System.Management throws NotImplementedException. This assembly holds only the members
// ProcmanHelperSvc calls and models the UWF classes UWF_Filter, UWF_Overlay, UWF_OverlayConfig
// and UWF_Volume on a state file of key=value lines named by the environment variable UWF_STATE:
// "Class.Property" for a single instance, "Class.N.Property" for instance N. The file is read at
// each query and written by the methods. Values: True/False, whole numbers (UInt32), text; an
// empty value is null. UWF_Volume's exclusions are "Exclusions=path;path".
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementPath
    {
        public ManagementPath(string path) { Path = path; }
        public string Path { get; set; }
    }

    public class ManagementScope
    {
        public ManagementScope(string path) { Path = new ManagementPath(path); }
        public ManagementPath Path { get; set; }
    }

    public class ObjectGetOptions { }

    public class InvokeMethodOptions { }

    public class ManagementBaseObject : IDisposable
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { object value; return properties.TryGetValue(propertyName, out value) ? value : null; }
            set { properties[propertyName] = value; }
        }

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal string ClassName;
        internal string Key;   // "Class" or "Class.N" in the state file

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        /// <summary>
        /// UWF_Filter: Enable, Disable, ResetSettings (for the next session). UWF_Volume: Protect,
        /// SetBindByDriveLetter, GetExclusions (ExcludedFiles, null when there are none).
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            var state = new UwfState();
            var result = new ManagementBaseObject();
            switch (ClassName + "." + methodName)
            {
                case "UWF_Filter.Enable":
                case "UWF_Filter.Disable":
                    state.Set(Key + ".NextEnabled", methodName == "Enable" ? "True" : "False");
                    break;
                case "UWF_Filter.ResetSettings":
                    state.Set(Key + ".NextEnabled", "False");
                    foreach (string volume in state.Instances("UWF_Volume").Where(v => state.Get(v + ".CurrentSession") == "False").ToList())
                    {
                        state.Set(volume + ".Protected", "False");
                        state.Set(volume + ".Exclusions", "");
                    }
                    break;
                case "UWF_Volume.Protect":
                    state.Set(Key + ".Protected", "True");
                    break;
                case "UWF_Volume.SetBindByDriveLetter":
                    state.Set(Key + ".BindByDriveLetter", inParameters["bBindByDriveLetter"].ToString());
                    break;
                case "UWF_Volume.GetExclusions":
                    string exclusions = state.Get(Key + ".Exclusions");
                    result["ExcludedFiles"] = string.IsNullOrEmpty(exclusions) ? null : exclusions.Split(';');
                    break;
                default:
                    throw new NotSupportedException(ClassName + "." + methodName);
            }
            state.Save();
            result["ReturnValue"] = 0u;
            return result;
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects) { this.objects = objects; }

        public int Count { get { return objects.Count; } }

        public IEnumerator GetEnumerator() { return objects.GetEnumerator(); }

        public void Dispose() { }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string scope, string path, ObjectGetOptions options)
        {
            ClassName = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            var state = new UwfState();
            var instances = new List<ManagementObject>();
            foreach (string key in state.Instances(ClassName))
            {
                var instance = new ManagementObject { ClassName = ClassName, Key = key };
                foreach (var property in state.Properties(key))
                    instance[property.Key] = property.Value;
                instances.Add(instance);
            }
            return new ManagementObjectCollection(instances);
        }
    }

    /// <summary>
    /// The key=value lines of the UWF_STATE file.
    /// </summary>
    class UwfState
    {
        readonly string path = Environment.GetEnvironmentVariable("UWF_STATE");
        readonly List<string> lines;

        public UwfState()
        {
            lines = File.ReadAllLines(path).ToList();
        }

        public string Get(string key)
        {
            string line = lines.FirstOrDefault(l => l.StartsWith(key + "="));
            return line == null ? null : line.Substring(key.Length + 1);
        }

        public void Set(string key, string value)
        {
            int index = lines.FindIndex(l => l.StartsWith(key + "="));
            if (index < 0)
                lines.Add(key + "=" + value);
            else
                lines[index] = key + "=" + value;
        }

        public void Save()
        {
            File.WriteAllLines(path, lines);
        }

        /// <summary>
        /// "Class" or "Class.N" for each instance of the class.
        /// </summary>
        public IEnumerable<string> Instances(string className)
        {
            return lines.Where(l => l.StartsWith(className + ".") && l.Contains("="))
                        .Select(l => l.Substring(0, l.IndexOf('=')))
                        .Select(k => k.Substring(0, k.LastIndexOf('.')))
                        .Distinct();
        }

        public IEnumerable<KeyValuePair<string, object>> Properties(string instance)
        {
            foreach (string line in lines.Where(l => l.StartsWith(instance + ".") && l.Contains("=")))
            {
                string name = line.Substring(instance.Length + 1, line.IndexOf('=') - instance.Length - 1);
                if (name.Contains("."))
                    continue;   // a property of an instance "instance.N"
                string text = line.Substring(line.IndexOf('=') + 1);
                bool flag;
                uint number;
                object value = text.Length == 0 ? null
                             : bool.TryParse(text, out flag) ? (object)flag
                             : uint.TryParse(text, out number) ? (object)number
                             : text;
                yield return new KeyValuePair<string, object>(name, value);
            }
        }
    }
}
