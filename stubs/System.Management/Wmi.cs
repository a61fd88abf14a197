// Stand-in for System.Management (WMI), which throws NotImplementedException under Mono (README,
// "Stand-ins"). Only the classes and members that GardaTo calls, answering the query forms it
// sends from a plain text description of the attached hardware: the file named by the
// environment variable WMI_DESCRIPTION (no file: nothing attached). Each line is one instance:
// its class, then tab-separated Property=Value pairs, the first being its key. An instance with
// Antecedent and Dependent properties, each "Class.KeyProperty=value", is an association between
// the two instances they name. Lines starting with # are comments.
//
// Queries: "select ... from Class [where P = 'v' | P Like '%v%' joined by Or / And]" and
// "associators of {Class.Key='value'} where AssocClass = A | ResultClass = R". A watcher on
// "__InstanceCreationEvent ... TargetInstance ISA 'Class'" reads the file again at its
// WithinInterval and raises EventArrived for each new association of that class.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public class ManagementBaseObject : IDisposable
    {
        internal string ClassName;
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal string Key;

        /// <summary>
        /// Only a getter here; the System.Management indexer also has a setter, so a property
        /// cannot be assigned through this stub.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                object value;
                if (!Values.TryGetValue(propertyName, out value))
                    throw new ManagementException("Not found");
                return value;
            }
        }

        public PropertyDataCollection Properties { get { return new PropertyDataCollection(this); } }

        /// <summary>
        /// Does nothing in this stub; in System.Management, Dispose releases the underlying WMI
        /// object.
        /// </summary>
        public void Dispose() { }

        /// <summary>The object path of this instance, as WMI writes it in an association.</summary>
        internal string Path
        {
            get { return @"\\.\root\cimv2:" + ClassName + "." + Key + "=\"" + ((string)Values[Key]).Replace(@"\", @"\\") + "\""; }
        }

        internal bool Is(string className, string key, string value)
        {
            return string.Equals(ClassName, className, StringComparison.OrdinalIgnoreCase) &&
                Values.ContainsKey(key) && string.Equals((string)Values[key], value, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementBaseObject Antecedent, Dependent;

        public ManagementObjectCollection GetRelated(string relatedClass)
        {
            return new ManagementObjectCollection(Hardware.Read().Related(this, null).Where(o => o.ClassName.Equals(relatedClass, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public class ManagementClass : ManagementObject
    {
        private readonly string _className;

        public ManagementClass(string path)
        {
            _className = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(Hardware.Read().Objects.Where(o => o.ClassName.Equals(_className, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(IEnumerable<ManagementObject> objects)
        {
            _objects = objects.ToList();
        }

        public int Count { get { return _objects.Count; } }

        public IEnumerator GetEnumerator() { return _objects.GetEnumerator(); }

        public void Dispose() { }
    }

    public class ManagementObjectSearcher
    {
        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString.Trim();
        }

        public ManagementObjectCollection Get()
        {
            var hardware = Hardware.Read();
            Match m = Regex.Match(_query, @"^associators\s+of\s+\{(\w+)\.(\w+)='(.*)'\}\s+where\s+(AssocClass|ResultClass)\s*=\s*(\w+)$", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                var source = hardware.Objects.Where(o => o.Is(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value));
                bool byAssociation = m.Groups[4].Value.Equals("AssocClass", StringComparison.OrdinalIgnoreCase);
                return new ManagementObjectCollection(source.SelectMany(o => hardware.Related(o, byAssociation ? m.Groups[5].Value : null))
                    .Where(o => byAssociation || o.ClassName.Equals(m.Groups[5].Value, StringComparison.OrdinalIgnoreCase)));
            }

            m = Regex.Match(_query, @"^select\s+.+?\s+from\s+(\w+)(?:\s+where\s+(.+))?$", RegexOptions.IgnoreCase);
            if (!m.Success)
                throw new ManagementException("Invalid query");
            var conditions = Regex.Matches(m.Groups[2].Value, @"(\w+)\s*(=|Like)\s*'((?:[^'\\]|\\.)*)'\s*(Or|And)?", RegexOptions.IgnoreCase).Cast<Match>().ToList();
            return new ManagementObjectCollection(hardware.Objects.Where(o =>
                o.ClassName.Equals(m.Groups[1].Value, StringComparison.OrdinalIgnoreCase) && Matches(o, conditions)));
        }

        /// <summary>Conditions joined left to right by Or and And.</summary>
        private static bool Matches(ManagementBaseObject o, List<Match> conditions)
        {
            bool result = true;
            string join = "And";
            foreach (Match c in conditions)
            {
                object value;
                string literal = Regex.Replace(c.Groups[3].Value, @"\\(.)", "$1");
                // Only % and _ act as wildcards here, and brackets are escaped, so they match
                // literally; WQL's LIKE also treats [ ] and [^ ] as character sets.
                bool holds = o.Values.TryGetValue(c.Groups[1].Value, out value) && (c.Groups[2].Value == "="
                    ? string.Equals((string)value, literal, StringComparison.OrdinalIgnoreCase)
                    : Regex.IsMatch((string)value, "^" + Regex.Escape(literal).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase));
                result = join.Equals("Or", StringComparison.OrdinalIgnoreCase) ? result || holds : result && holds;
                join = c.Groups[4].Value;
            }
            return result;
        }
    }

    public class PropertyData
    {
        public string Name { get; internal set; }
        public object Value { get; internal set; }
    }

    public class PropertyDataCollection
    {
        private readonly ManagementBaseObject _owner;

        internal PropertyDataCollection(ManagementBaseObject owner)
        {
            _owner = owner;
        }

        public PropertyData this[string propertyName]
        {
            get { return new PropertyData { Name = propertyName, Value = _owner[propertyName] }; }
        }
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    public class WqlEventQuery
    {
        public string EventClassName { get; set; }
        public TimeSpan WithinInterval { get; set; }
        public string Condition { get; set; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class EventArrivedEventArgs : EventArgs
    {
        public ManagementBaseObject NewEvent { get; internal set; }
    }

    public class ManagementEventWatcher : IDisposable
    {
        private readonly WqlEventQuery _query;
        private Timer _timer;
        private HashSet<string> _known;

        public ManagementEventWatcher(WqlEventQuery query)
        {
            _query = query;
        }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            _known = new HashSet<string>(Instances().Select(Id));
            _timer = new Timer(Poll, null, _query.WithinInterval, Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            if (_timer != null)
                _timer.Dispose();
            _timer = null;
        }

        public void Dispose()
        {
            Stop();
        }

        private IEnumerable<ManagementObject> Instances()
        {
            string className = Regex.Match(_query.Condition ?? "", @"ISA\s+'(\w+)'", RegexOptions.IgnoreCase).Groups[1].Value;
            return Hardware.Read().Objects.Where(o => o.ClassName.Equals(className, StringComparison.OrdinalIgnoreCase));
        }

        private static string Id(ManagementObject o)
        {
            return o.Antecedent.Path + "|" + o.Dependent.Path;
        }

        private void Poll(object state)
        {
            var now = Instances().ToList();
            foreach (var o in now.Where(o => !_known.Contains(Id(o))))
            {
                var e = new ManagementBaseObject { ClassName = _query.EventClassName };
                e.Values["TargetInstance"] = o;
                var handler = EventArrived;
                if (handler != null)
                    handler(this, new EventArrivedEventArgs { NewEvent = e });
            }
            _known = new HashSet<string>(now.Select(Id));
            if (_timer != null)
                _timer.Change(_query.WithinInterval, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>The description file's instances, read anew for each query.</summary>
    internal class Hardware
    {
        public const string DescriptionVariable = "WMI_DESCRIPTION";

        public readonly List<ManagementObject> Objects = new List<ManagementObject>();

        public static Hardware Read()
        {
            var hardware = new Hardware();
            string path = Environment.GetEnvironmentVariable(DescriptionVariable);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return hardware;
            foreach (var line in File.ReadAllLines(path).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")))
            {
                var fields = line.Split('\t');
                var o = new ManagementObject { ClassName = fields[0].Trim() };
                foreach (var field in fields.Skip(1))
                {
                    int eq = field.IndexOf('=');
                    o.Values[field.Substring(0, eq).Trim()] = field.Substring(eq + 1);
                    if (o.Key == null)
                        o.Key = field.Substring(0, eq).Trim();
                }
                hardware.Objects.Add(o);
            }
            foreach (var a in hardware.Objects.Where(o => o.Values.ContainsKey("Antecedent") && o.Values.ContainsKey("Dependent")).ToList())
            {
                a.Antecedent = hardware.Find((string)a.Values["Antecedent"]);
                a.Dependent = hardware.Find((string)a.Values["Dependent"]);
                if (a.Antecedent == null || a.Dependent == null)
                {
                    hardware.Objects.Remove(a);
                    continue;
                }
                a.Values["Antecedent"] = a.Antecedent.Path;
                a.Values["Dependent"] = a.Dependent.Path;
            }
            return hardware;
        }

        private ManagementObject Find(string reference)
        {
            Match m = Regex.Match(reference, @"^(\w+)\.(\w+)=(.*)$");
            return Objects.FirstOrDefault(o => o.Antecedent == null && o.Is(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value));
        }

        /// <summary>Instances linked to o by an association, of the given association class or any.</summary>
        public IEnumerable<ManagementObject> Related(ManagementBaseObject o, string assocClass)
        {
            foreach (var a in Objects.Where(x => x.Antecedent != null && (assocClass == null || x.ClassName.Equals(assocClass, StringComparison.OrdinalIgnoreCase))))
            {
                if (a.Antecedent.Path == o.Path) yield return (ManagementObject)a.Dependent;
                else if (a.Dependent.Path == o.Path) yield return (ManagementObject)a.Antecedent;
            }
        }
    }
}
