// A plain in-memory stand-in for the host's case database: change notifications and the entry
// point to the database manager.
using System;
using System.Collections.Generic;
using AspenTech.Adb.Dictionary;
using AspenTech.Adb.Interfaces;

namespace AspenTech.Adb.Acs
{
	// ADDED: an entry was appended to an array (currentLocation is its index).
	// ACS_CT_DELETE (DeleteObject): the record itself was deleted.
	// ACS_CT_MODIFY: a value was set, or an entry was removed from an array.
	// ACS_CT_MODINDEX: the value of an array entry was replaced (currentLocation is its index).
	public enum AcsChangeType
	{
		ADDED = 1,
		ACS_CT_DELETE = 2,
		DeleteObject = ACS_CT_DELETE,
		ACS_CT_MODIFY = 3,
		ACS_CT_MODINDEX = 4
	}

	public interface IAcsChange
	{
		AcsChangeType changeType { get; }
		// The changed variable, null for a deleted record.
		string VariableName { get; }
		int currentLocation { get; }
		// The change as an XML fragment.
		string Description { get; }
	}

	public interface IAcsNotification
	{
		object notifyTag { get; }
		IAcsChange Change { get; }
	}

	public interface IAcsNotificationHolder
	{
		IEnumerable<IAcsNotification> Notifications { get; }
	}

	public delegate void AcsNotifyTarget(IAcsNotificationHolder notifications);

	internal class AcsChange : IAcsChange
	{
		readonly AcsChangeType m_type;
		readonly string m_variable;
		readonly int m_location;
		readonly string m_description;

		internal AcsChange(AcsChangeType type, string variable, int location, string description)
		{
			m_type = type;
			m_variable = variable;
			m_location = location;
			m_description = description;
		}

		public AcsChangeType changeType { get { return m_type; } }
		public string VariableName { get { return m_variable; } }
		public int currentLocation { get { return m_location; } }
		public string Description { get { return m_description; } }
	}

	internal class AcsNotification : IAcsNotification
	{
		readonly object m_tag;
		readonly IAcsChange m_change;

		internal AcsNotification(object tag, IAcsChange change)
		{
			m_tag = tag;
			m_change = change;
		}

		public object notifyTag { get { return m_tag; } }
		public IAcsChange Change { get { return m_change; } }
	}

	internal class AcsNotificationHolder : IAcsNotificationHolder
	{
		readonly List<IAcsNotification> m_notifications;

		internal AcsNotificationHolder(List<IAcsNotification> notifications)
		{
			m_notifications = notifications;
		}

		public IEnumerable<IAcsNotification> Notifications { get { return m_notifications; } }
	}

	// The records one client follows, each with the tag its notifications carry, and the target
	// they are delivered to.
	public class AcsNotifyRequest
	{
		readonly AcsNotifyTarget m_target;
		readonly List<KeyValuePair<AdbRecord, object>> m_items = new List<KeyValuePair<AdbRecord, object>>();

		public AcsNotifyRequest(IAdbTop top, AcsNotifyTarget target)
		{
			m_target = target;
			AdbDatabase db = top as AdbDatabase;
			if (db != null)
				db.AddRequest(this);
		}

		// A wrapper without a record has nothing to follow.
		public void AddNotify(AcsBaseRecord record, object tag)
		{
			if (record == null || record.Record == null)
				return;
			foreach (KeyValuePair<AdbRecord, object> item in m_items)
			{
				if (item.Key == record.Record && item.Value == tag)
					return;
			}
			m_items.Add(new KeyValuePair<AdbRecord, object>(record.Record, tag));
		}

		internal List<object> TagsOf(AdbRecord record)
		{
			List<object> tags = new List<object>();
			foreach (KeyValuePair<AdbRecord, object> item in m_items)
			{
				if (item.Key == record)
					tags.Add(item.Value);
			}
			return tags;
		}

		internal void Deliver(List<IAcsNotification> notifications)
		{
			m_target(new AcsNotificationHolder(notifications));
		}
	}

	public static class AcsFactory
	{
		static readonly IAdbManager s_manager = new AdbManager();

		public static IAdbManager Manager()
		{
			return s_manager;
		}
	}

	// The key type of arrays whose entries have no key.
	public class AcsNoId
	{
	}
}
