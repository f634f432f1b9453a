// A plain in-memory stand-in for the host's case database: the database itself, its manager and
// its file. The file is an XML list of the records reachable from the root record:
//   <CaseDatabase>
//     <Record id="1" kind="AdbTop">
//       <Value name="PlantViewXML">text</Value>          (reals and integers in invariant form)
//       <Value name="Flowsheet" ref="2" />               (a record)
//       <Array name="Blocks"><Item key="B1" ref="3" /></Array>
//     </Record> ...
// Array items carry a text key (key), an integer key (ikey), a record key (keyref) or none,
// and a record (ref) or a real (value).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using System.Xml;
using AspenTech.Adb.Acs;
using AspenTech.Adb.Dictionary;

namespace AspenTech.Adb.Interfaces
{
	public interface IAdbTop
	{
		AdbRecord CreateRecord(Guid classGuid);
		void PurgeCache();
		void Rename(string filename);
	}

	public interface IAdbTopNotify
	{
		void PushHoldNotifies();
		void PopHoldNotifies();
	}

	public interface IAdbManager
	{
		IAdbTop OpenDatabase(string filename);
		IAdbTop CreateDatabase(string filename);
	}

	internal class AdbManager : IAdbManager
	{
		public IAdbTop OpenDatabase(string filename)
		{
			AdbDatabase db = new AdbDatabase(filename);
			db.Load();
			return db;
		}

		public IAdbTop CreateDatabase(string filename)
		{
			AdbDatabase db = new AdbDatabase(filename);
			db.m_root = db.CreateRecord(typeof(AdbTop).GUID);
			db.PurgeCache();
			return db;
		}
	}

	internal class AdbDatabase : IAdbTop, IAdbTopNotify
	{
		string m_path;
		int m_nextId = 1;
		internal AdbRecord m_root;
		readonly List<AcsNotifyRequest> m_requests = new List<AcsNotifyRequest>();
		int m_hold;
		readonly List<KeyValuePair<AcsNotifyRequest, IAcsNotification>> m_held = new List<KeyValuePair<AcsNotifyRequest, IAcsNotification>>();

		static Dictionary<Guid, Type> s_kinds;

		internal AdbDatabase(string path)
		{
			m_path = path;
		}

		static Type Kind(Guid classGuid)
		{
			if (s_kinds == null)
			{
				s_kinds = new Dictionary<Guid, Type>();
				foreach (Type t in typeof(AdbRecord).Assembly.GetTypes())
				{
					if (t.IsSubclassOf(typeof(AdbRecord)) && !t.IsAbstract)
						s_kinds[t.GUID] = t;
				}
			}
			Type kind;
			s_kinds.TryGetValue(classGuid, out kind);
			return kind;
		}

		public AdbRecord CreateRecord(Guid classGuid)
		{
			Type kind = Kind(classGuid);
			if (kind == null)
				throw new ArgumentException("No record kind has the class guid " + classGuid);
			return NewRecord(kind, m_nextId++);
		}

		AdbRecord NewRecord(Type kind, int id)
		{
			AdbRecord record = (AdbRecord)Activator.CreateInstance(kind);
			record.m_top = this;
			record.m_id = id;
			return record;
		}

		// Writes the case to its file.
		public void PurgeCache()
		{
			Save();
		}

		// The database file takes the new name; later writes go there.
		public void Rename(string filename)
		{
			if (File.Exists(m_path) && Path.GetFullPath(m_path) != Path.GetFullPath(filename))
			{
				if (File.Exists(filename))
					File.Delete(filename);
				File.Move(m_path, filename);
			}
			m_path = filename;
		}

		// While held (nested pushes count), notifications are queued; the last pop delivers them
		// in the order they were made.
		public void PushHoldNotifies()
		{
			m_hold++;
		}

		public void PopHoldNotifies()
		{
			if (m_hold == 0 || --m_hold > 0)
				return;
			List<KeyValuePair<AcsNotifyRequest, IAcsNotification>> held = new List<KeyValuePair<AcsNotifyRequest, IAcsNotification>>(m_held);
			m_held.Clear();
			Deliver(held);
		}

		internal void AddRequest(AcsNotifyRequest request)
		{
			m_requests.Add(request);
		}

		// A record was changed: every request that registered the record gets one notification
		// per tag it registered it with.
		internal void Changed(AdbRecord record, AcsChangeType type, string variable, int location, object value)
		{
			List<KeyValuePair<AcsNotifyRequest, IAcsNotification>> list = new List<KeyValuePair<AcsNotifyRequest, IAcsNotification>>();
			AcsChange change = null;
			foreach (AcsNotifyRequest request in m_requests.ToArray())
			{
				foreach (object tag in request.TagsOf(record))
				{
					if (change == null)
						change = new AcsChange(type, variable, location, Describe(record, type, variable, location, value));
					list.Add(new KeyValuePair<AcsNotifyRequest, IAcsNotification>(request, new AcsNotification(tag, change)));
				}
			}
			if (list.Count == 0)
				return;
			if (m_hold > 0)
				m_held.AddRange(list);
			else
				Deliver(list);
		}

		// Consecutive notifications for one request reach its target together.
		static void Deliver(List<KeyValuePair<AcsNotifyRequest, IAcsNotification>> list)
		{
			int i = 0;
			while (i < list.Count)
			{
				AcsNotifyRequest request = list[i].Key;
				List<IAcsNotification> group = new List<IAcsNotification>();
				while (i < list.Count && list[i].Key == request)
				{
					group.Add(list[i].Value);
					i++;
				}
				request.Deliver(group);
			}
		}

		// The change as an XML fragment, the form the change log keeps.
		static string Describe(AdbRecord record, AcsChangeType type, string variable, int location, object value)
		{
			// DeleteObject is another name of ACS_CT_DELETE; the log uses the latter.
			string name = type == AcsChangeType.ACS_CT_DELETE ? "ACS_CT_DELETE" : type.ToString();
			string s = "<SingleChange><Change type=\"" + name + "\" record=\"" + SecurityElement.Escape(record.ToString()) + "\"";
			if (variable != null)
				s += " variable=\"" + variable + "\"";
			if (location >= 0)
				s += " location=\"" + location + "\"";
			s += ">";
			if (value != null)
				s += "<NewValue><Value>" + SecurityElement.Escape(Text(value)) + "</Value></NewValue>";
			return s + "</Change></SingleChange>";
		}

		static string Text(object value)
		{
			if (value is double)
				return ((double)value).ToString("R", CultureInfo.InvariantCulture);
			if (value is int)
				return ((int)value).ToString(CultureInfo.InvariantCulture);
			return value.ToString();
		}

		void Save()
		{
			XmlDocument doc = new XmlDocument();
			XmlElement root = doc.CreateElement("CaseDatabase");
			doc.AppendChild(root);

			// Every record reachable from the root is written once, the root first.
			List<AdbRecord> records = new List<AdbRecord>();
			HashSet<AdbRecord> seen = new HashSet<AdbRecord>();
			records.Add(m_root);
			seen.Add(m_root);
			for (int n = 0; n < records.Count; n++)
			{
				AdbRecord record = records[n];
				XmlElement node = doc.CreateElement("Record");
				node.SetAttribute("id", record.m_id.ToString(CultureInfo.InvariantCulture));
				node.SetAttribute("kind", record.GetType().Name);
				foreach (AdbVariable var in record.Variables)
				{
					if (var.m_type == "a")
					{
						AdbArray array;
						if (!record.m_arrays.TryGetValue(var.m_id, out array) || array.Count == 0)
							continue;
						XmlElement anode = doc.CreateElement("Array");
						anode.SetAttribute("name", var.m_id);
						for (int i = 0; i < array.Count; i++)
						{
							XmlElement item = doc.CreateElement("Item");
							object key = array.m_keys[i];
							if (key is AdbRecord)
								item.SetAttribute("keyref", Reference((AdbRecord)key, records, seen));
							else if (key is int)
								item.SetAttribute("ikey", Text(key));
							else if (key != null)
								item.SetAttribute("key", key.ToString());
							object value = array.m_values[i];
							if (value is AdbRecord)
								item.SetAttribute("ref", Reference((AdbRecord)value, records, seen));
							else if (value != null)
								item.SetAttribute("value", Text(value));
							anode.AppendChild(item);
						}
						node.AppendChild(anode);
					}
					else
					{
						object value = record.GetValue(var.m_id);
						if (value == null)
							continue;
						XmlElement vnode = doc.CreateElement("Value");
						vnode.SetAttribute("name", var.m_id);
						if (value is AdbRecord)
							vnode.SetAttribute("ref", Reference((AdbRecord)value, records, seen));
						else
							vnode.InnerText = Text(value);
						node.AppendChild(vnode);
					}
				}
				root.AppendChild(node);
			}
			doc.Save(m_path);
		}

		static string Reference(AdbRecord record, List<AdbRecord> records, HashSet<AdbRecord> seen)
		{
			if (seen.Add(record))
				records.Add(record);
			return record.m_id.ToString(CultureInfo.InvariantCulture);
		}

		internal void Load()
		{
			XmlDocument doc = new XmlDocument();
			doc.PreserveWhitespace = true;
			doc.Load(m_path);
			XmlNodeList nodes = doc.DocumentElement.SelectNodes("Record");

			// Records first, then their values, so that references resolve in any order.
			Dictionary<string, AdbRecord> byId = new Dictionary<string, AdbRecord>();
			foreach (XmlElement node in nodes)
			{
				Type kind = typeof(AdbRecord).Assembly.GetType(typeof(AdbRecord).Namespace + "." + node.GetAttribute("kind"));
				if (kind == null || !kind.IsSubclassOf(typeof(AdbRecord)))
					throw new InvalidDataException("Unknown record kind " + node.GetAttribute("kind"));
				int id = int.Parse(node.GetAttribute("id"), CultureInfo.InvariantCulture);
				byId[node.GetAttribute("id")] = NewRecord(kind, id);
				if (id >= m_nextId)
					m_nextId = id + 1;
			}
			foreach (XmlElement node in nodes)
			{
				AdbRecord record = byId[node.GetAttribute("id")];
				foreach (XmlElement vnode in node.SelectNodes("*"))
				{
					string name = vnode.GetAttribute("name");
					AdbVariable var = record.Variable(name);
					if (var == null)
						throw new InvalidDataException(record.GetType().Name + " has no variable " + name);
					if (vnode.Name == "Array")
					{
						AdbArray array = record.Array(name);
						foreach (XmlElement item in vnode.SelectNodes("Item"))
						{
							object key = null;
							if (item.HasAttribute("keyref"))
								key = byId[item.GetAttribute("keyref")];
							else if (item.HasAttribute("ikey"))
								key = int.Parse(item.GetAttribute("ikey"), CultureInfo.InvariantCulture);
							else if (item.HasAttribute("key"))
								key = item.GetAttribute("key");
							object value = null;
							if (item.HasAttribute("ref"))
							{
								value = byId[item.GetAttribute("ref")];
								((AdbRecord)value).m_array = array;
							}
							else if (item.HasAttribute("value"))
								value = double.Parse(item.GetAttribute("value"), CultureInfo.InvariantCulture);
							array.m_keys.Add(key);
							array.m_values.Add(value);
						}
					}
					else if (vnode.HasAttribute("ref"))
						record.m_values[name] = byId[vnode.GetAttribute("ref")];
					else if (var.m_type == "r")
						record.m_values[name] = double.Parse(vnode.InnerText, CultureInfo.InvariantCulture);
					else if (var.m_type == "i")
						record.m_values[name] = int.Parse(vnode.InnerText, CultureInfo.InvariantCulture);
					else
						record.m_values[name] = vnode.InnerText;
				}
			}
			m_root = byId[((XmlElement)nodes[0]).GetAttribute("id")];
		}
	}
}
