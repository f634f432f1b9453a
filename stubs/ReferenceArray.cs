// A plain in-memory stand-in for the host's case database: the view of an array variable of a
// record, its entries keyed by K (text, integer, a record's wrapper, or AcsNoId for none) and
// holding V (a record's wrapper, or a real).
using System;
using AspenTech.Adb.Dictionary;
using AspenTech.Adb.Interfaces;

namespace AspenTech.Adb.Acs
{
	public class ReferenceArray<K, V>
	{
		readonly IAdbTop m_top;
		readonly AdbRecord m_owner;
		readonly string m_name;

		internal ReferenceArray(IAdbTop top, AdbRecord owner, string name)
		{
			m_top = top;
			m_owner = owner;
			m_name = name;
		}

		// Of a wrapper without a record, Length and the Find calls see an empty array; the
		// other calls need the record.
		AdbArray Items
		{
			get
			{
				if (m_owner == null)
					throw new InvalidOperationException("The array " + m_name + " belongs to no record");
				return m_owner.Array(m_name);
			}
		}

		public int Length
		{
			get { return m_owner == null ? 0 : Items.Count; }
		}

		public V ValueAtLocation(int location)
		{
			return (V)FromRaw(typeof(V), Items.m_values[location]);
		}

		public K IDAtLocation(int location)
		{
			return (K)FromRaw(typeof(K), Items.m_keys[location]);
		}

		public void Append(K id, V value)
		{
			Items.Append(ToRaw(id), ToRaw(value));
		}

		public int FindValue(V value)
		{
			return m_owner == null ? -1 : Items.IndexOfValue(ToRaw(value));
		}

		public int FindID(K id)
		{
			return m_owner == null ? -1 : Items.IndexOfKey(ToRaw(id));
		}

		// Replaces the value of the entry with this key, or appends an entry when none has it.
		public void SetValueAt(K id, V value)
		{
			int location = FindID(id);
			if (location < 0)
				Append(id, value);
			else
				Items.SetAt(location, ToRaw(value));
		}

		// The value of the entry with this key, null when none has it.
		public object ObjectValueAt(K id)
		{
			int location = FindID(id);
			return location < 0 ? null : FromRaw(typeof(V), Items.m_values[location]);
		}

		public void RemoveAtLocation(int location)
		{
			Items.RemoveAt(location);
		}

		static object ToRaw(object value)
		{
			if (value is AcsBaseRecord)
				return ((AcsBaseRecord)value).Record;
			if (value is AcsNoId)
				return null;
			return value;
		}

		object FromRaw(Type type, object raw)
		{
			if (typeof(AcsBaseRecord).IsAssignableFrom(type))
				return AcsBaseRecord.Wrap(type, m_top, raw as AdbRecord);
			if (type == typeof(AcsNoId))
				return null;
			return raw;
		}
	}
}
