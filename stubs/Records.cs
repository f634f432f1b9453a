// A plain in-memory stand-in for the host's case database: the records it stores and the
// kinds of record with their variables (the catalogue that ExtractAds lists).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using AspenTech.Adb.Acs;
using AspenTech.Adb.Interfaces;

namespace AspenTech.Adb.Dictionary
{
	public static class Const
	{
		// Keys of a case's default display units (AcsAhCase.DefaultDisplayUnits).
		public enum DefUnit { Temperature = 1, Pressure = 2, MassFlow = 3 }
	}

	// One variable of a record kind. Types: "r" real, "i" integer, "c" text, "p" record,
	// "a" array of keyed entries.
	internal class AdbVariable
	{
		internal readonly string m_id;
		internal readonly string m_type;
		internal readonly Guid m_guid;

		internal AdbVariable(Type declaringKind, string id, string type)
		{
			m_id = id;
			m_type = type;
			// A variable's guid is made from its declaring kind and name, so it is the same in
			// every run and shared by all kinds that inherit it.
			using (MD5 md5 = MD5.Create())
			{
				m_guid = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(declaringKind.Name + "." + id)));
			}
		}
	}

	// The entries of an array variable: keys (text, integer, record or none) with values
	// (records or reals).
	internal class AdbArray
	{
		readonly AdbRecord m_owner;
		readonly string m_name;
		internal readonly List<object> m_keys = new List<object>();
		internal readonly List<object> m_values = new List<object>();

		internal AdbArray(AdbRecord owner, string name)
		{
			m_owner = owner;
			m_name = name;
		}

		internal int Count
		{
			get { return m_values.Count; }
		}

		internal int IndexOfKey(object key)
		{
			for (int i = 0; i < m_keys.Count; i++)
			{
				if (Equals(m_keys[i], key))
					return i;
			}
			return -1;
		}

		internal int IndexOfValue(object value)
		{
			for (int i = 0; i < m_values.Count; i++)
			{
				if (Equals(m_values[i], value))
					return i;
			}
			return -1;
		}

		internal void Append(object key, object value)
		{
			m_keys.Add(key);
			m_values.Add(value);
			if (value is AdbRecord)
				((AdbRecord)value).m_array = this;
			m_owner.m_top.Changed(m_owner, AcsChangeType.ADDED, m_name, m_values.Count - 1, value);
		}

		internal void SetAt(int i, object value)
		{
			m_values[i] = value;
			m_owner.m_top.Changed(m_owner, AcsChangeType.ACS_CT_MODINDEX, m_name, i, value);
		}

		internal void RemoveAt(int i)
		{
			if (m_values[i] is AdbRecord && ((AdbRecord)m_values[i]).m_array == this)
				((AdbRecord)m_values[i]).m_array = null;
			m_keys.RemoveAt(i);
			m_values.RemoveAt(i);
			m_owner.m_top.Changed(m_owner, AcsChangeType.ACS_CT_MODIFY, m_name, i, null);
		}
	}

	// A record: the values of one object of the case, by variable name. Every change is
	// reported to the database, which passes it on to those who asked to be notified.
	public abstract class AdbRecord
	{
		internal AdbDatabase m_top;
		internal int m_id;
		// The array holding this record, whose text key follows the record's ID.
		internal AdbArray m_array;
		internal readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
		internal readonly Dictionary<string, AdbArray> m_arrays = new Dictionary<string, AdbArray>();

		static readonly Dictionary<Type, List<AdbVariable>> s_catalogue = new Dictionary<Type, List<AdbVariable>>();

		public IAdbTop Top
		{
			get { return m_top; }
		}

		// The value of a real, integer, text or record variable; null when unset or unknown.
		public object GetValue(string id)
		{
			object value;
			m_values.TryGetValue(id, out value);
			return value;
		}

		public void SetValue(string id, object value)
		{
			AdbVariable var = Variable(id);
			if (var == null || var.m_type == "a")
				throw new ArgumentException(GetType().Name + " has no value variable " + id);
			if (value != null)
			{
				switch (var.m_type)
				{
					case "r": value = Convert.ToDouble(value); break;
					case "i": value = Convert.ToInt32(value); break;
					case "c": value = value.ToString(); break;
					case "p":
						if (!(value is AdbRecord))
							throw new ArgumentException(id + " takes a record");
						break;
				}
			}
			m_values[id] = value;
			if (id == "ID" && m_array != null)
			{
				int location = m_array.IndexOfValue(this);
				if (m_array.m_keys[location] is string)
					m_array.m_keys[location] = value;
			}
			m_top.Changed(this, AcsChangeType.ACS_CT_MODIFY, id, -1, value);
		}

		internal AdbArray Array(string id)
		{
			AdbArray array;
			if (!m_arrays.TryGetValue(id, out array))
			{
				AdbVariable var = Variable(id);
				if (var == null || var.m_type != "a")
					throw new ArgumentException(GetType().Name + " has no array " + id);
				array = new AdbArray(this, id);
				m_arrays[id] = array;
			}
			return array;
		}

		internal List<AdbVariable> Variables
		{
			get { return Catalogue(GetType()); }
		}

		internal AdbVariable Variable(string id)
		{
			foreach (AdbVariable var in Variables)
			{
				if (var.m_id == id)
					return var;
			}
			return null;
		}

		// The variables of a kind: those its base kinds declare first, then its own. Each kind
		// declares its own in a static string array named Declared ("name type").
		internal static List<AdbVariable> Catalogue(Type kind)
		{
			List<AdbVariable> vars;
			if (s_catalogue.TryGetValue(kind, out vars))
				return vars;
			vars = new List<AdbVariable>();
			if (kind.BaseType != null && typeof(AdbRecord).IsAssignableFrom(kind.BaseType))
				vars.AddRange(Catalogue(kind.BaseType));
			FieldInfo field = kind.GetField("Declared", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
			if (field != null)
			{
				foreach (string s in (string[])field.GetValue(null))
				{
					string[] parts = s.Split(' ');
					vars.Add(new AdbVariable(kind, parts[0], parts[1]));
				}
			}
			s_catalogue[kind] = vars;
			return vars;
		}

		public override string ToString()
		{
			string id = GetValue("ID") as string;
			return id ?? GetType().Name;
		}
	}

	// The case's root record.
	[Guid("E1D1388A-2059-4D8C-B43A-82229C0E2D94")]
	public class AdbTop : AdbRecord
	{
		static readonly string[] Declared = { "Flowsheet p", "Case p", "ComponentList p", "PlantViewXML c" };
	}

	[Guid("422A4A93-CCDE-48FB-A488-D0AD6A1EF21F")]
	public class AdbFlowsheet : AdbRecord
	{
		static readonly string[] Declared = { "FlowsheetName c", "Blocks a", "Streams a", "Annotations a" };
	}

	// The flowsheet record of a P&ID case.
	[Guid("5B3E111D-B7BC-4BB0-85CF-D2503789A325")]
	public class AdbPID : AdbFlowsheet
	{
	}

	[Guid("752FB119-FACA-4088-A7F2-920ACEFF90CB")]
	public class AdbBlock : AdbRecord
	{
		static readonly string[] Declared = { "ID c", "PfsBlock p", "SubFlowsheets a" };
	}

	[Guid("8D33A94B-1C86-41CD-B88D-8F3441C45649")]
	public class AdbStream : AdbRecord
	{
		static readonly string[] Declared = { "ID c", "PfsStream p", "Source p", "Destination p", "Substreams a",
			"Temperature r", "Pressure r", "MassFlow r", "VaporFraction r", "Vapor p", "Liquid1 p", "Liquid2 p" };
	}

	// A stream end: the block it is joined to and the block's port.
	[Guid("E28ED1C6-F8D7-4B82-BEF0-7C9050A64E1B")]
	public class AdbConnection : AdbRecord
	{
		static readonly string[] Declared = { "Block p", "PortName c" };
	}

	// A substream, or one phase of a stream.
	[Guid("4636B04D-A24F-4FBD-9861-0A61DEB76047")]
	public class AdbSubstream : AdbRecord
	{
		static readonly string[] Declared = { "Temperature r", "Pressure r", "MassFlow r", "MassFractions a", "MoleFractions a" };
	}

	// Drawing records (the layout kept with the case).
	[Guid("12E82809-EC63-4DCA-B162-61D470236A0E")]
	public class AdbPfsBlock : AdbRecord
	{
		static readonly string[] Declared = { "Position p", "LabelPosition p", "Icon p" };
	}

	// A drawn stream is drawn like a block, with a route and two ends besides.
	[Guid("E2316478-9940-4207-882A-53FCACE4EA06")]
	public class AdbPfsStream : AdbPfsBlock
	{
		static readonly string[] Declared = { "Route p", "SourcePort p", "SinkPort p" };
	}

	[Guid("4C9644D6-6E07-4F63-B2B9-80CE5FF82835")]
	public class AdbPfsConnection : AdbRecord
	{
		static readonly string[] Declared = { "IconPort c", "Offset p", "Direction c" };
	}

	[Guid("AF9C7BD5-E907-4590-835D-A6270886CB84")]
	public class AdbRoute : AdbRecord
	{
		static readonly string[] Declared = { "Points a" };
	}

	[Guid("0320FE8B-8338-4E82-8E1D-670A751B9392")]
	public class AdbCoordinate : AdbRecord
	{
		static readonly string[] Declared = { "X r", "Y r" };
	}

	[Guid("D7D63518-4159-403E-8FE3-293EFE126670")]
	public class AdbIcon : AdbRecord
	{
		static readonly string[] Declared = { "ModelName c", "IconName c", "IconDefinition c",
			"ScaleX r", "ScaleY r", "Modifier i", "Mirror i" };
	}

	[Guid("F18C1926-E408-4EB9-BF5C-03CA8768AF00")]
	public class AdbAnnotation : AdbRecord
	{
		static readonly string[] Declared = { "ID c", "PfsBlock p", "AttachTo c" };
	}

	[Guid("3D837AA6-0299-4441-96DE-208A580F6B79")]
	public class AdbCase : AdbRecord
	{
	}

	// The case of the second simulator kind: it carries default display units.
	[Guid("3EC944F0-2F6A-47B1-8473-DCDC8DCD4C78")]
	public class AdbAhCase : AdbCase
	{
		static readonly string[] Declared = { "DefaultDisplayUnits a" };
	}

	[Guid("27B71F11-BE94-40B4-8820-1938A17DF125")]
	public class AdbUnitConversion : AdbRecord
	{
		static readonly string[] Declared = { "DisplayName c" };
	}

	[Guid("368536DF-9844-4232-A766-45FA79E9B4ED")]
	public class AdbComponents : AdbRecord
	{
		static readonly string[] Declared = { "Components a" };
	}

	[Guid("411AAE57-E767-4328-903F-EADD4A134E34")]
	public class AdbComponent : AdbRecord
	{
		static readonly string[] Declared = { "ID c" };
	}

	// Unit operations of the first simulator kind. Block variables go by short names (a smart
	// icon's field with adsmap="BLOCK.TEMP" shows TEMP); stream variables by the names
	// pfslib reads (Temperature, Pressure, MassFlow...).
	[Guid("2141A029-7D41-4596-BE19-BCEC80E6BEBF")]
	public class AdbApMixer : AdbBlock
	{
	}

	[Guid("27A8EF8A-5053-4987-84EA-333A1CA22675")]
	public class AdbApFSplit : AdbBlock
	{
	}

	[Guid("FB82A446-4AC7-4E7F-9CB1-6709C9C46DEF")]
	public class AdbApFlash2 : AdbBlock
	{
	}

	[Guid("48F0F206-A98D-476B-982E-14CF0C214EAA")]
	public class AdbApHeater : AdbBlock
	{
		static readonly string[] Declared = { "TEMP r", "PRES r" };
	}

	[Guid("3BD30C1F-3A70-4CCE-B789-2D94BF5A3657")]
	public class AdbApHeatExchanger : AdbBlock
	{
	}

	[Guid("3ED0130E-A022-4729-99BB-09DB9B94709E")]
	public class AdbApPump : AdbBlock
	{
	}

	[Guid("28E937B3-1499-4A34-8467-B285A92DDCCF")]
	public class AdbApValve : AdbBlock
	{
	}

	[Guid("F78D9F78-3F0D-4BF9-84EC-8BA1E99183EE")]
	public class AdbApRadFrac : AdbBlock
	{
	}

	// A block that holds a subflowsheet.
	[Guid("47FD477A-3766-4D3E-A4C4-27814C0BB506")]
	public class AdbApHierarchy : AdbBlock
	{
	}

	// Unit operations of the second simulator kind.
	[Guid("CCCEB614-402A-4266-89C2-7A2333EF3C33")]
	public class AdbFlash : AdbBlock
	{
	}

	[Guid("CB7C7472-43E0-453C-B0E1-F6B9AA9E9AC1")]
	public class AdbTank : AdbBlock
	{
	}

	// Streams of the first simulator kind.
	[Guid("E1D62E90-50BB-47B5-8489-855093063B78")]
	public class AdbApMaterialStream : AdbStream
	{
	}

	[Guid("7A571492-C02A-4902-BEE9-B25646065649")]
	public class AdbApHeatStream : AdbStream
	{
	}

	[Guid("09B580ED-8CE5-47E4-9CC2-A115E6582263")]
	public class AdbApWorkStream : AdbStream
	{
	}
}
