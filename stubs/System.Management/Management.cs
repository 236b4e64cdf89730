// Stand-in for the framework's System.Management (the WMI client), which Mono does not implement.
// It holds only the members that Diagnostics calls and answers their queries from the XML
// repository named by the environment variable WMI_REPOSITORY, read at each query:
//   SELECT * | a, b FROM Class [WHERE Property = 'text' | number]
//   ASSOCIATORS OF {Class.Key='value'} WHERE AssocClass = Association
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        static readonly Regex Select = new Regex(
            @"^\s*SELECT\s+(?<names>.+?)\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<property>\w+)\s*=\s*('(?<value>[^']*)'|(?<value>-?\d+)))?\s*$",
            RegexOptions.IgnoreCase);

        static readonly Regex Associators = new Regex(
            @"^\s*ASSOCIATORS\s+OF\s+\{(?<path>[^}]*)\}\s+WHERE\s+AssocClass\s*=\s*(?<association>\w+)\s*$",
            RegexOptions.IgnoreCase);

        // An object path such as Win32_DiskPartition.DeviceID="Disk #0, Partition #0".
        static readonly Regex ObjectPath = new Regex(@"^\s*(?<class>\w+)\.(?<key>\w+)\s*=\s*(""(?<value>[^""]*)""|'(?<value>[^']*)')\s*$");

        readonly string _query;

        public ManagementObjectSearcher(string query)
        {
            _query = query;
        }

        public ManagementObjectCollection Get()
        {
            var path = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new FileNotFoundException("WMI repository not found: " + path);

            var instances = XDocument.Load(path).Root.Elements("instance").Select(Read).ToList();

            var select = Select.Match(_query);
            if (select.Success)
            {
                var found = instances.Where(i => Same(i.Class, select.Groups["class"].Value));
                if (select.Groups["property"].Success)
                    found = found.Where(i => Same(Text(Find(i, select.Groups["property"].Value)?.Value), select.Groups["value"].Value));

                var names = select.Groups["names"].Value.Trim();
                if (names != "*")
                    found = found.Select(i => Project(i, names.Split(',').Select(n => n.Trim())));

                return new ManagementObjectCollection(found.ToList());
            }

            var associators = Associators.Match(_query);
            if (associators.Success)
            {
                var source = ObjectPath.Match(associators.Groups["path"].Value);
                var result = new List<ManagementObject>();
                foreach (var association in instances.Where(i => Same(i.Class, associators.Groups["association"].Value)))
                {
                    var references = association.Properties.Select(p => ObjectPath.Match(Text(p.Value))).Where(m => m.Success).ToList();
                    if (!references.Any(r => Names(r, source)))
                        continue;

                    foreach (var other in references.Where(r => !Names(r, source)))
                        result.AddRange(instances.Where(i => Same(i.Class, other.Groups["class"].Value) &&
                                                             Same(Text(Find(i, other.Groups["key"].Value)?.Value), other.Groups["value"].Value)));
                }

                return new ManagementObjectCollection(result);
            }

            // An unsupported query throws ArgumentException in this stub, while System.Management
            // reports a query that WMI rejects with a ManagementException.
            throw new ArgumentException("Unsupported query: " + _query);
        }

        public void Dispose()
        {
        }

        static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        static bool Names(Match reference, Match path) =>
            path.Success && Same(reference.Groups["class"].Value, path.Groups["class"].Value) &&
            Same(reference.Groups["key"].Value, path.Groups["key"].Value) && reference.Groups["value"].Value == path.Groups["value"].Value;

        static string Text(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        static PropertyData Find(ManagementObject instance, string name) =>
            instance.Properties.FirstOrDefault(p => Same(p.Name, name));

        // Selected names that the instance lacks read as null.
        static ManagementObject Project(ManagementObject instance, IEnumerable<string> names) =>
            new ManagementObject(instance.Class, names.Select(n => Find(instance, n) ?? new PropertyData(n, null)));

        static ManagementObject Read(XElement instance) =>
            new ManagementObject((string)instance.Attribute("class"),
                instance.Elements("property").Select(p => new PropertyData((string)p.Attribute("name"), Value(p))));

        static object Value(XElement property)
        {
            var type = (string)property.Attribute("type") ?? "String";
            if (!type.EndsWith("[]"))
                return Convert.ChangeType(property.Value, Type.GetType("System." + type, true), CultureInfo.InvariantCulture);

            var elementType = Type.GetType("System." + type.Substring(0, type.Length - 2), true);
            var items = property.Elements("item").ToList();
            var array = Array.CreateInstance(elementType, items.Count);
            for (int i = 0; i < items.Count; i++)
                array.SetValue(Convert.ChangeType(items[i].Value, elementType, CultureInfo.InvariantCulture), i);
            return array;
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>, IDisposable
    {
        readonly List<ManagementObject> _instances;

        internal ManagementObjectCollection(List<ManagementObject> instances)
        {
            _instances = instances;
        }

        public IEnumerator<ManagementObject> GetEnumerator() => _instances.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        internal ManagementBaseObject(string className, IEnumerable<PropertyData> properties)
        {
            Class = className;
            Properties = new PropertyDataCollection(properties.ToList());
        }

        internal string Class { get; }

        public PropertyDataCollection Properties { get; }

        /// <summary>
        /// A name that is not present throws ArgumentException in this stub, while
        /// System.Management throws a ManagementException.
        /// </summary>
        public object this[string propertyName] => Properties[propertyName].Value;

        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string className, IEnumerable<PropertyData> properties) : base(className, properties)
        {
        }
    }

    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        readonly List<PropertyData> _properties;

        internal PropertyDataCollection(List<PropertyData> properties)
        {
            _properties = properties;
        }

        /// <summary>
        /// A name that is not in the result throws, as WMI does.
        /// </summary>
        public PropertyData this[string propertyName] =>
            _properties.FirstOrDefault(p => string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("Not found: " + propertyName);

        public IEnumerator<PropertyData> GetEnumerator() => _properties.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }
}
