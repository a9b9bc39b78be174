// Stand-in for System.Management and the WMI service, which this machine lacks: the members PBEx calls,
// answering from WmiRepository, the machine's part; names and values compare ignoring case.
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using MethodBody = System.Func<System.Management.ManagementObject, System.Management.ManagementBaseObject, object>;

namespace System.Management
{
	public enum CimType
	{
		UInt8, SInt8, UInt16, SInt16, UInt32, SInt32, UInt64, SInt64, Real32, Real64, Boolean, String, DateTime, Char16, Object, Reference
	}

	public class PropertyData
	{
		static readonly System.Type[] types = { typeof(byte), typeof(sbyte), typeof(ushort), typeof(short), typeof(uint), typeof(int), typeof(ulong), typeof(long), typeof(float), typeof(double), typeof(bool), typeof(string), typeof(DateTime), typeof(char) };
		public string Name;
		public object Value;
		internal CimType? Declared; // as the class declares it

		public CimType Type
		{
			get
			{
				// The type comes from the value's CLR type, or from the element type for arrays,
				// unless Declared is set, so a null reads as Object; System.Management takes it
				// from the class definition.
				int index = Array.IndexOf(types, Value is Array ? Value.GetType().GetElementType() : Value?.GetType());
				return Declared ?? (index < 0 ? CimType.Object : (CimType)index);
			}
		}
	}

	public class ManagementBaseObject
	{
		public List<PropertyData> Properties = new List<PropertyData>();

		public object this[string name]
		{
			get
			{
				return Properties.Find(p => WmiRepository.Same(p.Name, name))?.Value;
			}
			set
			{
				PropertyData prop = Properties.Find(p => WmiRepository.Same(p.Name, name));
				if (prop == null)
				{
					prop = new PropertyData { Name = name };
					Properties.Add(prop);
				}
				prop.Value = value;
			}
		}
	}

	public class ManagementObject : ManagementBaseObject
	{
		internal string Scope;
		internal string ClassName;
		ManagementObject bound;

		internal ManagementObject()
		{
		}

		public ManagementObject(string scope, string path, object options)
		{
			Match m = Regex.Match(path, @"^(\w+)(?:\.(\w+)=(.+))?$");
			ClassName = m.Groups[1].Value;
			if (m.Groups[2].Success)
			{
				bound = WmiRepository.Of(scope, ClassName).Find(o => WmiRepository.Same(o[m.Groups[2].Value], m.Groups[3].Value));
			}
			else if (m.Success)
			{
				bound = this;
			}
			if (bound == null)
			{
				// The stub binds here and throws ArgumentException when no instance matches;
				// System.Management binds on first use and throws ManagementException then.
				throw new ArgumentException();
			}
		}

		public ManagementBaseObject GetMethodParameters(string method)
		{
			// The stub gives an empty object, so any parameter name can be set; System.Management
			// gives the method's declared in-parameters.
			return WmiRepository.Methods.ContainsKey(ClassName + "." + method) ? new ManagementBaseObject() : throw new ArgumentException();
		}

		public ManagementBaseObject InvokeMethod(string method, ManagementBaseObject inParams, object options)
		{
			ManagementBaseObject outParams = new ManagementBaseObject();
			outParams["ReturnValue"] = WmiRepository.Methods[ClassName + "." + method](bound, inParams);
			return outParams;
		}
	}

	public class ManagementObjectSearcher
	{
		readonly string scope;
		readonly string query;

		public ManagementObjectSearcher(string scope, string query)
		{
			this.scope = scope;
			this.query = query;
		}

		public List<ManagementObject> Get()
		{
			Match m = Regex.Match(query, @"^\s*SELECT\s+(\*|\w+(?:\s*,\s*\w+)*)\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*(.+?))?\s*$", RegexOptions.IgnoreCase);
			if (!m.Success)
			{
				// The stub parses only a select list, one class and one equality test;
				// System.Management throws ManagementException for an invalid query.
				throw new ArgumentException();
			}
			string[] selected = Regex.Split(m.Groups[1].Value, @"\s*,\s*");
			List<ManagementObject> results = new List<ManagementObject>();
			foreach (ManagementObject instance in WmiRepository.Of(scope, m.Groups[2].Value))
			{
				if (!m.Groups[3].Success || WmiRepository.Same(instance[m.Groups[3].Value], m.Groups[4].Value))
				{
					ManagementObject result = new ManagementObject();
					result.Properties = instance.Properties.FindAll(p => selected[0] == "*" || Array.Exists(selected, s => WmiRepository.Same(p.Name, s)));
					results.Add(result);
				}
			}
			return results;
		}
	}

	public class WqlEventQuery
	{
		internal readonly string Query;

		public WqlEventQuery(string query)
		{
			Query = query;
		}
	}

	public class EventWatcherOptions
	{
		public TimeSpan Timeout = System.Threading.Timeout.InfiniteTimeSpan;
	}

	public class ManagementEventWatcher
	{
		public EventWatcherOptions Options = new EventWatcherOptions();
		readonly string eventClass;

		public ManagementEventWatcher(WqlEventQuery query)
		{
			eventClass = Regex.Match(query.Query, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
		}

		public ManagementBaseObject WaitForNextEvent()
		{
			Stopwatch watch = Stopwatch.StartNew();
			lock (WmiRepository.Events)
			{
				while (true)
				{
					int index = WmiRepository.Events.FindIndex(e => WmiRepository.Same(e, eventClass));
					if (index >= 0)
					{
						WmiRepository.Events.RemoveAt(index);
						return new ManagementBaseObject();
					}
					bool limited = Options.Timeout != System.Threading.Timeout.InfiniteTimeSpan;
					TimeSpan left = limited ? Options.Timeout - watch.Elapsed : Options.Timeout;
					if (limited && left <= TimeSpan.Zero)
					{
						// On timeout, System.Management throws ManagementException rather than
						// TimeoutException.
						throw new TimeoutException();
					}
					Monitor.Wait(WmiRepository.Events, left);
				}
			}
		}

		public void Stop()
		{
		}
	}

	public static class WmiRepository
	{
		internal static readonly List<ManagementObject> Instances = new List<ManagementObject>();
		internal static readonly Dictionary<string, MethodBody> Methods = new Dictionary<string, MethodBody>(StringComparer.OrdinalIgnoreCase);
		internal static readonly List<string> Events = new List<string>();

		public static ManagementObject Add(string scope, string className)
		{
			ManagementObject instance = new ManagementObject { Scope = scope, ClassName = className };
			Instances.Add(instance);
			return instance;
		}

		public static void AddMethod(string className, string method, MethodBody body)
		{
			Methods[className + "." + method] = body;
		}

		public static void Raise(string eventClass)
		{
			lock (Events)
			{
				Events.Add(eventClass);
				Monitor.PulseAll(Events);
			}
		}

		internal static List<ManagementObject> Of(string scope, string className)
		{
			return Instances.FindAll(o => Same(o.Scope, scope) && Same(o.ClassName, className));
		}

		// A value against a name or a WQL literal, which may stand in quotes.
		internal static bool Same(object value, string text)
		{
			return string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture), text.Trim('\'', '"'), StringComparison.OrdinalIgnoreCase);
		}
	}
}
