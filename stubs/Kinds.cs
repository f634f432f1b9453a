// A plain in-memory stand-in for the host's case database: the unit-operation and stream
// kinds that pfslib makes by name (Flowsheet.CreateAcsBlock / CreateAcsStream look up
// "AcsAP" + model, "Acs" + model, "AcsAP" + model + "Stream" or an explicit type name here).
// Each views and makes a record of its own kind, whose variables ValueAt reads.
using System;
using AspenTech.Adb.Dictionary;
using AspenTech.Adb.Interfaces;

namespace AspenTech.Adb.Acs
{
	// First simulator kind (HEATX is made as HeatExchanger; HIERARCHY holds a subflowsheet).
	public class AcsAPMixer : AcsBlock
	{
		public AcsAPMixer()
		{
		}

		public AcsAPMixer(IAdbTop top) : base(top)
		{
		}

		protected override Type Kind
		{
			get { return typeof(AdbApMixer); }
		}
	}

	public class AcsAPFSplit : AcsBlock
	{
		public AcsAPFSplit()
		{
		}

		protected override Type Kind
		{
			get { return typeof(AdbApFSplit); }
		}
	}

	public class AcsAPFlash2 : AcsBlock
	{
		public AcsAPFlash2()
		{
		}

		protected override Type Kind
		{
			get { return typeof(AdbApFlash2); }
		}
	}

	public class AcsAPHeater : AcsBlock
	{
		public AcsAPHeater()
		{
		}

		public AcsAPHeater(IAdbTop top) : base(top)
		{
		}

		protected override Type Kind
		{
			get { return typeof(AdbApHeater); }
		}
	}

	public class AcsAPHeatExchanger : AcsBlock
	{
		public AcsAPHeatExchanger()
		{
		}

		protected override Type Kind
		{
			get { return typeof(AdbApHeatExchanger); }
		}
	}

	public class AcsAPPump : AcsBlock
	{
		public AcsAPPump()
		{
		}

		public AcsAPPump(IAdbTop top) : base(top)
		{
		}

		protected override Type Kind
		{
			get { return typeof(AdbApPump); }
		}
	}

	public class AcsAPValve : AcsBlock
	{
		public AcsAPValve()
		{
		}

		protected override Type Kind
		{
			get { return typeof(AdbApValve); }
		}
	}

	public class AcsAPRadFrac : AcsBlock
	{
		public AcsAPRadFrac()
		{
		}

		protected override Type Kind
		{
			get { return typeof(AdbApRadFrac); }
		}
	}

	public class AcsAPHierarchy : AcsBlock
	{
		public AcsAPHierarchy()
		{
		}

		protected override Type Kind
		{
			get { return typeof(AdbApHierarchy); }
		}
	}

	// Second simulator kind (FlashTank and TankOp).
	public class AcsFlash : AcsBlock
	{
		public AcsFlash()
		{
		}

		public AcsFlash(IAdbTop top) : base(top)
		{
		}

		protected override Type Kind
		{
			get { return typeof(AdbFlash); }
		}
	}

	public class AcsTank : AcsBlock
	{
		public AcsTank()
		{
		}

		public AcsTank(IAdbTop top) : base(top)
		{
		}

		protected override Type Kind
		{
			get { return typeof(AdbTank); }
		}
	}

	// Streams of the first simulator kind, by stream model (MATERIAL, HEAT, WORK).
	public class AcsAPMaterialStream : AcsStream
	{
		public AcsAPMaterialStream()
		{
		}

		public AcsAPMaterialStream(IAdbTop top) : base(top)
		{
		}

		protected override Type Kind
		{
			get { return typeof(AdbApMaterialStream); }
		}
	}

	public class AcsAPHeatStream : AcsStream
	{
		public AcsAPHeatStream()
		{
		}

		protected override Type Kind
		{
			get { return typeof(AdbApHeatStream); }
		}
	}

	public class AcsAPWorkStream : AcsStream
	{
		public AcsAPWorkStream()
		{
		}

		protected override Type Kind
		{
			get { return typeof(AdbApWorkStream); }
		}
	}
}
