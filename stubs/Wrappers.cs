// A plain in-memory stand-in for the host's case database: the typed views (wrappers) of its
// records. A wrapper reads and writes its record; a sub-record getter always returns a wrapper,
// whose Record is null when the sub-record is missing. Reading through a wrapper without a
// record gives null or 0; writing needs the record.
using System;
using System.Collections.Generic;
using AspenTech.Adb.Dictionary;
using AspenTech.Adb.Interfaces;

namespace AspenTech.Adb.Acs
{
	public class AcsBaseRecord
	{
		IAdbTop m_top;
		AdbRecord m_record;

		public AcsBaseRecord()
		{
		}

		// Makes a new record of this wrapper's kind.
		public AcsBaseRecord(IAdbTop top)
		{
			m_top = top;
			m_record = top.CreateRecord(ClassGuid);
		}

		// Views a record; Record stays null when the record is not of this wrapper's kind.
		public AcsBaseRecord(AdbRecord record)
		{
			if (record != null)
			{
				m_top = record.Top;
				if (Kind.IsInstanceOfType(record))
					m_record = record;
			}
		}

		// The record kind this wrapper views and makes.
		protected virtual Type Kind
		{
			get { return typeof(AdbRecord); }
		}

		public Guid ClassGuid
		{
			get { return Kind.GUID; }
		}

		public IAdbTop Top
		{
			get { return m_top; }
			set { m_top = value; }
		}

		public AdbRecord Record
		{
			get { return m_record; }
			set { m_record = value; }
		}

		internal static AcsBaseRecord Wrap(Type type, IAdbTop top, AdbRecord record)
		{
			AcsBaseRecord wrapper = (AcsBaseRecord)Activator.CreateInstance(type);
			wrapper.m_top = record != null ? record.Top : top;
			if (record != null && wrapper.Kind.IsInstanceOfType(record))
				wrapper.m_record = record;
			return wrapper;
		}

		// The value of a variable of the record; null when unset, unknown or an array.
		public object ValueAt(string id)
		{
			return m_record == null ? null : m_record.GetValue(id);
		}

		// The variable catalogue of the record's kind (of the wrapper's kind without a record).
		List<AdbVariable> Catalogue
		{
			get { return AdbRecord.Catalogue(m_record != null ? m_record.GetType() : Kind); }
		}

		public int NumberOfVariables()
		{
			return Catalogue.Count;
		}

		public string VariableTypeAtLocation(int location)
		{
			return Catalogue[location].m_type;
		}

		public string IDAtLocation(int location)
		{
			return Catalogue[location].m_id;
		}

		public string GuidAtLocation(int location)
		{
			return Catalogue[location].m_guid.ToString();
		}

		protected void Set(string id, object value)
		{
			if (m_record == null)
				throw new InvalidOperationException(GetType().Name + " has no record to write " + id + " to");
			if (value is AcsBaseRecord)
				value = ((AcsBaseRecord)value).Record;
			m_record.SetValue(id, value);
		}

		protected string Text(string id)
		{
			return (string)ValueAt(id);
		}

		protected double? Real(string id)
		{
			return (double?)ValueAt(id);
		}

		protected int Integer(string id)
		{
			return (int)(ValueAt(id) ?? 0);
		}

		protected T Sub<T>(string id) where T : AcsBaseRecord
		{
			return (T)Wrap(typeof(T), m_top, ValueAt(id) as AdbRecord);
		}

		protected ReferenceArray<K, V> Array<K, V>(string id)
		{
			return new ReferenceArray<K, V>(m_top, m_record, id);
		}
	}

	// The root record of a case; every database has one.
	public class AcsTopRecord : AcsBaseRecord
	{
		public AcsTopRecord()
		{
		}

		public AcsTopRecord(IAdbTop top)
		{
			Top = top;
			Record = ((AdbDatabase)top).m_root;
		}

		protected override Type Kind
		{
			get { return typeof(AdbTop); }
		}

		public AcsFlowsheet Flowsheet
		{
			get { return Sub<AcsFlowsheet>("Flowsheet"); }
			set { Set("Flowsheet", value); }
		}

		public AcsCase Case
		{
			get { return Sub<AcsCase>("Case"); }
		}

		public AcsComponents ComponentList
		{
			get { return Sub<AcsComponents>("ComponentList"); }
			set { Set("ComponentList", value); }
		}

		public string PlantViewXML
		{
			get { return Text("PlantViewXML"); }
		}
	}

	public class AcsFlowsheet : AcsBaseRecord
	{
		public AcsFlowsheet()
		{
		}

		public AcsFlowsheet(IAdbTop top) : base(top)
		{
		}

		protected override Type Kind
		{
			get { return typeof(AdbFlowsheet); }
		}

		public string FlowsheetName
		{
			get { return Text("FlowsheetName"); }
			set { Set("FlowsheetName", value); }
		}

		public ReferenceArray<string, AcsBlock> Blocks
		{
			get { return Array<string, AcsBlock>("Blocks"); }
		}

		public ReferenceArray<string, AcsStream> Streams
		{
			get { return Array<string, AcsStream>("Streams"); }
		}

		public ReferenceArray<string, AcsAnnotation> Annotations
		{
			get { return Array<string, AcsAnnotation>("Annotations"); }
		}

		// The id is set before the entry is added, so that those notified of the addition read it.
		public void AddBlock(AcsBlock block, string id)
		{
			block.Record.SetValue("ID", id);
			Blocks.Append(id, block);
		}

		public void AddStream(AcsStream stream, string id)
		{
			stream.Record.SetValue("ID", id);
			Streams.Append(id, stream);
		}

		public void AddAnnotation(AcsAnnotation annotation, string id)
		{
			annotation.Record.SetValue("ID", id);
			Annotations.Append(id, annotation);
		}

		// Streams joined to the block lose that end, then the block leaves the flowsheet and is
		// deleted.
		public void RemoveBlock(AcsBlock block)
		{
			int location = Blocks.FindValue(block);
			if (location < 0)
				return;
			ReferenceArray<string, AcsStream> streams = Streams;
			for (int i = 0; i < streams.Length; i++)
			{
				AcsStream stream = streams.ValueAtLocation(i);
				if (stream.Source.Record != null && stream.Source.Block.Record == block.Record)
					stream.Record.SetValue("Source", null);
				if (stream.Destination.Record != null && stream.Destination.Block.Record == block.Record)
					stream.Record.SetValue("Destination", null);
			}
			Blocks.RemoveAtLocation(location);
			((AdbDatabase)block.Record.Top).Changed(block.Record, AcsChangeType.ACS_CT_DELETE, null, -1, null);
		}

		public void RemoveStream(AcsStream stream)
		{
			int location = Streams.FindValue(stream);
			if (location < 0)
				return;
			Streams.RemoveAtLocation(location);
			((AdbDatabase)stream.Record.Top).Changed(stream.Record, AcsChangeType.ACS_CT_DELETE, null, -1, null);
		}
	}

	public class AcsBlock : AcsBaseRecord
	{
		public AcsBlock()
		{
		}

		public AcsBlock(IAdbTop top) : base(top)
		{
		}

		protected override Type Kind
		{
			get { return typeof(AdbBlock); }
		}

		public string ID
		{
			get { return Text("ID"); }
		}

		public AcsPfsBlock PfsBlock
		{
			get { return Sub<AcsPfsBlock>("PfsBlock"); }
			set { Set("PfsBlock", value); }
		}

		public ReferenceArray<string, AcsFlowsheet> SubFlowsheets
		{
			get { return Array<string, AcsFlowsheet>("SubFlowsheets"); }
		}

		// The block's subflowsheet of this name, made when it has none yet.
		public AcsFlowsheet CreateFlowsheet(string name)
		{
			ReferenceArray<string, AcsFlowsheet> sheets = SubFlowsheets;
			int location = sheets.FindID(name);
			if (location >= 0)
				return sheets.ValueAtLocation(location);
			AcsFlowsheet sheet = new AcsFlowsheet(Top);
			sheets.Append(name, sheet);
			return sheet;
		}

		// The stream flows into the block at the port: its Destination becomes the block.
		public void ConnectInlet(string portName, AcsStream stream)
		{
			stream.Record.SetValue("Destination", NewConnection(portName));
		}

		// The stream leaves the block at the port: its Source becomes the block.
		public void ConnectOutlet(string portName, AcsStream stream)
		{
			stream.Record.SetValue("Source", NewConnection(portName));
		}

		public void DisconnectInlet(AcsStream stream)
		{
			if (stream.Destination.Block.Record == Record)
				stream.Record.SetValue("Destination", null);
		}

		public void DisconnectOutlet(AcsStream stream)
		{
			if (stream.Source.Block.Record == Record)
				stream.Record.SetValue("Source", null);
		}

		AdbRecord NewConnection(string portName)
		{
			AcsConnection connection = new AcsConnection(Record.Top);
			connection.Record.SetValue("Block", Record);
			connection.Record.SetValue("PortName", portName);
			return connection.Record;
		}
	}

	public class AcsStream : AcsBaseRecord
	{
		public AcsStream()
		{
		}

		public AcsStream(IAdbTop top) : base(top)
		{
		}

		protected override Type Kind
		{
			get { return typeof(AdbStream); }
		}

		public string ID
		{
			get { return Text("ID"); }
		}

		public AcsPfsStream PfsStream
		{
			get { return Sub<AcsPfsStream>("PfsStream"); }
			set { Set("PfsStream", value); }
		}

		public AcsConnection Source
		{
			get { return Sub<AcsConnection>("Source"); }
		}

		public AcsConnection Destination
		{
			get { return Sub<AcsConnection>("Destination"); }
		}

		public ReferenceArray<string, AcsSubstream> Substreams
		{
			get { return Array<string, AcsSubstream>("Substreams"); }
		}

		public double? Temperature
		{
			get { return Real("Temperature"); }
			set { Set("Temperature", value); }
		}

		public double? Pressure
		{
			get { return Real("Pressure"); }
			set { Set("Pressure", value); }
		}

		public double? MassFlow
		{
			get { return Real("MassFlow"); }
			set { Set("MassFlow", value); }
		}

		public double? VaporFraction
		{
			get { return Real("VaporFraction"); }
			set { Set("VaporFraction", value); }
		}

		// The phases of the stream, when the case keeps them.
		public AcsSubstream Vapor
		{
			get { return Sub<AcsSubstream>("Vapor"); }
		}

		public AcsSubstream Liquid1
		{
			get { return Sub<AcsSubstream>("Liquid1"); }
		}

		public AcsSubstream Liquid2
		{
			get { return Sub<AcsSubstream>("Liquid2"); }
		}
	}

	public class AcsConnection : AcsBaseRecord
	{
		public AcsConnection()
		{
		}

		public AcsConnection(IAdbTop top) : base(top)
		{
		}

		protected override Type Kind
		{
			get { return typeof(AdbConnection); }
		}

		public AcsBlock Block
		{
			get { return Sub<AcsBlock>("Block"); }
		}

		public string PortName
		{
			get { return Text("PortName"); }
		}
	}

	public class AcsSubstream : AcsBaseRecord
	{
		public AcsSubstream()
		{
		}

		public AcsSubstream(IAdbTop top) : base(top)
		{
		}

		protected override Type Kind
		{
			get { return typeof(AdbSubstream); }
		}

		public double? Temperature
		{
			get { return Real("Temperature"); }
			set { Set("Temperature", value); }
		}

		public double? Pressure
		{
			get { return Real("Pressure"); }
			set { Set("Pressure", value); }
		}

		public double? MassFlow
		{
			get { return Real("MassFlow"); }
			set { Set("MassFlow", value); }
		}

		public ReferenceArray<AcsComponent, double> MassFractions
		{
			get { return Array<AcsComponent, double>("MassFractions"); }
		}

		public ReferenceArray<AcsComponent, double> MoleFractions
		{
			get { return Array<AcsComponent, double>("MoleFractions"); }
		}

		public void AddComponentMassFrac(AcsComponent component, double fraction)
		{
			MassFractions.Append(component, fraction);
		}

		public void AddComponentMoleFrac(AcsComponent component, double fraction)
		{
			MoleFractions.Append(component, fraction);
		}
	}

	public class AcsPfsBlock : AcsBaseRecord
	{
		public AcsPfsBlock()
		{
		}

		public AcsPfsBlock(IAdbTop top) : base(top)
		{
		}

		protected override Type Kind
		{
			get { return typeof(AdbPfsBlock); }
		}

		public AcsCoordinate Position
		{
			get { return Sub<AcsCoordinate>("Position"); }
			set { Set("Position", value); }
		}

		public AcsCoordinate LabelPosition
		{
			get { return Sub<AcsCoordinate>("LabelPosition"); }
			set { Set("LabelPosition", value); }
		}

		public AcsIcon Icon
		{
			get { return Sub<AcsIcon>("Icon"); }
			set { Set("Icon", value); }
		}
	}

	// A drawn stream is read like a drawn block (Block.LoadHysys2 takes either).
	public class AcsPfsStream : AcsPfsBlock
	{
		public AcsPfsStream()
		{
		}

		public AcsPfsStream(IAdbTop top) : base(top)
		{
		}

		protected override Type Kind
		{
			get { return typeof(AdbPfsStream); }
		}

		public AcsRoute Route
		{
			get { return Sub<AcsRoute>("Route"); }
			set { Set("Route", value); }
		}

		public AcsPfsConnection SourcePort
		{
			get { return Sub<AcsPfsConnection>("SourcePort"); }
			set { Set("SourcePort", value); }
		}

		public AcsPfsConnection SinkPort
		{
			get { return Sub<AcsPfsConnection>("SinkPort"); }
			set { Set("SinkPort", value); }
		}
	}

	// How a drawn stream end meets its block's icon port.
	public class AcsPfsConnection : AcsBaseRecord
	{
		public AcsPfsConnection()
		{
		}

		public AcsPfsConnection(IAdbTop top) : base(top)
		{
		}

		protected override Type Kind
		{
			get { return typeof(AdbPfsConnection); }
		}

		public string IconPort
		{
			get { return Text("IconPort"); }
			set { Set("IconPort", value); }
		}

		public AcsCoordinate Offset
		{
			get { return Sub<AcsCoordinate>("Offset"); }
			set { Set("Offset", value); }
		}

		public string Direction
		{
			get { return Text("Direction"); }
			set { Set("Direction", value); }
		}
	}

	public class AcsRoute : AcsBaseRecord
	{
		public AcsRoute()
		{
		}

		public AcsRoute(IAdbTop top) : base(top)
		{
		}

		protected override Type Kind
		{
			get { return typeof(AdbRoute); }
		}

		public ReferenceArray<AcsNoId, AcsCoordinate> Points
		{
			get { return Array<AcsNoId, AcsCoordinate>("Points"); }
		}
	}

	public class AcsCoordinate : AcsBaseRecord
	{
		public AcsCoordinate()
		{
		}

		public AcsCoordinate(IAdbTop top) : base(top)
		{
		}

		protected override Type Kind
		{
			get { return typeof(AdbCoordinate); }
		}

		public double X
		{
			get { return Real("X") ?? 0; }
			set { Set("X", value); }
		}

		public double Y
		{
			get { return Real("Y") ?? 0; }
			set { Set("Y", value); }
		}
	}

	public class AcsIcon : AcsBaseRecord
	{
		public AcsIcon()
		{
		}

		public AcsIcon(IAdbTop top) : base(top)
		{
		}

		protected override Type Kind
		{
			get { return typeof(AdbIcon); }
		}

		public string ModelName
		{
			get { return Text("ModelName"); }
			set { Set("ModelName", value); }
		}

		public string IconName
		{
			get { return Text("IconName"); }
			set { Set("IconName", value); }
		}

		// The inner XML of an icon changed on this drawing; null for the library's icon.
		public string IconDefinition
		{
			get { return Text("IconDefinition"); }
			set { Set("IconDefinition", value); }
		}

		public double ScaleX
		{
			get { return Real("ScaleX") ?? 0; }
			set { Set("ScaleX", value); }
		}

		public double ScaleY
		{
			get { return Real("ScaleY") ?? 0; }
			set { Set("ScaleY", value); }
		}

		public int Modifier
		{
			get { return Integer("Modifier"); }
			set { Set("Modifier", value); }
		}

		public int Mirror
		{
			get { return Integer("Mirror"); }
			set { Set("Mirror", value); }
		}
	}

	public class AcsAnnotation : AcsBaseRecord
	{
		public AcsAnnotation()
		{
		}

		public AcsAnnotation(IAdbTop top) : base(top)
		{
		}

		protected override Type Kind
		{
			get { return typeof(AdbAnnotation); }
		}

		public string ID
		{
			get { return Text("ID"); }
			set { Set("ID", value); }
		}

		public AcsPfsBlock PfsBlock
		{
			get { return Sub<AcsPfsBlock>("PfsBlock"); }
			set { Set("PfsBlock", value); }
		}

		// The id of the object the annotation is attached to.
		public string AttachTo
		{
			get { return Text("AttachTo"); }
			set { Set("AttachTo", value); }
		}
	}

	public class AcsCase : AcsBaseRecord
	{
		public AcsCase()
		{
		}

		public AcsCase(IAdbTop top) : base(top)
		{
		}

		protected AcsCase(AdbRecord record) : base(record)
		{
		}

		protected override Type Kind
		{
			get { return typeof(AdbCase); }
		}
	}

	public class AcsAhCase : AcsCase
	{
		public AcsAhCase()
		{
		}

		public AcsAhCase(IAdbTop top) : base(top)
		{
		}

		public AcsAhCase(AdbRecord record) : base(record)
		{
		}

		protected override Type Kind
		{
			get { return typeof(AdbAhCase); }
		}

		// Keyed by (int)Const.DefUnit.
		public ReferenceArray<int, AcsUnitConversion> DefaultDisplayUnits
		{
			get { return Array<int, AcsUnitConversion>("DefaultDisplayUnits"); }
		}
	}

	public class AcsUnitConversion : AcsBaseRecord
	{
		public AcsUnitConversion()
		{
		}

		public AcsUnitConversion(IAdbTop top) : base(top)
		{
		}

		protected override Type Kind
		{
			get { return typeof(AdbUnitConversion); }
		}

		public string DisplayName
		{
			get { return Text("DisplayName"); }
		}
	}

	public class AcsComponents : AcsBaseRecord
	{
		public AcsComponents()
		{
		}

		public AcsComponents(IAdbTop top) : base(top)
		{
		}

		protected override Type Kind
		{
			get { return typeof(AdbComponents); }
		}

		public ReferenceArray<string, AcsComponent> Components
		{
			get { return Array<string, AcsComponent>("Components"); }
		}

		public void AddComponent(string id, AcsComponent component)
		{
			Components.Append(id, component);
		}
	}

	public class AcsComponent : AcsBaseRecord
	{
		public AcsComponent()
		{
		}

		public AcsComponent(IAdbTop top) : base(top)
		{
		}

		protected override Type Kind
		{
			get { return typeof(AdbComponent); }
		}

		public string ID
		{
			get { return Text("ID"); }
			set { Set("ID", value); }
		}
	}
}
