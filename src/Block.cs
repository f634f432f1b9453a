/*
 * Models one placed unit on a flowsheet drawing. It keeps a world-coordinate anchor, icon extents
 * relative to that anchor, a scale and an orientation code, plus the ports and streams attached to
 * it. Blocks are filled from several sources: LoadHysys2 and LoadHysysFromAdb, LoadAds,
 * LoadKBaseXml, LoadXml and LoadBkp. They are written back through SaveAds,
 * InsertKBaseXml/UpdateKBaseXml and GenXml, and drawn as XAML or SVG text. Every orientation
 * change goes through the ConvCode table and ConvCoord, and GetIconSize uses them to rotate the
 * icon's field into m_xl..m_yb, which the region, mesh and markup code then read. Editing methods
 * (Move, Modify, SetScale) record history, refresh the KBase XML node, recompute the device region
 * and reroute streams, in that order.
 */
using System;
using System.Xml;
using AspenTech.Adb.Acs;
using System.Drawing;
using System.Collections.Generic;
using System.IO;
using System.Globalization;

namespace pfslib
{
	/// <summary>
	/// Only index 0 of the three-element position, label and label-box arrays is read or written
	/// anywhere in this class, and m_class is set to Pfsobj.BLOCK so base-class code can tell
	/// blocks apart.
	/// </summary>
	public class Block : Pfsobj
	{
		/// <summary>
		/// ADS record backing this block; stays null until set through the AcsBlock property or
		/// created lazily by SaveAds, and MapAdsContext and LoadAds rely on it.
		/// </summary>
		private AcsBlock m_acsBlock;
		/// <summary>
		/// Used as the label text, XML name attribute, SVG group id and XAML ID; NormalizedName
		/// derives a name-safe form from it.
		/// </summary>
		protected string m_ID;
		/// <summary>
		/// Shown as the label only for KBase blocks (LabelBox, GetLabelXaml); filled from XML, bkp
		/// files or, for loops, from SwitchGroup.
		/// </summary>
		internal string m_DisplayName;
		public string m_AdsType;
		/// <summary>
		/// "HIERARCHY" marks a subflowsheet block, a null or empty value makes the block invisible,
		/// and a PIP_ or INS_ prefix marks a piping component.
		/// </summary>
		public string m_ModelName;
		public string m_IconName;
		public string m_StreamType;
		/// <summary>
		/// Copied from the icon's DisplayName by SetIcon and CloneIcon and preferred over the model
		/// name in TooltipText.
		/// </summary>
		private string m_ModelDisplayName;
		/// <summary>
		/// Read by SubflowsheetName only when m_bHysysSubflowsheet is set; LoadHysys2 and
		/// LoadHysysFromAdb set both together.
		/// </summary>
		public string m_SubflowsheetName;
		private bool m_bHysysSubflowsheet;
		/// <summary>
		/// Compared with env.m_CurSection in IsVisible unless all sections are shown.
		/// </summary>
		internal string m_SectionName;
		/// <summary>
		/// 0 for an ordinary block; LoadHysys2 forces icon "Feed" for 1 and "Product" for 2. Any
		/// non-zero value skips SaveAds, the tooltip and, without a section box, the label.
		/// </summary>
		public int m_nTerminal;
		protected pfsicon.Icon m_icon;
		protected int m_flag;
		/// <summary>
		/// World x of the block anchor in slot 0; icon extents, label offset and port locations are
		/// all relative to it.
		/// </summary>
		public float[] m_bx;
		public float[] m_by;
		/// <summary>
		/// Label anchor stored as an offset from the block anchor, not as an absolute position.
		/// </summary>
		internal float[] m_labx;
		internal float[] m_laby;
		/// <summary>
		/// Device-pixel label rectangle; a Width of 0 makes LabelBox re-estimate the size from the
		/// text length.
		/// </summary>
		protected Rectangle[] m_labelBox;
		protected bool m_bReplaced;
		/// <summary>
		/// Set by LoadBkp on an "Unplaced" record; hides the block and stops SaveAds.
		/// </summary>
		public bool m_bUnplaced;
		internal bool m_bInvisible;
		protected string m_marked;

		/// <summary>
		/// Icon extents after orientation, relative to the anchor and before scaling; the
		/// constructor's defaults make an 0.8 by 0.8 square.
		/// </summary>
		protected float m_xl;
		protected float m_xr;
		protected float m_yt;
		protected float m_yb;
		/// <summary>
		/// Uniform scale used whenever m_scalex is 0.
		/// </summary>
		protected float m_scale = 1.0f;
		/// <summary>
		/// Per-axis scales; 0 means unset, and each scale-dependent method then falls back to
		/// m_scale for both axes.
		/// </summary>
		private float m_scalex = 0.0f;
		private float m_scaley = 0.0f;
		/// <summary>
		/// 1 for an X mirror and 2 for a Y mirror as read in LoadHysys2/LoadHysysFromAdb; written
		/// to the ADS icon by SaveAdsIcon.
		/// </summary>
		private int m_mirror = 0;
		/// <summary>
		/// Orientation code 0 to 7: the column index into ConvCode and the case selector in
		/// ConvCoord, GetAngle and GenXamlConnector.
		/// </summary>
		internal int m_modifier;
		internal List<Port> m_ports;
		internal List<Stream> m_inletstreams;
		internal List<Stream> m_outletstreams;
		protected List<Annotation> m_annotations;
		private Rectangle[] m_bullet;
		private int m_dragMode;
		private int m_dragX, m_dragY;
		internal bool m_bHysysBlock;
		protected bool m_bNoLabel;
		/// <summary>
		/// When set by SetSize, GetIconSize and GetSmartIconField take m_xl2..m_yb2 instead of the
		/// icon's own field.
		/// </summary>
		private bool m_bIconResized;
		private float m_xl2;
		private float m_xr2;
		private float m_yt2;
		private float m_yb2;
		protected string m_attachTarget;
		/// <summary>
		/// When non-null this text replaces the label, and the label is drawn even on terminals.
		/// </summary>
		private string m_sectionbox;
		/// <summary>
		/// Set when the block owns a private copy of its icon; SaveAdsIcon and GenXml then write
		/// the icon definition out.
		/// </summary>
		private bool m_cloned;
		/// <summary>
		/// Passed to the icon library's GenXaml/GenSvg calls as the current markup for the block.
		/// </summary>
		private string m_currentxamlcode;
		/// <summary>
		/// Starts true; IsVisible and GenXaml return early while it is false, and SetPosition and
		/// LoadBkp set it back to true.
		/// </summary>
		private bool m_bLocationSet = true;
		private bool m_bKBaseBlock;
		protected Pipeline m_pipeline;
		protected Loop m_loop;
		/// <summary>
		/// Group IDs can be filled from KBase XML before the matching Pipeline/Loop objects exist;
		/// IntoGroup resolves them later.
		/// </summary>
		protected string m_pipeline_id;
		protected string m_loop_id;

		/// <summary>
		/// parent may be null here, but ObjectPath, ClearDisplayName, SaveAds and the edit methods
		/// call into m_parent, so it has to be set before those run.
		/// </summary>
		public Block(bool bHysys = false, Flowsheet parent = null, bool bKBase = false)
		{
			m_class = Pfsobj.BLOCK;
			m_bx = new float[3];
			m_by = new float[3];
			m_labx = new float[3];
			m_laby = new float[3];
			m_labelBox = new Rectangle[3];
			m_xl = -0.4f;
			m_xr = 0.4f;
			m_yt = 0.4f;
			m_yb = -0.4f;
			m_ports = new List<Port>();
			m_inletstreams = new List<Stream>();
			m_outletstreams = new List<Stream>();
			m_annotations = new List<Annotation>();
			m_bullet = new Rectangle[4];
			m_SubflowsheetName = "";
			m_bHysysBlock = bHysys;
			m_parent = parent;
			m_bKBaseBlock = bKBase;
		}

		public AcsBlock AcsBlock
		{
			set { m_acsBlock = value; }
			get { return m_acsBlock; }
		}

		/// <summary>
		/// Turns the ID into a name usable in XAML Name attributes. Example: "P-1.A B" becomes
		/// "P_1_A_B" and "X@Y" becomes "X_a_Y". Throws if m_ID is null.
		/// </summary>
		public string NormalizedName
		{
			get
			{
				return m_ID.Replace('-', '_').Replace('.', '_').Replace("@", "_a_").Replace(' ', '_');
			}
		}

		/// <summary>
		/// The flag set by the loaders wins; otherwise a HIERARCHY block is its own subflowsheet
		/// and any other block gives null.
		/// </summary>
		public string SubflowsheetName
		{
			get
			{
				if (m_bHysysSubflowsheet)
					return m_SubflowsheetName;
				else if (m_ModelName == "HIERARCHY")
					return m_ID;
				else
					return null;
			}
		}

		public string SectionName
		{
			set { m_SectionName = value; }
		}

		public pfsicon.Icon Icon
		{
			get { return m_icon; }
		}

		public string CurrentXaml
		{
			set { m_currentxamlcode = value; }
		}

		public string SectionBox
		{
			set { m_sectionbox = value; }
			get { return m_sectionbox; }
		}

		/// <summary>
		/// Blocks flagged m_bHysysBlock ask the parent flowsheet for a path under "Streams" or
		/// "UnitOps"; all others use the bare ID.
		/// </summary>
		public string ObjectPath
		{
			get
			{
				if (m_bHysysBlock)
				{
					string type = this is Stream ? "Streams" : "UnitOps";
					return m_parent.HysysObjectPath(m_ID, type);
				}
				return this.m_ID;
			}
		}

		/// <summary>
		/// Checks the stored IDs, whereas GroupType and GroupID check the resolved objects, so a
		/// block loaded from KBase XML counts as a member before IntoGroup has run.
		/// </summary>
		public bool IsGroupMember
		{
			get
			{
				if (m_pipeline_id != null || m_loop_id != null)
					return true;
				return false;
			}
		}

		public string GroupType
		{
			get
			{
				if (m_pipeline != null) return "Pipeline";
				if (m_loop != null) return "Loop";
				return null;
			}
		}

		/// <summary>
		/// A block in both a pipeline and a loop reports the pipeline ID.
		/// </summary>
		public string GroupID
		{
			get
			{
				if (this.Pipeline != null) return m_pipeline_id;
				if (this.Loop != null) return m_loop_id;
				return null;
			}
		}

		public Pipeline Pipeline
		{
			get { return m_pipeline; }
		}

		/// <summary>
		/// A null pipeline is ignored. The block registers itself as a member and copies the
		/// pipeline's ID; with triggered true the KBase Group element is not rewritten.
		/// </summary>
		public void SetPipeline(Pipeline pipeline, bool triggered)
		{
			if (pipeline == null)
				return;

			m_pipeline = pipeline;
			m_pipeline.AddMember(this);

			m_pipeline_id = m_pipeline.GetID();

			if (!triggered)
			{
				this.UpdateKBaseXml("group");
			}
		}

		public Loop Loop
		{
			get { return m_loop; }
		}

		/// <summary>
		/// Same flow as SetPipeline, for loops, with triggered defaulting to false.
		/// </summary>
		public void SetLoop(Loop loop, bool triggered = false)
		{
			if (loop == null)
				return;

			m_loop = loop;
			m_loop.AddMember(this);

			m_loop_id = m_loop.GetID();

			if (!triggered)
			{
				this.UpdateKBaseXml("group");
			}
		}

		/// <summary>
		/// Throws if m_ModelName is null.
		/// </summary>
		public bool IsPipingComponent
		{
			get
			{
				if (m_ModelName.StartsWith("PIP_") || m_ModelName.StartsWith("INS_"))
					return true;
				return false;
			}
		}

		public bool NoModel { set; get; }

		public virtual string Marked
		{
			set { m_marked = value; }
			get { return m_marked; }
		}
		public string AttachTarget
		{
			set { m_attachTarget = value; }
			get { return this.m_attachTarget; }
		}

		public int Inlets
		{
			get
			{
				return m_inletstreams.Count;
			}
		}
		public int Outlets
		{
			get { return m_outletstreams.Count; }
		}
		public List<Port> Ports
		{
			get
			{
				return m_ports;
			}
		}

		public Stream InletStream(int ith)
		{
			return m_inletstreams[ith];
		}

		public Stream OutletStream(int ith)
		{
			return m_outletstreams[ith];
		}

		public string InletStreamName(int ith)
		{
			return m_inletstreams[ith].m_ID;
		}

		public string OutletStreamName(int ith)
		{
			return m_outletstreams[ith].m_ID;
		}

		/// <summary>
		/// Example: m_modifier 0 with a negative m_scalex reads ConvCode[2][0] = '1' and returns 1;
		/// with m_scalex 0 or positive the stored code is returned unchanged.
		/// </summary>
		public int PortModifier
		{
			get
			{
				// 상하좌우 반전 (임시)
				if (m_scalex < 0)
				{
					return ConvCode[2][m_modifier] - '0';
				}
				return m_modifier;
			}
		}

		public int Modifier
		{
			get { return m_modifier; }
			set { m_modifier = value; }
		}

		public float Scale
		{
			set { m_scale = value; }
			get { return m_scale; }
		}

		/// <summary>
		/// m_scalex 0 means "no per-axis scale", so the uniform m_scale is returned instead; ScaleY
		/// follows the same rule.
		/// </summary>
		public virtual float ScaleX
		{
			set { m_scalex = value; }
			get { return (m_scalex != 0) ? m_scalex : m_scale; }
		}

		public virtual float ScaleY
		{
			set { m_scaley = value; }
			get { return (m_scaley != 0) ? m_scaley : m_scale; }
		}

		public XmlNode SmartIconContext { set; get; }

		public bool Cloned
		{
			set { m_cloned = value; }
			get { return m_cloned; }
		}

		public override string GetID()
		{
			return m_ID;
		}

		public void SetID(string ID)
		{
			m_ID = ID;
		}

		/// <summary>
		/// The history entry is added after the name is cleared and needs m_parent to be set.
		/// </summary>
		public void ClearDisplayName()
		{
			m_DisplayName = null;

			m_parent.AddToHistory(HistoryCode.Add, HistorySubcode.ClearDisplayName, this);
		}

		/// <summary>
		/// First path, with no icon yet: the icon type is 1 for m_bHysysBlock and 0 otherwise,
		/// replaced by 3 when a KBase root exists. The node is loaded into a fresh icon, the
		/// extents are sized and one Port is created per icon port, without setting m_cloned.
		/// Second path, with an icon present: a copy is overlaid with the node and marked cloned.
		/// Existing ports are kept by name through UpdatePorts, the KBase Definition is rewritten
		/// and every stream in the flowsheet is rerouted.
		/// </summary>
		public void CloneIcon(XmlNode node)
		{
			if (m_icon == null)
			{
				int iconType = (m_bHysysBlock ? 1 : 0);
				if (m_kbaseroot != null)
				{
					iconType = 3;
				}
				pfsicon.Icon icon = new pfsicon.Icon(iconType);
				icon.SetName(this.m_ModelName, "BLOCK");
				icon.LoadXml(node);
				m_icon = icon;
				m_ModelDisplayName = m_icon.DisplayName;

				GetIconSize();

				int nport = m_icon.NumberOfPorts;
				for (int i = 0; i < nport; i++)
				{
					Port port = new Port(this, m_icon.GetPort(i), m_bx[0], m_by[0]);
					m_ports.Add(port);
				}
			}
			else
			{
				this.m_cloned = true;
				pfsicon.Icon cloned = m_icon.Clone();
				cloned.LoadXml(node);
				m_icon = cloned;
				UpdatePorts();
				UpdateKBaseXml("icon");

				this.m_parent.RerouteStreams(false);
			}
		}

		public void UpdateIcon()
		{
			m_icon.ReloadXml();
		}

		public void AttachAnnotation(Annotation annotation)
		{
			m_annotations.Add(annotation);
		}

		public void DetachAnnotation(Annotation annotation)
		{
			m_annotations.Remove(annotation);
		}

		/// <summary>
		/// Any one of these conditions hides the block; GetRegion, MapToMesh and GetField rely on
		/// this result.
		/// </summary>
		public override bool IsVisible(Pfsenv env)
		{
			if (m_ModelName == null || m_ModelName == "")
				return false;

			if (m_bUnplaced)
				return false;

			if (!env.m_bViewAllSections && m_SectionName != env.m_CurSection)
				return false;

			if (!m_bLocationSet)
				return false;

			return true;
		}

		/// <summary>
		/// Only codes 0, 1, 3 and 4 react, and only to the letters paired with them, so any other
		/// combination keeps m_modifier. Example: 0 with 'd' reads ConvCode[0][0] = '4' and becomes
		/// 4; 1 with 'd' reads ConvCode[1][1] = '6'; 3 with 'r' reads ConvCode[0][3] = '0'.
		/// </summary>
		public void CheckOrientation(char attrib)
		{
			if (m_modifier == 0)
			{
				if (attrib == 'd') m_modifier = ConvCode[0][m_modifier] - '0';
				else if (attrib == 'u') m_modifier = ConvCode[1][m_modifier] - '0';
			}
			else if (m_modifier == 1)
			{
				if (attrib == 'd') m_modifier = ConvCode[1][m_modifier] - '0';
				else if (attrib == 'u') m_modifier = ConvCode[0][m_modifier] - '0';
			}
			else if (m_modifier == 3)
			{
				if (attrib == 'r') m_modifier = ConvCode[0][m_modifier] - '0';
				else if (attrib == 'l') m_modifier = ConvCode[1][m_modifier] - '0';
			}
			else if (m_modifier == 4)
			{
				if (attrib == 'l') m_modifier = ConvCode[0][m_modifier] - '0';
				else if (attrib == 'r') m_modifier = ConvCode[1][m_modifier] - '0';
			}
		}

		public virtual void GetPosition(out double x, out double y)
		{
			x = m_bx[0];
			y = m_by[0];
		}

		/// <summary>
		/// Also marks the location as set and mirrors it into the KBase Loc/Label nodes, but does
		/// not recompute the region or reroute streams.
		/// </summary>
		public virtual void SetPosition(double x, double y)
		{
			m_bLocationSet = true;
			m_bx[0] = (float)x;
			m_by[0] = (float)y;

			UpdatePosition();
		}

		/// <summary>
		/// Returns the first inlet or outlet whose m_nStrClass matches, or null when none does.
		/// </summary>
		public Stream GetStream(bool inlet, int strclass)
		{
			if (inlet)
			{
				foreach (Stream s in m_inletstreams)
				{
					if (s.m_nStrClass == strclass)
						return s;
				}
			}
			else
			{
				foreach (Stream s in m_outletstreams)
				{
					if (s.m_nStrClass == strclass)
						return s;
				}
			}

			return null;
		}

		/// <summary>
		/// Does nothing without an ADS block. Each adsmap attribute on a direct child element names
		/// a data path; everything up to and including the first '.' is dropped, so "A.B.C" is
		/// looked up as "B.C". A found value becomes the owning element's text; doubles use G5 with
		/// the invariant culture, so 12345.678 is written as "12346". Null values leave the element
		/// untouched.
		/// </summary>
		public virtual void MapAdsContext(XmlNode context)
		{
			if (m_acsBlock == null)
				return;

			foreach (XmlNode node in context.SelectNodes("*/attribute::adsmap"))
			{
				string datapath = node.InnerText;
				int post = datapath.IndexOf('.');
				if (post >= 0)
				{
					datapath = datapath.Substring(post + 1);
				}

				object value = m_acsBlock.ValueAt(datapath);
				if (value != null)
				{
					XmlNode node2 = ((XmlAttribute)node).OwnerElement;
					string content = null;
					if (value is double)
					{
						content = ((double)value).ToString("G5", CultureInfo.InvariantCulture.NumberFormat);
					}
					else
					{
						content = value.ToString();
					}
					node2.InnerText = content;
				}
			}
		}

		/// <summary>
		/// Terminals and unplaced blocks are never saved. If the parent cannot create an ADS block,
		/// the method returns without saving anything.
		/// </summary>
		public override void SaveAds()
		{
			if (m_nTerminal != 0)
				return;

			if (m_bUnplaced)
				return;

			if (m_acsBlock == null)
			{
				AcsBlock acsBlock = m_parent.CreateAcsBlock(m_ModelName, m_AdsType);
				if (acsBlock == null)
					return;

				this.AcsBlock = acsBlock;
				m_parent.AcsFlowsheet.AddBlock(acsBlock, m_ID);

			}

			// Each sub-record with a null Record is created against AdbTop before it is written,
			// so a block saved for the first time gets its full tree.
			AcsPfsBlock blk = null;
			if (m_acsBlock.PfsBlock.Record == null)
				m_acsBlock.PfsBlock = new AcsPfsBlock(m_parent.AdbTop);

			blk = m_acsBlock.PfsBlock;

			if (blk.Position.Record == null)
				blk.Position = new AcsCoordinate(m_parent.AdbTop);

			blk.Position.X = m_bx[0];
			blk.Position.Y = m_by[0];

			if (blk.LabelPosition.Record == null)
				blk.LabelPosition = new AcsCoordinate(m_parent.AdbTop);

			// The label is stored as the offset from the anchor, matching how the ADS loaders read
			// it back.
			blk.LabelPosition.X = m_labx[0];
			blk.LabelPosition.Y = m_laby[0];

			if (blk.Icon.Record == null)
				blk.Icon = new AcsIcon(m_parent.AdbTop);

			SaveAdsIcon(blk.Icon);
		}

		/// <summary>
		/// When m_scalex is set both per-axis values are written; otherwise m_scale goes into both
		/// axes. The full icon definition is written only for a cloned icon.
		/// </summary>
		protected void SaveAdsIcon(AcsIcon icon)
		{
			icon.ModelName = m_ModelName;
			icon.IconName = m_IconName;

			if (m_scalex != 0)
			{
				icon.ScaleX = m_scalex;
				icon.ScaleY = m_scaley;
			}
			else
			{
				icon.ScaleX = m_scale;
				icon.ScaleY = m_scale;
			}
			icon.Modifier = m_modifier;

			icon.Mirror = m_mirror;

			if (m_cloned)
			{
				icon.IconDefinition = this.m_icon.XmlNode.InnerXml;
			}
		}

		/// <summary>
		/// Only object deletion is handled; it is passed on as a "DeleteBlock" event carrying the
		/// block ID.
		/// </summary>
		public override void ApplyAdsChange(Flowsheet flowsheet, IAcsChange change)
		{
			if (change.changeType == AcsChangeType.DeleteObject)
			{
				flowsheet.FireEvent("DeleteBlock", this.m_ID);
			}
		}

		public virtual void GetLocation(Pfsenv env, out int ix, out int iy)
		{
			env.WcToDvc(m_bx[0], m_by[0], out ix, out iy);
		}

		/// <summary>
		/// Reports the device-pixel region last computed by GetRegion(env), CalcField or Move.
		/// </summary>
		public void GetRegion(out double left, out double right, out double top, out double bottom)
		{
			left = m_region.Left;
			right = m_region.Right;
			top = m_region.Top;
			bottom = m_region.Bottom;
		}

		/// <summary>
		/// A new array has every Width at 0, so the next LabelBox call re-estimates the label size
		/// from the text.
		/// </summary>
		internal override void Reset()
		{
			m_labelBox = new Rectangle[3];
		}

		/// <summary>
		/// A hidden block keeps its previous region. Both corners are converted to device pixels
		/// and the smaller of each pair becomes the origin, because the device y axis may run the
		/// other way. Example: device x values 10 and 30 give X 10 and Width 21. The label box is
		/// refreshed afterwards.
		/// </summary>
		internal override void GetRegion(Pfsenv env)
		{
			if (!IsVisible(env))
				return;

			float xl = 0.0f;
			float xr = 0.0f;
			float yt = 0.0f;
			float yb = 0.0f;
			GetFieldWithoutLabel(ref xl, ref yt, ref xr, ref yb);
			int left, top;
			env.WcToDvc(xl, yt, out left, out top);
			int right, bottom;
			env.WcToDvc(xr, yb, out right, out bottom);

			m_region.X = (left < right) ? left : right;
			m_region.Y = (top < bottom) ? top : bottom;
			m_region.Width = Math.Abs(right - left + 1);
			m_region.Height = Math.Abs(bottom - top + 1);

			DrawLabelBox(env);
		}

		/// <summary>
		/// Gives the anchor's position inside the extents as a fraction, -xl/(xr-xl) from the left
		/// and -yb/(yt-yb) from the bottom. Example: extents -0.4..0.4 give 0.5; extents 0..1 give
		/// 0. Zero-width extents divide by zero.
		/// </summary>
		public void GetCenter(out float x, out float y)
		{
			x = 1.0f - m_xr / (m_xr - m_xl);
			y = 1.0f - m_yt / (m_yt - m_yb);
		}

		/// <summary>
		/// Applies only to blocks without an icon. Extents are fitted around the last route point
		/// of each inlet's route 0 and the first point of each outlet's route 0. An axis spanning
		/// less than 0.01 is padded by 0.4 on each side. Example: anchor (3,3), inlet ending at
		/// (2,3), outlet starting at (4,3) give m_xl -1, m_xr 1, m_yb -0.4, m_yt 0.4. With no route
		/// points the extents stay as they were.
		/// </summary>
		public void Resize()
		{
			if (m_icon != null)
				return;

			float xl = (float)1.0e30;
			float xr = (float)-1.0e30;
			float yt = (float)-1.0e30;
			float yb = (float)1.0e30;
			bool bFound = false;
			foreach (Stream o in m_inletstreams)
			{
				int count = o.m_Route[0].Count;
				if (count > 0)
				{
					bFound = true;
					Vector v = o.m_Route[0][count - 1];
					if (v.m_X < xl) xl = v.m_X;
					if (v.m_X > xr) xr = v.m_X;
					if (v.m_Y < yb) yb = v.m_Y;
					if (v.m_Y > yt) yt = v.m_Y;
				}
			}
			foreach (Stream o in m_outletstreams)
			{
				int count = o.m_Route[0].Count;
				if (count > 0)
				{
					bFound = true;
					Vector v = o.m_Route[0][0];
					if (v.m_X < xl) xl = v.m_X;
					if (v.m_X > xr) xr = v.m_X;
					if (v.m_Y < yb) yb = v.m_Y;
					if (v.m_Y > yt) yt = v.m_Y;
				}
			}
			if (bFound)
			{
				if (Math.Abs(xr - xl) < 0.01)
				{
					xl -= 0.4f;
					xr += 0.4f;
				}
				if (Math.Abs(yt - yb) < 0.01)
				{
					yb -= 0.4f;
					yt += 0.4f;
				}

				m_xl = xl - m_bx[0];
				m_xr = xr - m_bx[0];
				m_yt = yt - m_by[0];
				m_yb = yb - m_by[0];
			}
		}

		/// <summary>
		/// maxy goes to the top and miny to the bottom, since world y grows upward here.
		/// </summary>
		protected void SetIconSize(double minx, double maxx, double miny, double maxy)
		{
			m_xl = (float)minx;
			m_xr = (float)maxx;
			m_yt = (float)maxy;
			m_yb = (float)miny;
		}

		/// <summary>
		/// Same device-region computation as GetRegion(env), but without the visibility check and
		/// without refreshing the label box.
		/// </summary>
		public void CalcField(Pfsenv env)
		{
			float xl = 0.0f;
			float xr = 0.0f;
			float yt = 0.0f;
			float yb = 0.0f;
			GetFieldWithoutLabel(ref xl, ref yt, ref xr, ref yb);
			int left, top;
			env.WcToDvc(xl, yt, out left, out top);
			int right, bottom;
			env.WcToDvc(xr, yb, out right, out bottom);

			m_region.X = (left < right) ? left : right;
			m_region.Y = (top < bottom) ? top : bottom;
			m_region.Width = Math.Abs(right - left + 1);
			m_region.Height = Math.Abs(bottom - top + 1);
		}

		/// <summary>
		/// The label of a terminal is placed only when it has a section box; a section box also
		/// overwrites the stored label offset y with 0.3 before placing. LabelBox is called with no
		/// Graphics, so the size comes from the text length.
		/// </summary>
		public void DrawLabelBox(Pfsenv env)
		{
			if (m_nTerminal != 0 && m_sectionbox == null)
				return;

			if (NoModel)
				return;

			if (m_sectionbox != null)
			{
				m_laby[0] = 0.3f;
			}
			int cx;
			int cy;
			env.WcToDvc(m_bx[0] + m_labx[0], m_by[0] + m_laby[0], out cx, out cy);
			LabelBox(null, env, cx, cy);
		}

		/// <summary>
		/// With explicit icon fields, each one is rotated through ConvCoord, reordered into
		/// left/right/top/bottom, scaled by the uniform m_scale, shifted to the anchor and mapped
		/// as its own obstacle. Otherwise the whole scaled box, without the label, is mapped once.
		/// </summary>
		internal override void MapToMesh(Pfsenv env, Mesh mesh)
		{
			if (!IsVisible(env))
				return;

			if (m_icon != null && m_icon.FieldsCount > 0)
			{
				double x1 = 0, x2 = 0, y1 = 0, y2 = 0;
				for (int i = 0; i < m_icon.FieldsCount; i++)
				{
					m_icon.GetField(i, ref x1, ref y1, ref x2, ref y2);
					float xx1, yy1, xx2, yy2;
					this.ConvCoord((float)x1, (float)y1, out xx1, out yy1, false);
					this.ConvCoord((float)x2, (float)y2, out xx2, out yy2, false);
					float xl = (xx1 < xx2) ? xx1 : xx2;
					float xr = (xx1 < xx2) ? xx2 : xx1;
					float yt = (yy1 < yy2) ? yy2 : yy1;
					float yb = (yy1 < yy2) ? yy1 : yy2;
					xl = xl * m_scale + m_bx[0];
					xr = xr * m_scale + m_bx[0];
					yt = yt * m_scale + m_by[0];
					yb = yb * m_scale + m_by[0];
					mesh.MapBlock(xl, yb, xr, yt);
				}
			}
			else
			{
				float xl = 0.0f;
				float xr = 0.0f;
				float yt = 0.0f;
				float yb = 0.0f;
				this.GetField(env, ref xl, ref yt, ref xr, ref yb, true);
				mesh.MapBlock(xl, yb, xr, yt);
			}
		}

		/// <summary>
		/// excluded is passed unchanged to each port; null reroutes every connected stream.
		/// </summary>
		public void RerouteStreams(List<string> excluded)
		{
			foreach (Port port in m_ports)
			{
				port.RerouteStreams(excluded);
			}
		}

		/// <summary>
		/// The label box is placed first, then the extents are re-derived from the icon, then the
		/// region is recomputed and the label placed again.
		/// </summary>
		public virtual void UpdateRegion(Flowsheet flowsheet)
		{
			int labx, laby;
			flowsheet.Env.WcToDvc(m_bx[0] + m_labx[0], m_by[0] + m_laby[0], out labx, out laby);
			LabelBox(null, flowsheet.Env, labx, laby);

			GetIconSize();
			CalcField(flowsheet.Env);
			GetRegion(flowsheet.Env);
		}

		/// <summary>
		/// x and y are device-pixel deltas. The anchor goes to device space, is shifted and is
		/// snapped back to world space. Only an axis with a non-zero delta takes the snapped value,
		/// so dragging sideways leaves y exactly as it was. The region is shifted by the anchor's
		/// device movement instead of being recomputed. With alone, all history entries share one
		/// group.
		/// </summary>
		public virtual void Move(Flowsheet flowsheet, int x, int y, List<string> streamlist, bool alone = true)
		{
			if (alone)
			{
				flowsheet.AddToHistory(HistoryCode.Group, HistorySubcode.GroupBegin, null, "Move " + this.GetID());
				flowsheet.AddToHistory(HistoryCode.Move, HistorySubcode.Move, this);
			}

			int rx, ry;
			flowsheet.Env.WcToDvc(m_bx[0], m_by[0], out rx, out ry);

			float wx, wy;

			flowsheet.Env.SnapToWc(rx + x, ry + y, out wx, out wy);


			if (x != 0)
				m_bx[0] = wx;
			if (y != 0)
				m_by[0] = wy;

			UpdatePosition();

			int bx, by;
			flowsheet.Env.WcToDvc(m_bx[0], m_by[0], out bx, out by);

			m_region.X += bx - rx;
			m_region.Y += by - ry;

			DrawLabelBox(flowsheet.m_Env);

			// Streams in streamlist are left to the caller; the flowsheet-wide reroute runs
			// afterwards.
			RerouteStreams(streamlist);
			flowsheet.RerouteStreams(false);

			foreach (Annotation annotation in m_annotations)
			{
				annotation.Move();
			}

			if (alone)
				flowsheet.AddToHistory(HistoryCode.Group, HistorySubcode.GroupEnd);
		}

		/// <summary>
		/// Deltas here are world units and are applied without snapping. noStreamMove skips both
		/// reroutes, but annotations still follow.
		/// </summary>
		public virtual void Move(Flowsheet flowsheet, double dx, double dy, bool bStandAlone, bool noStreamMove = false)
		{
			if (bStandAlone)
				flowsheet.AddToHistory(HistoryCode.Move, HistorySubcode.Move, this);

			m_bx[0] += (float)dx;
			m_by[0] += (float)dy;

			UpdatePosition();

			CalcField(flowsheet.Env);
			DrawLabelBox(flowsheet.m_Env);

			if (!noStreamMove)
			{
				RerouteStreams(null);

				flowsheet.RerouteStreams(false);
			}

			foreach (Annotation annotation in m_annotations)
			{

				annotation.Move();
			}
		}

		/// <summary>
		/// Without a KBase node nothing happens, and during an initial load the XML is left as read
		/// unless a version change is in progress. Only Loc and Label nodes that already exist are
		/// updated.
		/// </summary>
		protected void UpdatePosition()
		{
			if (this.m_kbaseroot == null)
				return;

			if (m_parent.m_initialLoad && !m_parent.m_versionChange)
				return;

			XmlNode posNode = m_kbaseroot.SelectSingleNode("Loc");
			if (posNode != null)
			{
				posNode.Attributes["x"].Value = this.m_bx[0].ToString(CultureInfo.InvariantCulture.NumberFormat);
				posNode.Attributes["y"].Value = this.m_by[0].ToString(CultureInfo.InvariantCulture.NumberFormat);
			}

			XmlNode labelNode = m_kbaseroot.SelectSingleNode("Label");
			if (labelNode != null)
			{
				labelNode.Attributes["x"].Value = this.m_labx[0].ToString(CultureInfo.InvariantCulture.NumberFormat);
				labelNode.Attributes["y"].Value = this.m_laby[0].ToString(CultureInfo.InvariantCulture.NumberFormat);
			}
		}

		/// <summary>
		/// Adds the delta to the Loc text already in the XML instead of writing m_bx. Example: x
		/// "1.5" with dx 0.25 becomes "1.75". The Label node is not touched.
		/// </summary>
		protected void UpdatePositionDelta(double dx, double dy)
		{
			if (this.m_kbaseroot == null)
				return;

			if (m_parent.m_initialLoad && !m_parent.m_versionChange)
				return;

			XmlNode posNode = m_kbaseroot.SelectSingleNode("Loc");
			if (posNode != null)
			{
				double x = Double.Parse(posNode.Attributes["x"].Value, CultureInfo.InvariantCulture.NumberFormat);
				posNode.Attributes["x"].Value = (x + dx).ToString(CultureInfo.InvariantCulture.NumberFormat);
				double y = Double.Parse(posNode.Attributes["y"].Value, CultureInfo.InvariantCulture.NumberFormat);
				posNode.Attributes["y"].Value = (y + dy).ToString(CultureInfo.InvariantCulture.NumberFormat);
			}
		}

		/// <summary>
		/// The attribute exists only for a non-zero code; LoadKBaseXml leaves m_modifier at 0 when
		/// it is missing.
		/// </summary>
		public void UpdateModifier()
		{
			if (this.m_kbaseroot == null)
				return;

			if (m_modifier != 0)
			{
				if (this.m_kbaseroot.Attributes["modifier"] == null)
				{
					XmlDocument doc = this.m_kbaseroot.OwnerDocument;
					this.AddAttribute(doc, this.m_kbaseroot, "modifier", m_modifier.ToString());
				}
				else
				{
					this.m_kbaseroot.Attributes["modifier"].Value = m_modifier.ToString();
				}
			}
			else
			{
				if (this.m_kbaseroot.Attributes["modifier"] != null)
					this.m_kbaseroot.Attributes.RemoveNamedItem("modifier");

			}
		}

		/// <summary>
		/// The value written is relative to env.ScaleFactor, because LoadKBaseXml multiplies the
		/// stored value by the scale factor on load. Example: m_scale 1.5 with ScaleFactor 0.5
		/// stores "3", which loads back as 1.5. When the two match within 0.00001 the attribute is
		/// removed, and a load then gives 1 × factor.
		/// </summary>
		public void UpdateScale(Pfsenv env)
		{
			if (this.m_kbaseroot == null)
				return;

			if (Math.Abs(m_scale - env.ScaleFactor) > 0.00001)
			{
				double saveScale = m_scale / env.ScaleFactor;
				if (this.m_kbaseroot.Attributes["scale"] == null)
				{
					XmlDocument doc = this.m_kbaseroot.OwnerDocument;
					this.AddAttribute(doc, this.m_kbaseroot, "scale", saveScale.ToString(CultureInfo.InvariantCulture.NumberFormat));
				}
				else
				{
					this.m_kbaseroot.Attributes["scale"].Value = saveScale.ToString(CultureInfo.InvariantCulture.NumberFormat);
				}
			}
			else
			{
				if (this.m_kbaseroot.Attributes["scale"] != null)
					this.m_kbaseroot.Attributes.RemoveNamedItem("scale");
			}
		}

		/// <summary>
		/// The block group is written in update mode, so it carries no desc or metadata, followed
		/// by each port's streams.
		/// </summary>
		public void UpdateStreamsSvg(Flowsheet flowsheet, StreamWriter sw)
		{
			GenSvg(flowsheet.Env, sw, true, false);

			foreach (Port port in m_ports)
			{
				port.UpdateSvg(flowsheet, sw);
			}
		}

		/// <summary>
		/// bx and by are the label's new world position and are stored as an offset from the
		/// anchor; index is not used.
		/// </summary>
		public virtual void MoveLabel(Flowsheet flowsheet, float bx, float by, int index)
		{
			flowsheet.AddToHistory(HistoryCode.Move, HistorySubcode.MoveLabel, this);

			m_labx[0] = bx - m_bx[0];
			m_laby[0] = by - m_by[0];

			GetRegion(flowsheet.Env);
		}

		/// <summary>
		/// scale is a factor applied to the current size. Example: m_scale 1 with 1.2 gives 1.2,
		/// then 0.5 gives 0.6. Per-axis scales are both multiplied when set, but only m_scale is
		/// written to KBase XML.
		/// </summary>
		public void SetScale(Flowsheet flowsheet, double scale)
		{
			flowsheet.AddToHistory(HistoryCode.Move, HistorySubcode.Scale, this);

			if (m_scalex != 0)
			{
				m_scalex *= (float)scale;
				m_scaley *= (float)scale;
			}
			else
				m_scale *= (float)scale;

			UpdateScale(flowsheet.Env);

			CalcField(flowsheet.Env);

			RerouteStreams(null);

			flowsheet.RerouteStreams(false);
		}

		/// <summary>
		/// Codes not listed still update the orientation, but are recorded under the Move subcode
		/// with the text "Move ".
		/// </summary>
		public virtual void Modify(Flowsheet flowsheet, int modifycode)
		{
			HistorySubcode hsc = HistorySubcode.Move;
			string txt = "Move ";
			if (modifycode == (int)IconModify.RotateRight)
			{
				hsc = HistorySubcode.RotateRight;
				txt = "Rotate Right ";
			}
			else if (modifycode == (int)IconModify.RotateLeft)
			{
				hsc = HistorySubcode.RotateLeft;
				txt = "Rotate Left ";
			}
			else if (modifycode == (int)IconModify.FlipX)
			{
				hsc = HistorySubcode.FlipX;
				txt = "Flip X ";
			}
			else if (modifycode == (int)IconModify.FlipY)
			{
				hsc = HistorySubcode.FlipY;
				txt = "Flip Y ";
			}
			else if (modifycode == (int)IconModify.Rotate180)
			{
				hsc = HistorySubcode.Rotate180;
				txt = "Rotate 180 degrees ";
			}
			flowsheet.AddToHistory(HistoryCode.Group, HistorySubcode.GroupBegin, null, txt + this.GetID());
			flowsheet.AddToHistory(HistoryCode.Move, hsc, this);

			// Row = modifycode, column = current orientation. Example: code 0 on orientation 0
			// reads '4'. A code outside 0..4 or an orientation outside 0..7 makes the index throw.
			m_modifier = ConvCode[modifycode][m_modifier] - '0';

			// Order matters: the new code is persisted, the extents are rotated by GetIconSize,
			// then the region and stream routes are rebuilt from those extents.
			UpdateModifier();

			GetIconSize();

			CalcField(flowsheet.Env);

			RerouteStreams(null);

			flowsheet.RerouteStreams(false);

			flowsheet.AddToHistory(HistoryCode.Group, HistorySubcode.GroupEnd);
		}

		internal virtual void LoadHysys2(XmlNode root, Flowsheet sheet, AcsPfsBlock acsblock = null)
		{
			// bADWithType decides whether each value comes from the ADS record or from the XML
			// children. A stream needs both its ADS stream and an ADS record. A terminal needs the
			// record. Any other block needs the record and its icon record.
			bool bADWithType = false;
			Stream str = null;
			// Use Type information 
			if (this is Stream)
			{
				str = (Stream)this;
				if (str.AcsStream != null)
					bADWithType = (acsblock.Record != null);
			}
			else
			{
				if (acsblock != null)
				{
					if (m_nTerminal != 0)
						bADWithType = (acsblock.Record != null);
					else
						bADWithType = (acsblock.Record != null && acsblock.Icon.Record != null);
				}
			}

			m_bHysysBlock = true;
			m_parent = sheet;

			double width = 0;
			double height = 0;
			foreach (XmlNode childNode in root.ChildNodes)
			{
				switch (childNode.Name)
				{
					case "name":
						// With an ADS record the name comes from the ADS object, and the XML name
						// text is ignored.
						if (bADWithType)
						{
							if (str != null)
							{
								m_ID = str.AcsStream.ID;
							}
							else
							{
								if (m_acsBlock != null)
								{
									m_ID = m_acsBlock.ID;
								}
							}
						}
						else
						{
							m_ID = childNode.InnerText;
						}
						break;
					case "Model":
						if (bADWithType && acsblock.Icon.Record != null)
						{
							m_ModelName = acsblock.Icon.ModelName;
						}
						else
						{
							// Replace removes every occurrence, not only the suffix or prefix.
							// Example: "DynamicValveObject" becomes "DynamicValve" and then
							// "Valve".
							m_ModelName = childNode.InnerText;
							// Hysys Xml Model name is modified to 'XxxObject', convert it to original
							if (m_ModelName.EndsWith("Object"))
								m_ModelName = m_ModelName.Replace("Object", "");
							if (m_ModelName.StartsWith("Dynamic"))
								m_ModelName = m_ModelName.Replace("Dynamic", "");
						}
						break;
					case "FlowSheetName":
						// The first ADS sub-flowsheet's name is preferred over the XML text;
						// either way the block is marked as a subflowsheet.
						if (m_acsBlock != null && m_acsBlock.SubFlowsheets.Length > 0)
						{
							AcsFlowsheet flowsheet = m_acsBlock.SubFlowsheets.ValueAtLocation(0);
							m_SubflowsheetName = flowsheet.FlowsheetName;

						}
						else
						{
							m_SubflowsheetName = childNode.InnerText;
						}

						m_bHysysSubflowsheet = true;
						break;
					case "Icon":
						if (bADWithType && acsblock.Icon.Record != null)
						{
							m_IconName = acsblock.Icon.IconName;
						}
						else if (m_IconName == null)
						{
							m_IconName = childNode.InnerText;
						}
						// Terminals always get the Feed/Product icon, whatever the record or XML
						// says.
						if (m_nTerminal == 1)
							m_IconName = "Feed";
						else if (m_nTerminal == 2)
							m_IconName = "Product";
						break;
					case "X":
						if (bADWithType)
						{
							m_bx[0] = (float)acsblock.Position.X;
						}
						else
						{
							// XML positions are divided by 100, so 250 becomes 2.5 world units.
							m_bx[0] = (float)(GetDouble(childNode) / 100);
						}
						break;
					case "Y":
						if (bADWithType)
						{
							m_by[0] = (float)acsblock.Position.Y;
						}
						else
						{
							m_by[0] = (float)(GetDouble(childNode) / 100);
						}
						break;
					case "LabelX":
						if (bADWithType)
						{
							m_labx[0] = (float)acsblock.LabelPosition.X;
						}
						else
						{
							// The XML label is absolute, so the anchor is subtracted. This gives
							// the right offset only when the X/Y children come before
							// LabelX/LabelY.
							m_labx[0] = (float)(GetDouble(childNode) / 100 - m_bx[0]);
						}
						break;
					case "LabelY":
						if (bADWithType)
						{
							m_laby[0] = (float)acsblock.LabelPosition.Y;
						}
						else
						{
							m_laby[0] = (float)(GetDouble(childNode) / 100 - m_by[0]);
						}
						break;
					case "Width":
						width = GetDouble(childNode);
						break;
					case "Height":
						height = GetDouble(childNode);
						break;
					case "Rotation":
						if (bADWithType)
						{
							if (acsblock.Icon.Record != null)
								m_modifier = acsblock.Icon.Modifier;
						}
						else
						{
							// Unlisted rotation strings leave m_modifier at its current value.
							string sRotation = childNode.InnerText;
							if (sRotation == "pfdRotate180")
							{
								m_modifier = 5;
							}
							else if (sRotation == "pfdRotate90")
							{
								m_modifier = 4;
							}
							else if (sRotation == "pfdRotate270")
							{
								m_modifier = 3;
							}
						}
						break;
					case "Mirror":
						{
							string mirror = null;
							if (bADWithType)
							{
								int mod = 0;
								if (acsblock.Icon.Record != null)
									mod = acsblock.Icon.Mirror;
								if (mod == 1)
									mirror = "pfdMirrorX";
								else if (mod == 2)
									mirror = "pfdMirrorY";
							}
							else
							{
								mirror = childNode.InnerText;
							}
							// A mirror is folded into the rotation already read. For X: 4 becomes
							// 6, 3 becomes 7 and anything else becomes 2. For Y: 4 becomes 7, 3
							// becomes 6 and anything else becomes 1. A Rotation child that comes
							// after Mirror overwrites this result.
							if (mirror == "pfdMirrorX")
							{
								m_mirror = 1;
								if (m_modifier == 4)
								{
									m_modifier = 6;
								}
								else if (m_modifier == 3)
								{
									m_modifier = 7;
								}
								else
								{
									m_modifier = 2;
								}
							}
							else if (mirror == "pfdMirrorY")
							{
								m_mirror = 2;
								if (m_modifier == 4)
								{
									m_modifier = 7;
								}
								else if (m_modifier == 3)
								{
									m_modifier = 6;
								}
								else
								{
									m_modifier = 1;
								}
							}
						}
						break;
					case "ControlSignal":
						// A control signal becomes its own stream in the sheet, tied to this block
						// by m_ID, so the name child has to be read before it.
						Stream s = new Stream(true, sheet);
						sheet.m_objects.Add(s);
						s.LoadControlSignal(childNode, sheet, this.m_ID);
						break;
				}
			}

			// The icon is selected only after all children are read, so the extents used below
			// belong to the final model and icon names.
			SetIcon(sheet.IconLib);

			if (!bADWithType)
			{
				if (width != 0)
				{
					// Per-axis scale = width × 0.01 ÷ icon extent. Example: Width 160 with extents
					// -0.4..0.4 gives 1.6 ÷ 0.8 = 2.
					m_scalex = (float)width * 0.01f / (m_xr - m_xl);
					m_scaley = (float)height * 0.01f / (m_yt - m_yb);
				}

				// The XML position names the icon's left and bottom edges, so the anchor is moved
				// inward. Example: X 2.5, m_xl -0.4, scale 2 gives 3.3. With no Width and m_scalex
				// still 0 the anchor stays put.
				m_bx[0] -= m_xl * m_scalex;
				m_by[0] -= m_yb * m_scaley;
				// A stream saves itself at the end of its own LoadHysys2, after its values are read.
				if (!(this is Stream))
				{
					SaveAds();
				}
			}
			else
			{
				if (acsblock.Icon.Record != null)
				{
					m_scalex = (float)acsblock.Icon.ScaleX;
					m_scaley = (float)acsblock.Icon.ScaleY;
				}
			}
		}

		/// <summary>
		/// Reads only the ADS record. The ID is taken first, and the method stops there when the
		/// record is missing; the rest uses icon data only when the icon record exists.
		/// </summary>
		internal virtual void LoadHysysFromAdb(Flowsheet sheet, AcsPfsBlock acsblock)
		{
			Stream str = null;
			// Use Type information 
			if (this is Stream)
			{
				str = (Stream)this;
			}

			m_bHysysBlock = true;
			m_parent = sheet;

			if (str != null)
			{
				m_ID = str.AcsStream.ID;
			}
			else
			{
				if (m_acsBlock != null)
				{
					m_ID = m_acsBlock.ID;
				}
			}

			if (acsblock.Record == null)
				return;

			bool iconInfo = acsblock.Icon != null && acsblock.Icon.Record != null;

			if (iconInfo)
			{
				m_ModelName = acsblock.Icon.ModelName;
			}

			if (m_acsBlock != null && m_acsBlock.SubFlowsheets.Length > 0)
			{
				AcsFlowsheet flowsheet = m_acsBlock.SubFlowsheets.ValueAtLocation(0);
				m_SubflowsheetName = flowsheet.FlowsheetName;
				m_bHysysSubflowsheet = true;
			}

			if (iconInfo)
			{
				m_IconName = acsblock.Icon.IconName;
			}
			if (m_nTerminal == 1)
				m_IconName = "Feed";
			else if (m_nTerminal == 2)
				m_IconName = "Product";

			m_bx[0] = (float)acsblock.Position.X;
			m_by[0] = (float)acsblock.Position.Y;
			m_labx[0] = (float)acsblock.LabelPosition.X;
			m_laby[0] = (float)acsblock.LabelPosition.Y;

			if (iconInfo)
			{
				m_modifier = acsblock.Icon.Modifier;
			}
			string mirror = null;

			int mod = 0;
			if (iconInfo)
				mod = acsblock.Icon.Mirror;
			if (mod == 1)
				mirror = "pfdMirrorX";
			else if (mod == 2)
				mirror = "pfdMirrorY";

			// Same mirror folding as in LoadHysys2, applied to the modifier from the ADS icon.
			if (mirror == "pfdMirrorX")
			{
				m_mirror = 1;
				if (m_modifier == 4)
				{
					m_modifier = 6;
				}
				else if (m_modifier == 3)
				{
					m_modifier = 7;
				}
				else
				{
					m_modifier = 2;
				}
			}
			else if (mirror == "pfdMirrorY")
			{
				m_mirror = 2;
				if (m_modifier == 4)
				{
					m_modifier = 7;
				}
				else if (m_modifier == 3)
				{
					m_modifier = 6;
				}
				else
				{
					m_modifier = 1;
				}
			}

			SetIcon(sheet.IconLib);
			if (iconInfo)
			{
				m_scalex = (float)acsblock.Icon.ScaleX;
				m_scaley = (float)acsblock.Icon.ScaleY;
			}
		}

		/// <summary>
		/// m_acsBlock must already be set. A stored icon definition is wrapped in an Icon element
		/// in the pfs namespace and passed to CloneIcon, which copies the library icon picked by
		/// SetIcon when one was found. Only the ADS ScaleX is used, as the uniform scale.
		/// </summary>
		internal virtual void LoadAds(Flowsheet sheet)
		{
			m_ID = m_acsBlock.ID;

			AcsPfsBlock acsblk = m_acsBlock.PfsBlock;
			m_ModelName = acsblk.Icon.ModelName;
			m_IconName = acsblk.Icon.IconName;

			SetIcon(sheet.IconLib);
			if (acsblk.Icon.IconDefinition != null)
			{
				XmlDocument doc = new XmlDocument();
				string xml = "<Icon xmlns=\"http://localhost/pfs\" >" + acsblk.Icon.IconDefinition + "</Icon>";
				doc.LoadXml(xml);
				this.CloneIcon(doc.DocumentElement);
				GetIconSize();
			}

			m_bx[0] = (float)acsblk.Position.X;
			m_by[0] = (float)acsblk.Position.Y;
			m_labx[0] = (float)acsblk.LabelPosition.X;
			m_laby[0] = (float)acsblk.LabelPosition.Y;

			m_modifier = acsblk.Icon.Modifier;
			m_scale = (float)acsblk.Icon.ScaleX;
		}

		internal virtual void LoadKBaseXml(XmlNode root, Pfsenv env, Flowsheet sheet, double scalefactor)
		{
			// The root is kept as the KBase node, so later edits through UpdatePosition,
			// UpdateModifier, UpdateScale and UpdateKBaseXml write back into it.
			this.m_kbaseroot = root;
			this.m_node = root;
			m_bKBaseBlock = true;

			if (root.Attributes["displayName"] != null)
			{
				this.m_DisplayName = root.Attributes["displayName"].Value;
			}

			if (root.Attributes["scale"] != null)
			{
				this.m_scale = float.Parse(root.Attributes["scale"].Value, CultureInfo.InvariantCulture.NumberFormat);
			}

			// The stored scale is relative; see UpdateScale for the inverse.
			m_scale *= (float)scalefactor;

			if (root.Attributes["modifier"] != null)
			{
				this.m_modifier = Convert.ToInt32(root.Attributes["modifier"].Value);
			}

			string modelName = "";
			string iconDefinition = "";
			foreach (XmlNode childNode in root.ChildNodes)
			{
				switch (childNode.Name)
				{
					case "Model":
						// modelName is read by the Icon case below, so a Model child placed after
						// Icon leaves an empty model name there.
						modelName = childNode.Attributes["type"].Value;
						break;
					case "Loc":
						this.m_bx[0] = float.Parse(childNode.Attributes["x"].Value, CultureInfo.InvariantCulture.NumberFormat);
						this.m_by[0] = float.Parse(childNode.Attributes["y"].Value, CultureInfo.InvariantCulture.NumberFormat);
						break;
					case "Icon":
						string kModelName = childNode.Attributes["modelName"].Value;
						string kIconName = childNode.Attributes["iconName"].Value;

						// With a V1 icon library the lookup uses model "KBase" and icon
						// "<model>_<icon>"; the model name is overwritten again at the end of the
						// method.
						if (sheet.IconLib.KBaseV1Icon)
						{
							this.m_ModelName = "KBase";
							this.m_IconName = kModelName + "_" + kIconName;
						}
						else
						{
							this.m_ModelName = modelName;
						}

						XmlNode defNode = childNode.SelectSingleNode("Definition");
						if (defNode != null)
							iconDefinition = defNode.InnerXml;
						break;

					case "Label":
						this.m_labx[0] = float.Parse(childNode.Attributes["x"].Value, CultureInfo.InvariantCulture.NumberFormat);
						this.m_laby[0] = float.Parse(childNode.Attributes["y"].Value, CultureInfo.InvariantCulture.NumberFormat);
						break;
					case "Group":
						// Only the IDs are stored; IntoGroup turns them into Pipeline/Loop objects
						// once those exist.
						string type = childNode.Attributes["groupType"].Value;
						if (type == "Pipeline")
						{
							m_pipeline_id = childNode.Attributes["groupID"].Value;
						}
						else if (type == "Loop")
						{

							m_loop_id = childNode.Attributes["groupID"].Value;
						}
						break;
				}
			}

			if (!(this is Stream))
			{
				SetIcon(sheet.IconLib);
				if (iconDefinition != "")
				{
					XmlDocument doc = new XmlDocument();
					doc.LoadXml(iconDefinition);
					// The definition's displayName is replaced with the library icon's name (or ""
					// without one), so the definition must carry that attribute. It is cloned only
					// when its Xaml child has text.
					doc.DocumentElement.Attributes["displayName"].Value = (m_icon != null) ? m_icon.DisplayName : "";
					XmlNamespaceManager mngr = new XmlNamespaceManager(doc.NameTable);
					mngr.AddNamespace("y", "http://localhost/pfs");
					string xaml = doc.DocumentElement.SelectSingleNode("y:Xaml", mngr).InnerText;
					if (xaml != "")
					{
						CloneIcon(doc.DocumentElement);
					}
				}
			}

			// Replaces any "KBase" value set above, which therefore served only the SetIcon
			// lookup.
			this.m_ModelName = modelName;
		}

		public virtual void InsertKBaseXml(XmlNode parent)
		{
			// A block whose icon is not a KBase icon is not exported; m_icon must be non-null for
			// this check.
			if (!(this is Stream) && !m_icon.KBaseIcon())
				return;

			XmlDocument doc = parent.OwnerDocument;
			XmlNode node = doc.CreateElement("Object");
			this.AddAttribute(doc, node, "objID", GetID());
			this.AddAttribute(doc, node, "version", "1");
			this.AddAttribute(doc, node, "visible", "true");
			// The type attribute is placed in the XMLSchema-instance namespace and marks streams
			// as Edge and blocks as Node.
			this.AddAttribute(doc, node, "type", ((this is Stream) ? "Edge" : "Node"), "http://www.w3.org/2000/10/XMLSchema-instance");

			// Set before the children are built so that UpdateKBaseXml("icon") and UpdateModifier
			// below write into this new node.
			this.m_kbaseroot = node;

			XmlNode childNode = doc.CreateElement("Model");
			string sModel;
			if (this is Stream)
			{
				sModel = this.m_ModelName;
			}
			else
			{
				if (this.m_ModelName == "KBase")
				{
					sModel = this.m_IconName;
					// Drops the "_BLOCK" suffix that V1 icon names carry. Example: "X_BLOCK"
					// becomes "X".
					if (sModel.EndsWith("_BLOCK"))
					{
						sModel = sModel.Substring(0, sModel.Length - 6);
					}
				}
				else
				{
					sModel = this.m_ModelName;
				}
			}
			this.AddAttribute(doc, childNode, "type", sModel);

			node.AppendChild(childNode);

			childNode = doc.CreateElement("Loc");
			this.AddAttribute(doc, childNode, "x", this.m_bx[0].ToString(CultureInfo.InvariantCulture.NumberFormat));
			this.AddAttribute(doc, childNode, "y", this.m_by[0].ToString(CultureInfo.InvariantCulture.NumberFormat));
			node.AppendChild(childNode);

			childNode = doc.CreateElement("Ports");
			foreach (Port port in this.m_ports)
			{
				XmlNode node1 = doc.CreateElement("Port");
				this.AddAttribute(doc, node1, "objID", port.IconPortName);
				this.AddAttribute(doc, node1, "version", "1");
				this.AddAttribute(doc, node1, "visible", "true");
				this.AddAttribute(doc, node1, "portType", port.IconPort.PortType);
				// direction holds the port's IOtype number.
				this.AddAttribute(doc, node1, "direction", port.IOtype.ToString());
				childNode.AppendChild(node1);
			}
			node.AppendChild(childNode);

			if (!(this is Stream))
			{

				childNode = doc.CreateElement("Icon");
				if (this.m_ModelName == "KBase")
				{
					this.AddAttribute(doc, childNode, "iconName", "BLOCK");
				}
				else
				{
					this.AddAttribute(doc, childNode, "iconName", this.m_IconName);
				}
				this.AddAttribute(doc, childNode, "modelName", sModel);
				node.AppendChild(childNode);

				if (m_icon != null && this.m_icon.IsCustomModel)
				{
					this.UpdateKBaseXml("icon");
				}
			}
			childNode = doc.CreateElement("Label");
			this.AddAttribute(doc, childNode, "x", this.m_labx[0].ToString(CultureInfo.InvariantCulture.NumberFormat));
			this.AddAttribute(doc, childNode, "y", this.m_laby[0].ToString(CultureInfo.InvariantCulture.NumberFormat));
			node.AppendChild(childNode);

			if (this.Pipeline != null)
			{
				childNode = doc.CreateElement("Group");
				AddAttribute(doc, childNode, "groupID", m_pipeline_id);
				AddAttribute(doc, childNode, "groupType", "Pipeline");
				node.AppendChild(childNode);
			}

			if (this.Loop != null)
			{
				childNode = doc.CreateElement("Group");
				AddAttribute(doc, childNode, "groupID", m_loop_id);
				AddAttribute(doc, childNode, "groupType", "Loop");
				node.AppendChild(childNode);
			}


			// UpdateModifier adds the attribute only for a non-zero code, matching LoadKBaseXml.
			if (this.m_modifier != 0)
				this.UpdateModifier();

			// Only blocks are appended here; for a stream the node is built and kept in
			// m_kbaseroot but not attached. A loop that has no KBase node yet is inserted before
			// this block.
			if (!(this is Stream))
			{
				if (this.m_loop != null && this.m_loop.KBaseRoot == null)
				{
					m_loop.InsertKBaseXml(m_parent, parent);
				}
				parent.AppendChild(node);
			}

		}

		private void CreateVerbNode(XmlDocument doc, XmlNode root, int id, string name)
		{
			XmlNode node = doc.CreateElement("Verb");
			this.AddAttribute(doc, node, "verbID", id.ToString());
			this.AddAttribute(doc, node, "implementerID", "StandaloneClient");
			this.AddAttribute(doc, node, "name", name);
			this.AddAttribute(doc, node, "flags", "0");
			this.AddAttribute(doc, node, "state", "enabled");
			root.AppendChild(node);
		}

		/// <summary>
		/// A null or "group" section refreshes the Group elements, reusing any existing element of
		/// the same group type. "icon" only rewrites the Definition. With no KBase node nothing is
		/// written.
		/// </summary>
		public virtual void UpdateKBaseXml(string section = null)
		{
			if (this.m_kbaseroot == null)
				return;

			if (section == null || section == "group")
			{
				if (this.Pipeline != null)
				{
					XmlDocument doc = m_kbaseroot.OwnerDocument;

					XmlNode node = this.m_kbaseroot.SelectSingleNode("Group[@groupType='Pipeline']");
					if (node == null)
					{
						node = doc.CreateElement("Group");
						this.m_kbaseroot.AppendChild(node);
					}
					this.AddAttribute(doc, node, "groupID", m_pipeline_id);
					this.AddAttribute(doc, node, "groupType", "Pipeline");
				}
				if (this.Loop != null)
				{
					XmlDocument doc = m_kbaseroot.OwnerDocument;

					XmlNode node = this.m_kbaseroot.SelectSingleNode("Group[@groupType='Loop']");
					if (node == null)
					{
						node = doc.CreateElement("Group");
						this.m_kbaseroot.AppendChild(node);
					}
					this.AddAttribute(doc, node, "groupID", m_loop_id);
					this.AddAttribute(doc, node, "groupType", "Loop");
					// Loop membership also writes the display name onto the object node.
					this.AddAttribute(doc, this.m_kbaseroot, "displayName", this.m_DisplayName);
				}
			}

			if (section == "icon")
			{
				XmlDocument doc = m_kbaseroot.OwnerDocument;

				XmlNode node = this.m_kbaseroot.SelectSingleNode("Icon");
				if (node != null)
				{
					XmlNode defNode = node.SelectSingleNode("Definition");
					if (defNode == null)
					{
						defNode = doc.CreateElement("Definition");
						node.AppendChild(defNode);
					}
					// Creates the Definition element when missing; nothing is written if the
					// object has no Icon element.
					defNode.InnerXml = m_icon.XmlNode.OuterXml;
				}
			}
		}

		/// <summary>
		/// Each non-empty ID is looked up in the flowsheet and cast to its group type; a lookup
		/// that returns null is ignored by SetPipeline/SetLoop.
		/// </summary>
		internal void IntoGroup(Flowsheet flowsheet, bool triggered)
		{
			if (!String.IsNullOrEmpty(m_pipeline_id))
			{
				this.SetPipeline((Pipeline)flowsheet.SearchObject(this.m_pipeline_id, OBJCLASS_PIPELINE), triggered);
			}
			if (!String.IsNullOrEmpty(m_loop_id))
			{
				this.SetLoop((Loop)flowsheet.SearchObject(m_loop_id, OBJCLASS_LOOP), triggered);
			}
		}

		/// <summary>
		/// Does nothing for a null target or when the block is already in that group. Otherwise the
		/// current group object must exist (ChangeGroup checks this) and drops the block before the
		/// new ID is stored.
		/// </summary>
		internal virtual void SwitchGroup(string grouptype, string newgroup, bool triggered)
		{

			if (newgroup == null)
				return;

			if (grouptype == "Pipeline" && m_pipeline_id == newgroup)
				return;

			if (grouptype == "Loop" && m_loop_id == newgroup)
				return;



			if (grouptype == "Pipeline")
			{
				this.Pipeline.DeleteMember(this, triggered);
				m_pipeline_id = newgroup;
			}
			else
			{
				this.Loop.DeleteMember(this, triggered);
				m_loop_id = newgroup;

				if (!(this is Edge))
				{
					// For non-edge loop members the display name becomes the new loop ID, and the
					// label width is reset so LabelBox measures the new text.
					this.m_DisplayName = newgroup;

					this.m_labelBox[0].Width = 0;
					this.DrawLabelBox(m_parent.Env);
				}
			}

			// map instance variable after ChangeGroup to prevent exception when streamview mapping block already deleted
			this.IntoGroup(this.m_parent, triggered);
		}

		/// <summary>
		/// The name and modelname attributes are required. Children are applied in document order.
		/// </summary>
		internal void LoadXml(XmlNode node0, Pfsenv env, bool bDeviceCoordinate, Flowsheet sheet)
		{
			m_node = node0;
			m_ID = m_node.Attributes["name"].Value;
			m_ModelName = m_node.Attributes["modelname"].Value;
			if (m_node.Attributes["iconname"] != null)
				m_IconName = m_node.Attributes["iconname"].Value;
			foreach (XmlNode childNode in m_node.ChildNodes)
			{
				switch (childNode.Name)
				{
					case "terminal":
						m_nTerminal = int.Parse(childNode.InnerText);
						break;
					case "Location":
						float x = float.Parse(childNode.Attributes["x"].Value, CultureInfo.InvariantCulture.NumberFormat);
						float y = float.Parse(childNode.Attributes["y"].Value, CultureInfo.InvariantCulture.NumberFormat);
						if (bDeviceCoordinate)
						{
							// Device coordinates are truncated to int before conversion, so
							// fractions written by a device-coordinate GenXml are lost.
							int dx = (int)x;
							int dy = (int)y;
							env.DvcToWc(dx, dy, out x, out y);

						}
						m_bx[0] = x;
						m_by[0] = y;
						break;
					case "LabelAt":
						float labx = (float)float.Parse(childNode.Attributes["x"].Value, CultureInfo.InvariantCulture.NumberFormat);
						float laby = (float)float.Parse(childNode.Attributes["y"].Value, CultureInfo.InvariantCulture.NumberFormat);
						if (bDeviceCoordinate)
						{
							int dx = (int)labx;
							int dy = (int)laby;
							env.DvcToWc(dx, dy, out labx, out laby);
							// Device label positions are absolute, so the anchor is subtracted;
							// the Location child must therefore come first.
							labx -= m_bx[0];
							laby -= m_by[0];
						}
						m_labx[0] = labx;
						m_laby[0] = laby;
						break;
					case "DisplayName":
						m_DisplayName = childNode.Attributes["name"].Value;
						break;
					case "IconSize":
						// Either per-axis or uniform scale, matching what GenXml writes; the
						// modifier attribute is always required.
						if (childNode.Attributes["scalex"] != null)
						{
							m_scalex = (float)float.Parse(childNode.Attributes["scalex"].Value, CultureInfo.InvariantCulture.NumberFormat);
							m_scaley = (float)float.Parse(childNode.Attributes["scaley"].Value, CultureInfo.InvariantCulture.NumberFormat);
						}
						else
						{
							m_scale = (float)float.Parse(childNode.Attributes["scale"].Value, CultureInfo.InvariantCulture.NumberFormat);
						}
						m_modifier = Convert.ToInt32(childNode.Attributes["modifier"].Value);
						break;
					case "Section":
						m_SectionName = childNode.Attributes["name"].Value;
						break;
					case "Context":
						// Context and Attributes both fill SmartIconContext, so the later child
						// wins.
						SmartIconContext = childNode;
						break;
					case "Icon":
						SetIcon(sheet.IconLib);
						CloneIcon(childNode);
						GetIconSize();
						break;
					case "AttachTo":
						AttachTarget = childNode.Attributes["name"].Value;
						break;
					case "Attributes":
						SmartIconContext = childNode;
						break;
				}
			}
			// Runs after all children; an Icon child handled above has already set the icon and
			// its ports.
			if (!this.NoModel && m_icon == null)
				SetIcon(sheet.IconLib);
		}

		/// <summary>
		/// x, y, w and h come back as device-pixel sizes of the left edge, top edge, width and
		/// height, and r is the icon box relative to the anchor. The scale pair may be negated by
		/// GetAngle. Mode 100 draws the icon at (2w, 2h) for offscreen testing and returns the
		/// shift from the real anchor in x and y.
		/// </summary>
		protected void GenXamlIcon(Pfsenv env, StreamWriter writer, int nIndependent, bool bSvg, out int x, out int y, out int w, out int h)
		{
			string s;
			int vcx, vcy;
			env.WcToDvc(m_bx[0], m_by[0], out vcx, out vcy);

			Rectangle r = new Rectangle();
			env.WcToDvcDelta(m_xl, out x);
			env.WcToDvcDelta(m_yt, out y);
			env.WcToDvcDelta(m_xr - m_xl, out w);
			env.WcToDvcDelta(m_yt - m_yb, out h);
			r.X = -x;
			r.Y = -y;
			r.Width = w;
			r.Height = h;
			double scalex;
			double scaley;
			if (m_scalex != 0)
			{
				scalex = m_scalex;
				scaley = m_scaley;
			}
			else
			{
				scalex = m_scale;
				scaley = m_scale;
			}
			int angle = GetAngle(ref scalex, ref scaley);

			// Subflowsheet blocks get a named frame sized to the region; SVG output and mode 100
			// skip it.
			if (m_bHysysSubflowsheet && !bSvg && nIndependent != 100)
			{

				s = "<Rectangle Name=\"" + this.m_SubflowsheetName.Replace('-', '_') + "BLOCK\"" +
					" Width=\"" + m_region.Width.ToString() + "\"" +
					" Height=\"" + m_region.Height.ToString() + "\"" +
					" Stroke=\"#FF0066\"" +
					" StrokeThickness=\"3\"" +
					" Canvas.Top=\"" + m_region.Top.ToString() + "\"" +
					" Canvas.Left=\"" + m_region.Left.ToString() + "\"" +
					" />";
				writer.WriteLine(s);
			}

			List<string> connected = null;
			// Only KBase blocks pass the names of connected ports to the icon library.
			if (this.m_bKBaseBlock)
			{
				connected = new List<string>();
				foreach (Port port in m_ports)
				{
					if (port.Connected)
					{
						connected.Add(port.IconPortName);
					}
				}
			}
			if (bSvg)
			{
				s = env.m_iconlib.GenSvg(m_icon, vcx, vcy, r, nIndependent > 0, scalex, scaley, angle, this.m_currentxamlcode, this.m_ID);
			}
			else if (nIndependent == 2)
			{
				s = env.m_iconlib.GenXaml(m_icon, vcx, vcy, r, false, scalex, scaley, angle, m_nHighlighted, null, connected, (this is Tee) ? true : false);
			}
			else if (nIndependent == 100)
			{
				// Example: w 40 and anchor x 300 give x = -220, so a point 50 pixels right of the
				// anchor (350) maps to 130 = 80 + 50 on the offscreen canvas.
				x = w * 2 - vcx;
				y = h * 2 - vcy;
				s = env.m_iconlib.GenXaml(m_icon, w * 2, h * 2, r, true, scalex, scaley, angle, -1, null, null, false);
			}
			else
			{
				s = env.m_iconlib.GenXaml(m_icon, vcx, vcy, r, nIndependent > 0, scalex, scaley, angle, m_nHighlighted, this.m_currentxamlcode, connected, (this is Tee) ? true : false);
			}

			writer.WriteLine(s);
		}

		/// <summary>
		/// nIndependent 0 means embedded inside a wrapper element, 1 is standalone (from GenXaml)
		/// and 2 is a separate PfsCtrl document. For mode 1 the transform written here belongs to
		/// the canvas opened by the caller.
		/// </summary>
		public virtual void GenXaml2(Pfsenv env, StreamWriter writer, int nIndependent, bool bSvg, bool bSimplified = false, bool bLabelScale = true)
		{
			string s;
			int cx;
			int cy;
			env.WcToDvc(m_bx[0], m_by[0], out cx, out cy);

			if (nIndependent != 2 && !bSvg)
			{
				if (m_bHysysSubflowsheet || m_ModelName == "HIERARCHY")
				{
					writer.WriteLine("<Canvas.RenderTransform>");
					writer.WriteLine("<TransformGroup>");
					s = "<RotateTransform CenterX=\"" + cx.ToString() + "\"" + " CenterY=\"" + cy.ToString() + "\"" + " Angle=\"0\"/>";
					writer.WriteLine(s);
					s = "<ScaleTransform CenterX=\"" + cx.ToString() + "\"" + " CenterY=\"" + cy.ToString() + "\"" + " ScaleX=\"1.0\"" + " ScaleY=\"1.0\"/>";
					writer.WriteLine(s);
					writer.WriteLine("</TransformGroup>");
					writer.WriteLine("</Canvas.RenderTransform>");
				}
			}


			// smartIcon의 경우 외부에서 조건
			if (!(this is PIDBlock))
			{
				// PIDBlock output is excluded, since its wrapper is written elsewhere.
				if (nIndependent > 0)
				{
					if (nIndependent == 2)       // PfsCtrl (.xaml)
					{
						writer.WriteLine("<Canvas xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
										 "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" " +
										 "xmlns:yy=\"clr-namespace:PfsCtrl;assembly=PfsCtrl\" ");

						s = "";
						if (!(this is Tee))
						{
							if (m_nTerminal == 0)
							{
								s += "ToolTip=\"" + this.TooltipText() + "\"";
							}
						}
						s += ">";
						writer.WriteLine(s);
						writer.WriteLine("<Canvas.Resources>");
						writer.WriteLine("<yy:Calc x:Key=\"Calc\" />");
						writer.WriteLine("<yy:MCalc x:Key=\"MCalc\" />");
						writer.WriteLine("</Canvas.Resources>");
					}
					else
					{
						writer.WriteLine("<Canvas xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">");
					}
				}
			}


			// Main object
			int px = 0, py = 0, width = 0, height = 0;
			GenXaml3(env, writer, nIndependent, bSvg, bSimplified, out px, out py, out width, out height, bLabelScale);

			if (!(this is PIDBlock))
			{
				if (nIndependent > 0)
				{
					// Outside mode 2 the extra close matches the Canvas header already written by
					// GenXaml in standalone mode.
					if (nIndependent != 2)
					{
						writer.WriteLine("</Canvas>");
					}
					writer.WriteLine("</Canvas>");
					//port들은 canvas에 깔린실제 icon의 것을 이용, Label을 Decorator로하여 그 안에 넣는다.

					// 여기서 Flashing용 RadioButton 삽입. ICON 내부에 할 경우 Block의 Render에서 GenIcon 이 호출되어 Refresh되므로
					// Global에 넣어야 Flash 이후 Render하지 않는다.
					if (nIndependent != 2)
					{
						// A transparent radio button in group "pfd" is laid over the frame
						// GenXaml3 reported, with a name from NormalizedName or the subflowsheet
						// name.
						if (m_ModelName == "HIERARCHY" || m_bHysysSubflowsheet)
						{
							string name;
							if (m_ModelName == "HIERARCHY")
							{
								name = this.NormalizedName;
							}
							else
							{
								name = this.m_SubflowsheetName.Replace('-', '_');
							}
							writer.WriteLine("<RadioButton Name=\"" + name + "BUTTON\"" +
											 " GroupName=\"pfd\"" +

											" Canvas.Top=\"" + py.ToString() + "\"" +
											" Canvas.Left=\"" + px.ToString() + "\"" +
											" Width=\"" + width.ToString() + "\"" +
											" Height=\"" + height.ToString() + "\"" +

											">");

							writer.WriteLine("<RadioButton.Template>");
							writer.WriteLine("<ControlTemplate>");
							writer.WriteLine("<Rectangle" +
											 " Width=\"" + width.ToString() + "\"" +
											" Height=\"" + height.ToString() + "\"" +

											" Fill=\"Transparent\"" +

											" Canvas.Top=\"" + py.ToString() + "\"" +
											" Canvas.Left=\"" + px.ToString() + "\"" +
											" />");
							writer.WriteLine("</ControlTemplate>");
							writer.WriteLine("</RadioButton.Template>");
							writer.WriteLine("</RadioButton>");
						}
					}
				}
			}
		}

		/// <summary>
		/// x, y, w and h report the frame a subflowsheet button should cover; they stay 0 when
		/// nothing sets them.
		/// </summary>
		protected void GenXaml3(Pfsenv env, StreamWriter writer, int nIndependent, bool bSvg, bool bSimplified, out int x, out int y, out int w, out int h, bool bLabelScale = true)
		{
			Block This = this;
			x = 0;
			y = 0;
			w = 0;
			h = 0;

			string s;
			if (m_icon != null)
			{
				// ABE or new PFD block에만 명백한 Field를 설정
				// [2.2] Icon이 아닌 block에도 적용함
				if (this is ABEBlock || this is PIDBlock || m_bKBaseBlock)
				{
					// A transparent rectangle over the region gives these blocks a hit area
					// covering their whole field.
					if (!m_region.IsEmpty && !bSvg)
					{
						s = "<Rectangle" +
							" Width=\"" + m_region.Width.ToString() + "\"" +
							" Height=\"" + m_region.Height.ToString() + "\"" +
							" Fill=\"Transparent\"" +
							" Canvas.Top=\"" + m_region.Top.ToString() + "\"" +
							" Canvas.Left=\"" + m_region.Left.ToString() +

							"\" />";
						writer.WriteLine(s);
					}
				}

				// Icon drawing
				GenXamlIcon(env, writer, nIndependent, bSvg, out x, out y, out w, out h);

				if (m_ModelName == "HIERARCHY" && !bSvg)
				{
					// The HIERARCHY frame starts from the scaled top-left extent, and the icon's
					// pixel size is multiplied by m_scale.
					env.WcToDvc(m_bx[0] + m_scale * m_xl, m_by[0] + m_scale * m_yt, out x, out y);
					w = (int)(w * m_scale);
					h = (int)(h * m_scale);
					s = "<Rectangle Name=\"" + this.NormalizedName + "BLOCK\"" +
						" Width=\"" + w.ToString() + "\"" +
						" Height=\"" + h.ToString() + "\"" +
						" Stroke=\"#FF0066\"" +
						" StrokeThickness=\"3\"" +
						" Canvas.Top=\"" + y.ToString() + "\"" +
						" Canvas.Left=\"" + x.ToString() + "\"" +
						" />";
					writer.WriteLine(s);
				}

				if (!this.NoModel)
				{
					if (m_nTerminal == 0 || m_sectionbox != null)
					{
						if (bSvg)
						{
							Rectangle lb = this.m_region;
							string hysysbutton = string.Empty;
							if (m_bHysysSubflowsheet)
							{
								hysysbutton = "Name=\"" + this.m_SubflowsheetName + "BLOCK\"";
								x = lb.Left;
								y = lb.Top;
								w = lb.Width;
								h = lb.Height;
							}
							Rectangle rt = this.m_labelBox[0];
							// In SVG the label is a text element with id "<ID>:label", placed at
							// the label box corner and always showing the ID.
							s = "<text id=\"" + this.m_ID + ":label\" transform=\"matrix(1 0 0 1 " + rt.Left + " " + rt.Top + ")\" x=\"2\" y=\"12\" fill=\"black\">" + this.m_ID + "</text>";
							writer.WriteLine(s);

						}
						else if (!bSimplified)
						{
							// Label
							// SmartIcon 의 경우 Boundary? 가 Blinking을 유발하는 간헐적 case 가 있어서(PPT: SmartIcon Label Problem) 추가
							// KBase PfsCtrl 의 경우 Label region이 null 일 경우 Label이 그려지지 않는다.
							GetLabelXaml(writer, nIndependent, bLabelScale);
						}
					}
				}
			}
			else
			{
				// Blocks without an icon need a non-empty region: a gray box (or a named frame for
				// subflowsheets), then a centered ID text once the label box has a width. Piping
				// components draw neither.
				if (!m_region.IsEmpty)
				{
					if (!bSvg)
					{
						Rectangle lb = m_region;
						if (m_bHysysSubflowsheet)
						{
							s = "<Rectangle Name=\"" + this.m_SubflowsheetName.Replace('-', '_') + "BLOCK\"" +
								" Width=\"" + lb.Width.ToString() + "\"" +
								" Height=\"" + lb.Height.ToString() + "\"" +
								" Fill=\"LightGray\"" +
								" Stroke=\"#FF0066\"" +
								" StrokeThickness=\"3\"" +
								" Canvas.Top=\"" + lb.Top.ToString() + "\"" +
								" Canvas.Left=\"" + lb.Left.ToString() + "\"" +
								" />";
							x = lb.Left;
							y = lb.Top;
							w = lb.Width;
							h = lb.Height;
							writer.WriteLine(s);
						}
						else if (!this.IsPipingComponent)
						{
							s = "<Rectangle" +
								" Width=\"" + lb.Width.ToString() + "\"" +
								" Height=\"" + lb.Height.ToString() + "\"" +
								" Fill=\"LightGray\"" +
								" Stroke=\"Black\"" +
								" Canvas.Top=\"" + lb.Top.ToString() + "\"" +
								" Canvas.Left=\"" + lb.Left.ToString() +

								"\" />";
							writer.WriteLine(s);
						}

						if (!m_bNoLabel)
						{
							if (!this.IsPipingComponent)
							{
								Rectangle sf = m_labelBox[0];
								if (sf.Width > 0)
								{
									s = "<TextBlock" +
												" Width=\"" + sf.Width.ToString() + "\"" +
												" Height=\"" + sf.Height.ToString() + "\"" +
												" Canvas.Top=\"" + sf.Top.ToString() + "\"" +
												" Canvas.Left=\"" + sf.Left.ToString() +
												"\" TextAlignment=\"Center\">" + m_ID + "</TextBlock>";
									writer.WriteLine(s);
								}
							}
						}
					}
				}
			}

			// Connectors are written for tees and for KBase terminals, except in mode 1 and in
			// SVG.
			if (nIndependent != 1 && !bSvg)
			{
				if (This is Tee)
				{
					Tee tee = (Tee)This;
					tee.GenXamlConnectors(env, writer);
				}
				else
				{
					if (this.m_nTerminal != 0 && this.m_bKBaseBlock)
					{
						this.GenXamlConnectors(env, writer);
					}
				}
			}
		}

		/// <summary>
		/// Only connected ports get a connector. Each is placed at the block anchor and takes its
		/// port type from the connected stream's model name.
		/// </summary>
		private void GenXamlConnectors(Pfsenv env, StreamWriter writer)
		{
			double cx;
			double cy;

			env.WcToDvc(this.m_bx[0], this.m_by[0], out cx, out cy);

			string connectedModelName = "";
			foreach (Port port in this.m_ports)
			{
				string sTooltip = port.IOtype == 0 ? "Inlet" : "Outlet";
				if (port.Connected)
				{
					connectedModelName = port.ConnectedStream.m_ModelName;
					string s = this.GenXamlConnector(port.IconPortName, connectedModelName, port.IOtype, this.m_modifier,
							cx, cy, sTooltip, port.Connected);
					writer.WriteLine(s);
				}
			}
		}

		/// <summary>
		/// Edges and tees choose an angle from IOtype and whether the modifier is below 2, and tees
		/// rotate the IN3/IN4/OUT3/OUT4 ports separately. Other blocks use only codes 0, 1, 3 and
		/// 4, and every other code keeps angle 0. The connector starts hidden and is drawn at 0.6
		/// scale.
		/// </summary>
		protected string GenXamlConnector(string name, string porttype, int IOtype, int modifier, double x, double y, string tooltip = null, bool occupied = false)
		{
			double ang = 0;

			if (this is Edge)
			{
				if (IOtype != 0)
				{
					ang = modifier < 2 ? 90 : 180;
				}
				else
				{
					ang = modifier < 2 ? -90 : 0;
				}
			}
			else if (this is Tee)
			{
				if (IOtype != 0)
				{
					ang = modifier < 2 ? 90 : 180;
					if (name == "OUT3")
						ang = -90;
					else if (name == "OUT4")
						ang = 0;

				}
				else
				{
					ang = modifier < 2 ? -90 : 0;
					if (name == "IN3")
						ang = 90;
					else if (name == "IN4")
						ang = 180;
				}
			}
			else
			{
				switch (modifier)
				{
					case 0:
						ang = IOtype == 1 ? 180 : 0;
						break;
					case 1:
						ang = IOtype == 1 ? 0 : 180;
						break;
					case 3:
						ang = IOtype == 1 ? 90 : 270;
						break;
					case 4:
						ang = IOtype == 1 ? 270 : 90;
						break;
				}
			}
			string s = "<yy:Connector ID=\"" + name + "\" ";
			s += "IOtype=\"" + IOtype.ToString() + "\" ";
			s += "PortType=\"" + porttype.ToString() + "\" ";
			s += "ToolTip=\"" + (tooltip == null ? name : tooltip) + "\" ";
			s += "Occupied=\"" + occupied.ToString() + "\" ";
			s += "Modifier=\"" + modifier.ToString() + "\" ";
			s += "Visibility=\"Hidden\" ";
			s += ">";

			double scale = 0.6;

			s += "<Canvas.RenderTransform>\r\n";
			s += "<TransformGroup>\r\n";
			s += "<RotateTransform Angle=\"" + ang.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"/>";
			s += "<ScaleTransform ScaleX=\"" + scale.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ScaleY=\"" + scale.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"/>";
			s += "<TranslateTransform X=\"" + x.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" Y=\"" + y.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"/>\r\n";
			s += "</TransformGroup>\r\n";
			s += "</Canvas.RenderTransform>\r\n";

			String arrowColor = "Green";
			// IOtype 1 places the arrow tip at x -20, IOtype 0 places it at the origin, and any
			// other value gets a double-headed arrow.
			if (IOtype == 1)
			{
				s += "<Polygon Fill=\"" + arrowColor + "\" Points=\"-20,0 -10,-5 -10,-1 0,-1 0,1 -10,1 -10,5\" />";
			}
			else if (IOtype == 0)
			{
				s += "<Polygon Fill=\"" + arrowColor + "\" Points=\"0,0 -10,-5 -10,-1 -20,-1 -20,1 -10,1 -10,5\" />";
			}
			else
			{
				s += "<Polygon Fill=\"" + arrowColor + "\" Points=\"-20,0 -13,-5 -13,-1 -7,-1 -7,-5 0,0 -7,5 -7,1 -13,1 -13,5\" />";
			}
			s += "</yy:Connector>";

			return s;
		}

		/// <summary>
		/// Row = transform code passed to Modify (or picked by CheckOrientation/PortModifier),
		/// column = current orientation, digit = new orientation. Example: row 0, column 0 gives
		/// '4', and GetAngle turns 4 into 90 degrees.
		/// </summary>
		static protected string[] ConvCode = new string[] {
			"47605312",
			"36750421",
			"10576243",
			"25067134",
			"52143017"
		};

		/// <summary>
		/// KBase blocks emit nothing without a display name, as tees, or as pipeline members. The
		/// text is the ID, replaced by the KBase display name and then by the section box. Only
		/// '&amp;' is escaped.
		/// </summary>
		private void GetLabelXaml(StreamWriter writer, int nIndependent, bool bLabelScale)
		{
			if (this.m_bKBaseBlock)
			{
				if (String.IsNullOrEmpty(m_DisplayName))
					return;
				if (this is Tee)
					return;
				if (m_pipeline != null)	// 파이프라인의 경우 파이프라인명 숨김
					return;
			}



			string s;

			Rectangle lb = m_labelBox[0];
			// [1.14]
			string label = m_ID;
			if (this.m_bKBaseBlock && !string.IsNullOrEmpty(m_DisplayName))
			{
				label = m_DisplayName;
			}
			if (this.m_sectionbox != null)
			{
				label = m_sectionbox;
			}

			if (label.Contains("&"))
			{
				label = label.Replace("&", "&amp;");
			}
			// Mode 1 (thumbnail) uses a plain Canvas; every other mode uses the yy:Label control.
			string label_tag = (nIndependent != 1) ? "<yy:Label" : "<Canvas";
			if (bLabelScale)
			{
				writer.WriteLine(label_tag + " Visibility=\"{Binding XPath=LabelVisibility}\">");
			}
			else
			{
				writer.WriteLine(label_tag + ">");
			}
			writer.WriteLine("<Canvas.RenderTransform>");
			writer.WriteLine("<TransformGroup>");
			// Non-KBase labels bind their scale to LabelScale in the data context; KBase labels
			// stay at 1.0.
			if (bLabelScale && !m_bKBaseBlock)
			{
				s = "<ScaleTransform ScaleX=\"{Binding XPath=LabelScale}\"" + " ScaleY=\"{Binding XPath=LabelScale}\"/>";
			}
			else
			{
				s = "<ScaleTransform ScaleX=\"1.0\"" + " ScaleY=\"1.0\"/>";
			}
			writer.WriteLine(s);
			// The group is moved to the label box center and its children are drawn around the
			// origin. Example: box left 100, width 60 gives X 130 and a rectangle Left of -30.
			int cx = lb.Left + lb.Width / 2;
			int cy = lb.Top + lb.Height / 2;
			s = "<TranslateTransform X=\"" + cx + "\"" + " Y=\"" + cy + "\"/>";
			writer.WriteLine(s);
			writer.WriteLine("</TransformGroup>");
			writer.WriteLine("</Canvas.RenderTransform>");

			// label이 잘린 경우를 감안 fit 하게.
			int maxwidth = lb.Width;
			int maxheight = lb.Height;

			s = "<Rectangle Width=\"" + maxwidth.ToString() +
							 "\" Height=\"" + maxheight.ToString();

			// 웹에서도 확인을 위해 (웹 Hit test를 위해서는 Rectangle이 없으면 안된다)
			s += "\" Fill=\"Transparent\"";

			s += " Canvas.Top=\"" + (-maxheight / 2).ToString() +
				 "\" Canvas.Left=\"" + (-maxwidth / 2).ToString() + "\"/>";
			writer.WriteLine(s);

			// nIndependent==1 (thumbnail Canvas) 일 때는 Width Height Top Left를 hard하게 지정해줘야 한다.
			if (nIndependent != 1)
			{
				s = "<TextBlock Width=\"Auto\" Height=\"Auto\" ";
			}
			else
			{
				s = "<TextBlock Width=\"" + lb.Width.ToString() + "\" Height=\"" + lb.Height.ToString() + "\" " +
						 "Canvas.Top=\"" + (-lb.Height / 2).ToString() + "\" Canvas.Left=\"" + (-lb.Width / 2).ToString() + "\" ";
			}

			if (m_sectionbox != null)
			{
				s += "Foreground=\"Blue\" ";
			}
			s += "TextAlignment=\"Center\">" + label + "</TextBlock>";
			writer.WriteLine(s);
			if (nIndependent != 1)
			{
				writer.WriteLine("</yy:Label>");
			}
			else
			{
				writer.WriteLine("</Canvas>");
			}
		}

		/// <summary>
		/// Writes a self-contained canvas holding only the label, in mode 2 so the yy:Label tag is
		/// used.
		/// </summary>
		public virtual void GenDetailXaml(Pfsenv env, StreamWriter writer)
		{
			writer.WriteLine("<Canvas xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
							"xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" " +
							 "xmlns:yy=\"clr-namespace:PfsCtrl;assembly=PfsCtrl\">");

			GetLabelXaml(writer, 2, true);
			writer.WriteLine("</Canvas>");
		}

		/// <summary>
		/// Format is "ID(model)", with the icon display name preferred. Double quotes become
		/// apostrophes and '&amp;' is escaped, so the text fits inside an XML attribute. Example:
		/// "B1(MIX)".
		/// </summary>
		protected string TooltipText()
		{
			string tooltip = m_ModelName;
			if (!String.IsNullOrEmpty(m_ModelDisplayName))
				tooltip = m_ModelDisplayName;
			string tooltipWithDisplayName = m_ID + "(" + tooltip + ")";
			if (tooltipWithDisplayName.Contains("\""))
			{
				tooltipWithDisplayName = tooltipWithDisplayName.Replace('"', '\'');
			}
			if (tooltipWithDisplayName.Contains("&"))
			{
				tooltipWithDisplayName = tooltipWithDisplayName.Replace("&", "&amp;");
			}
			return tooltipWithDisplayName;
		}

		/// <summary>
		/// Blocks without a location are skipped. bSimplified also sets the inherited NoDetail
		/// flag.
		/// </summary>
		public override void GenXaml(Pfsenv env, StreamWriter writer, bool bStandAlone, bool bReadOnly, bool bSimplified = false, bool bLabelScale = true)
		{
			if (!m_bLocationSet)
				return;

			if (bSimplified)
				NoDetail = true;

			if (m_icon != null)
			{
				string s;
				// The standalone Canvas header is closed by the extra </Canvas> in GenXaml2.
				if (bStandAlone)
				{
					if (m_ModelName == "HIERARCHY")
					{
						s = "<Canvas Name=\"" + this.NormalizedName + "SCALE\" Style=\"{StaticResource Subflowsheet}\" ";
					}
					else if (m_bHysysSubflowsheet)
					{
						s = "<Canvas Name=\"" + this.m_SubflowsheetName.Replace('-', '_') + "SCALE\" Style=\"{StaticResource Subflowsheet}\" ";
					}
					else
					{
						s = "<Canvas Style=\"{StaticResource Block}\" ";
					}

					s += "DataContext=\"{Binding Source={StaticResource Attributes}}\" ";
				}
				else
				{
					string idValue = m_ID;
					if (idValue.Contains("&"))
					{
						idValue = idValue.Replace("&", "&amp;");
					}
					// Element choice order is NoModel, subflowsheet, terminal, tee, plain block.
					// EndType is m_nTerminal - 1, so 1 gives 0 and 2 gives 1.
					if (this.NoModel)
						s = "<yy:Annotation ID=\"" + idValue + "\" Style=\"{DynamicResource Block}\" ";
					else if (m_ModelName == "HIERARCHY" || m_bHysysSubflowsheet)
						s = "<yy:SubflowsheetBlock ID=\"" + idValue + "\" Style=\"{DynamicResource Subflowsheet}\" ";
					else if (m_nTerminal != 0)
						s = "<yy:Terminal ID=\"" + idValue + "\" Style=\"{DynamicResource Block}\" EndType=\"" + (m_nTerminal - 1).ToString() + "\" ";
					else if (this is Tee)
						s = "<yy:Tee ID=\"" + idValue + "\" Style=\"{DynamicResource Block}\" ";
					else
						s = "<yy:Block ID=\"" + idValue + "\" Style=\"{DynamicResource Block}\" ";
				}

				if (!(this is Tee))
				{
					if (m_nTerminal == 0)
					{
						s += "ToolTip=\"" + this.TooltipText() + "\"";
					}
				}

				s += ">";
				writer.WriteLine(s);

				GenXaml2(env, writer, bStandAlone ? 1 : 0, false, bSimplified, bLabelScale);

				if (!bStandAlone)
				{
					if (this.NoModel)
						writer.WriteLine("</yy:Annotation>");
					else if (m_ModelName == "HIERARCHY" || m_bHysysSubflowsheet)
						writer.WriteLine("</yy:SubflowsheetBlock>");
					else if (m_nTerminal != 0)
						writer.WriteLine("</yy:Terminal>");
					else if (this is Tee)
						writer.WriteLine("</yy:Tee>");
					else
						writer.WriteLine("</yy:Block>");
				}
			}
			else
			{
				// Icon-less blocks are emitted only when embedded and when their region is
				// non-empty.
				if (!m_region.IsEmpty)
				{
					if (!bStandAlone)
					{
						string s = "<yy:Block ID=\"" + m_ID + "\" Style=\"{DynamicResource Block}\">";
						writer.WriteLine(s);

						GenXaml2(env, writer, bStandAlone ? 1 : 0, false);
						writer.WriteLine("</yy:Block>");
					}
				}
			}
		}

		/// <summary>
		/// Terminals, unnamed models, "Annotation" and models containing MIXER or SPLIT are
		/// skipped. Any other block gets its model name on a white label at the anchor.
		/// </summary>
		public override void GenSankeyXaml(Pfsenv env, StreamWriter writer, bool bStandAlone)
		{
			if (this.m_nTerminal != 0)
				return;

			// IsVisible 을 거치지(StreamView) 않고 gendetial을 사용(PED) 하므로
			if (m_ModelName == null || m_ModelName == "Annotation" || m_ModelName.Contains("MIXER") || m_ModelName.Contains("SPLIT"))
				return;

			string s;
			int cx;
			int cy;
			env.WcToDvc(m_bx[0], m_by[0], out cx, out cy);
			string label_tag = (!bStandAlone) ? "<yy:Label" : "<Canvas";
			writer.WriteLine(label_tag + ">");
			writer.WriteLine("<Canvas.RenderTransform>");
			writer.WriteLine("<TransformGroup>");
			s = "<ScaleTransform ScaleX=\"1.0\"" + " ScaleY=\"1.0\"/>";
			writer.WriteLine(s);
			s = "<TranslateTransform X=\"" + cx + "\"" + " Y=\"" + cy + "\"/>";
			writer.WriteLine(s);
			writer.WriteLine("</TransformGroup>");
			writer.WriteLine("</Canvas.RenderTransform>");

			s = "<TextBlock Width=\"Auto\" Height=\"Auto\" ";
			s += "Background=\"White\" ";
			s += "TextAlignment=\"Center\">" + m_ModelName + "</TextBlock>";
			writer.WriteLine(s);
			if (!bStandAlone)
			{
				writer.WriteLine("</yy:Label>");
			}
			else
			{
				writer.WriteLine("</Canvas>");
			}
		}

		/// <summary>
		/// Angle and axis flips together express the orientation code. Example: code 6 with scale
		/// (1.5, 1.5) gives 90 degrees and scaley -1.5. Code 5 is 180 degrees with no flip, and
		/// codes 0 and 1 keep angle 0.
		/// </summary>
		public int GetAngle(ref double scalex, ref double scaley)
		{
			int angle = 0;
			if (m_modifier == 3)
			{
				angle = -90;
			}
			else if (m_modifier == 4)
			{
				angle = 90;
			}
			else if (m_modifier == 5)
			{
				angle = 180;
			}
			else if (m_modifier == 6)
			{
				angle = 90;
			}
			else if (m_modifier == 7)
			{
				angle = -90;
			}

			if (m_modifier == 1)
			{
				scalex = -scalex;
			}
			else if (m_modifier == 2 || m_modifier == 6 || m_modifier == 7)
			{
				scaley = -scaley;
			}
			return angle;
		}

		/// <summary>
		/// Terminals get no handle. The size handle sits 15 pixels inside the region's bottom-right
		/// corner, for non-KBase non-inline blocks and for KBase blocks outside any group.
		/// </summary>
		public void GenHandleXaml(Pfsenv env, StreamWriter writer, string assemblyName)
		{
			if (this.m_nTerminal != 0)
				return;

			string s;

			s = "<Canvas xmlns:yy=\"clr-namespace:" + assemblyName + ";assembly=" + assemblyName + "\" " +
				"xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
				"Name=\"Scan\">";
			writer.WriteLine(s);

			int ix;
			int iy;
			env.WcToDvc(m_bx[0], m_by[0], out ix, out iy);

			if ((!this.m_bKBaseBlock && !(this is InlineComponent))
				|| (this.m_bKBaseBlock && this.GroupType == null))
			{
				GenLargeHandleBox(writer, m_region.Right - 15, m_region.Bottom - 15, 3, -1, "SizeNWSE");
			}
			writer.WriteLine("</Canvas>");
		}

		/// <summary>
		/// Ratio of the pointer's distance from the anchor to the distance of a point 5 pixels
		/// inside the region's bottom-right corner. Example: anchor (100,100), corner point
		/// (130,140), pointer (115,120) give 25 ÷ 50 = 0.5.
		/// </summary>
		public double GetScale(Pfsenv env, double px, double py)
		{
			double cx;
			double cy;
			env.WcToDvc(m_bx[0], m_by[0], out cx, out cy);
			double d1 = Math.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy));

			// 마우스가 있는 위치에서 크기 줄이기는 효과가 이상하다는 의견 반영(2010-07-20) 
			double rx = m_region.Right - 5;
			double ry = m_region.Bottom - 5;
			double d2 = Math.Sqrt((rx - cx) * (rx - cx) + (ry - cy) * (ry - cy));
			return d1 / d2;
		}

		public override XmlNode GenXml(XmlDocument doc, string ns, Pfsenv env, bool bDeviceCoordinate)
		{
			// A new element replaces m_node on each call.
			this.m_node = doc.CreateElement("Block", ns);
			if (NoModel)
				AddAttribute(doc, "nomodel", "true");

			this.AddAttribute(doc, "name", m_ID);

			string modelName;
			// KBase blocks other than Tee, FEED and PROD are saved as model "KBase"; the rest go
			// through the icon library's type mapping.
			if (this.m_bKBaseBlock && this.m_ModelName != "Tee" && this.m_ModelName != "FEED" && this.m_ModelName != "PROD")
			{
				modelName = "KBase";
			}
			else
			{
				modelName = m_parent.IconLib.GetMappedType(m_ModelName);
			}
			this.AddAttribute(doc, "modelname", modelName);
			this.AddAttribute(doc, "iconname", m_IconName);

			XmlNode node;
			if (m_nTerminal > 0)
			{
				node = doc.CreateElement("terminal", ns);
				node.InnerText = m_nTerminal.ToString();
				m_node.AppendChild(node);
			}

			// Section boxes also record the ID of their first inlet and first outlet.
			if (this.SectionBox != null)
			{
				node = doc.CreateElement("sectionbox", ns);
				node.InnerText = this.SectionBox;
				m_node.AppendChild(node);

				if (this.m_inletstreams.Count > 0)
				{
					node = doc.CreateElement("inlet", ns);
					node.InnerText = this.m_inletstreams[0].m_ID;
					m_node.AppendChild(node);
				}

				if (this.m_outletstreams.Count > 0)
				{
					node = doc.CreateElement("outlet", ns);
					node.InnerText = this.m_outletstreams[0].m_ID;
					m_node.AppendChild(node);
				}
			}

			node = doc.CreateElement("Location", ns);
			// Device mode writes whole pixels, which LoadXml converts back with the same
			// environment.
			if (bDeviceCoordinate)
			{
				int cx, cy;
				env.WcToDvc(m_bx[0], m_by[0], out cx, out cy);
				this.AddAttribute(doc, node, "x", cx.ToString());
				this.AddAttribute(doc, node, "y", cy.ToString());
			}
			else
			{
				this.AddAttribute(doc, node, "x", m_bx[0].ToString(CultureInfo.InvariantCulture.NumberFormat));
				this.AddAttribute(doc, node, "y", m_by[0].ToString(CultureInfo.InvariantCulture.NumberFormat));
			}
			m_node.AppendChild(node);

			if (!this.NoModel)
			{
				if (m_nTerminal == 0)
				{
					node = doc.CreateElement("LabelAt", ns);
					// As LoadXml expects, the label is absolute in device mode and an offset from
					// the anchor in world mode.
					if (bDeviceCoordinate)
					{
						int lx, ly;
						env.WcToDvc(m_bx[0] + m_labx[0], m_by[0] + m_laby[0], out lx, out ly);
						this.AddAttribute(doc, node, "x", lx.ToString());
						this.AddAttribute(doc, node, "y", ly.ToString());
					}
					else
					{
						this.AddAttribute(doc, node, "x", m_labx[0].ToString(CultureInfo.InvariantCulture.NumberFormat));
						this.AddAttribute(doc, node, "y", m_laby[0].ToString(CultureInfo.InvariantCulture.NumberFormat));
					}
					this.m_node.AppendChild(node);

					// The label box is written only in device mode, since it holds pixels.
					if (bDeviceCoordinate)
					{
						node = doc.CreateElement("LabelBox", ns);
						Rectangle lb = this.m_labelBox[0];
						this.AddAttribute(doc, node, "top", lb.Top.ToString());
						this.AddAttribute(doc, node, "left", lb.Left.ToString());
						this.AddAttribute(doc, node, "width", lb.Width.ToString());
						this.AddAttribute(doc, node, "height", lb.Height.ToString());
						this.m_node.AppendChild(node);
					}

					if (m_DisplayName != null)
					{
						node = doc.CreateElement("DisplayName", ns);
						this.AddAttribute(doc, node, "name", this.m_DisplayName);
						this.m_node.AppendChild(node);
					}
				}
			}

			node = doc.CreateElement("IconSize", ns);
			if (m_scalex != 0)
			{
				this.AddAttribute(doc, node, "scalex", m_scalex.ToString(CultureInfo.InvariantCulture.NumberFormat));
				this.AddAttribute(doc, node, "scaley", m_scaley.ToString(CultureInfo.InvariantCulture.NumberFormat));
			}
			else
			{
				this.AddAttribute(doc, node, "scale", m_scale.ToString(CultureInfo.InvariantCulture.NumberFormat));
			}

			this.AddAttribute(doc, node, "modifier", m_modifier.ToString());
			this.m_node.AppendChild(node);

			// add section for rebuilding erased edge
			node = doc.CreateElement("Section", ns);
			this.AddAttribute(doc, node, "name", this.m_SectionName);
			this.m_node.AppendChild(node);

			if (SmartIconContext != null)
			{
				m_node.AppendChild(doc.ImportNode(SmartIconContext, true));
			}

			// Only a cloned icon is embedded; NoModel blocks add their SVG code to it first.
			if (this.m_cloned)
			{
				if (this.NoModel)
				{
					m_icon.AddSvgCode(ns);
				}
				XmlNode icon = m_icon.XmlNode;
				this.m_node.AppendChild(doc.ImportNode(icon, true));
			}

			if (this.AttachTarget != null)
			{
				node = doc.CreateElement("AttachTo", ns);
				this.AddAttribute(doc, node, "name", AttachTarget);
				this.m_node.AppendChild(node);
			}
			return m_node;
		}

		/// <summary>
		/// Blocks without a model or icon write nothing. update leaves out desc and metadata, and
		/// standalone output keeps an empty metadata element.
		/// </summary>
		public override void GenSvg(Pfsenv env, StreamWriter writer, bool update, bool bStandAlone)
		{
			if (this.NoModel || this.Icon == null)
				return;

			if (update)
			{
				writer.WriteLine("<g id=\"" + this.m_ID + "\">");
			}
			else
			{
				writer.WriteLine("<g id=\"" + this.m_ID + "\">");
				writer.WriteLine("<desc>Block: " + this.m_ID + "</desc>");

				writer.Write("<metadata>");
				if (!bStandAlone)
				{
					writer.Write("<modifier>" + this.m_modifier.ToString() + "</modifier>");
					if (m_nTerminal > 0)
					{
						writer.Write("<terminal>" + this.m_nTerminal.ToString() + "</terminal>");
					}

					foreach (Stream inlet in m_inletstreams)
					{
						writer.Write("<inlet>" + inlet.m_ID + "</inlet>");
					}
					foreach (Stream outlet in m_outletstreams)
					{
						writer.Write("<outlet>" + outlet.m_ID + "</outlet>");
					}
				}
				writer.WriteLine("</metadata>");
			}

			this.GenXaml2(env, writer, 0, true);
			writer.WriteLine("</g>");
		}

		/// <summary>
		/// Without Graphics, a Width of 0 is first estimated as 6 pixels per character for KBase
		/// blocks and 12 otherwise, with a height of 15; "B1" gives 24 by 15. width+height then
		/// equals half the stored width, so X = cx - Width/2 and the size is kept up to int
		/// truncation. Once Width is non-zero later calls keep it. With Graphics the display name
		/// is measured in the current font.
		/// </summary>
		private void LabelBox(Graphics g, Pfsenv env, int cx, int cy)
		{
			float width;
			float height;

			string label = m_ID;
			if (this.m_bKBaseBlock && !String.IsNullOrEmpty(m_DisplayName))
			{
				label = m_DisplayName;
			}
			if (this.m_sectionbox != null)
			{
				label = m_sectionbox;
			}

			if (label == null)
				return;

			if (g == null)
			{
				if (m_labelBox[0].Width == 0)
				{
					if (this.m_bKBaseBlock)
					{
						m_labelBox[0].Width = label.Length * 6;
						m_labelBox[0].Height = 15;
					}
					else
					{
						m_labelBox[0].Width = label.Length * 12;
						m_labelBox[0].Height = 15;
					}
				}
				height = m_labelBox[0].Height / 3.5f;
				width = m_labelBox[0].Width / 2.0f - height;
			}
			else
			{
				string displayname = (m_DisplayName != null) ? m_DisplayName : label;
				SizeF sf = g.MeasureString(displayname, env.m_curFont);
				width = sf.Width / 2.0f;
				height = sf.Height / 3.0f;
			}
			m_labelBox[0].X = cx - (int)(width + height);
			// KBase labels sit higher, at twice the derived height above the anchor instead of 1.5
			// times.
			if (this.m_bKBaseBlock)
			{
				m_labelBox[0].Y = cy - (int)(height * 2);
			}
			else
			{
				m_labelBox[0].Y = cy - (int)(height * 1.5);
			}
			m_labelBox[0].Width = (int)(width + height) * 2;
			m_labelBox[0].Height = (int)(height * 3.5);
		}

		protected void DrawLabelBox0(Graphics g, Pfsenv env, int type)
		{
			int left = m_labelBox[type].Left;
			int top = m_labelBox[type].Top;
			int right = m_labelBox[type].Right;
			int bottom = m_labelBox[type].Bottom;

			Point[] pts = new Point[4];
			pts[0].X = left;
			pts[0].Y = top;
			pts[1].X = right;
			pts[1].Y = top;
			pts[2].X = right;
			pts[2].Y = bottom;
			pts[3].X = left;
			pts[3].Y = bottom;
		}

		/// <summary>
		/// A null env skips the visibility check. A hidden block returns false and leaves the refs
		/// unchanged. Otherwise the box is grown to include the label anchor point unless
		/// withoutlabel is set.
		/// </summary>
		internal override bool GetField(Pfsenv env, ref float xl, ref float yt, ref float xr, ref float yb, bool withoutlabel = false)
		{
			if (env != null && !IsVisible(env))
				return false;

			GetFieldWithoutLabel(ref xl, ref yt, ref xr, ref yb);

			if (!withoutlabel)
				GetLabelField(ref xl, ref yt, ref xr, ref yb);

			return true;
		}

		/// <summary>
		/// Horizontal: returns the x span of the first icon field whose y range holds value.
		/// Vertical: gathers every field whose x range holds value, returning the highest top and
		/// lowest bottom. Example: fields y 0..0.5 and 0.8..1.2 both holding value give 1.2 and 0.
		/// With no matching field the result is false and the outputs hold the -10000/10000 start
		/// values.
		/// </summary>
		internal bool GetField2(bool horizontal, float value, ref float highval, ref float lowval)
		{
			bool ret = false;

			if (m_icon != null && m_icon.FieldsCount > 0)
			{
				float hval = 10000;
				float lval = -10000;
				double ox1 = 0, ox2 = 0, oy1 = 0, oy2 = 0;
				for (int i = 0; i < m_icon.FieldsCount; i++)
				{
					m_icon.GetField(i, ref ox1, ref oy1, ref ox2, ref oy2);
					float xx1, yy1, xx2, yy2;
					ConvCoord((float)ox1, (float)oy1, out xx1, out yy1, false);
					ConvCoord((float)ox2, (float)oy2, out xx2, out yy2, false);
					float xl = (xx1 < xx2) ? xx1 : xx2;
					float xr = (xx1 < xx2) ? xx2 : xx1;
					float yt = (yy1 < yy2) ? yy2 : yy1;
					float yb = (yy1 < yy2) ? yy1 : yy2;
					xl = xl * m_scale + m_bx[0];
					xr = xr * m_scale + m_bx[0];
					yt = yt * m_scale + m_by[0];
					yb = yb * m_scale + m_by[0];

					if (horizontal && value <= yt && value >= yb)
					{
						highval = xr;
						lowval = xl;
						return true;
					}
					else if (!horizontal && value <= xr && value >= xl)
					{
						if (yt > lval)
							lval = yt;
						if (yb < hval)
							hval = yb;
						ret = true;
					}
				}
				highval = lval;
				lowval = hval;
			}
			else
			{
				float xl = 0.0f;
				float xr = 0.0f;
				float yt = 0.0f;
				float yb = 0.0f;
				GetFieldWithoutLabel(ref xl, ref yt, ref xr, ref yb);
				if (horizontal)
				{
					highval = xr;
					lowval = xl;
				}
				else
				{
					highval = yt;
					lowval = yb;
				}
				ret = true;
			}
			return ret;
		}

		/// <summary>
		/// Tees are always drawn at half size, whatever their scale.
		/// </summary>
		private void GetFieldWithoutLabel(ref float xl, ref float yt, ref float xr, ref float yb)
		{
			// small, large 에 대해 동일하게 적용됨.
			if (this is Tee)
			{
				float iconscale = (float)0.5;
				xl = m_bx[0] + m_xl * iconscale;
				xr = m_bx[0] + m_xr * iconscale;
				yt = m_by[0] + m_yt * iconscale;
				yb = m_by[0] + m_yb * iconscale;
			}
			else
			{
				// Scalex 적용 2010-10-23
				if (m_scalex != 0)
				{
					xl = m_xl * m_scalex + m_bx[0];
					xr = m_xr * m_scalex + m_bx[0];
					yt = m_yt * m_scaley + m_by[0];
					yb = m_yb * m_scaley + m_by[0];
				}
				else
				{
					xl = m_xl * m_scale + m_bx[0];
					xr = m_xr * m_scale + m_bx[0];
					yt = m_yt * m_scale + m_by[0];
					yb = m_yb * m_scale + m_by[0];
				}
			}
		}

		/// <summary>
		/// Grows the box to include the label anchor point only, not the label's size; blocks
		/// marked m_bNoLabel are left out.
		/// </summary>
		protected void GetLabelField(ref float xl, ref float yt, ref float xr, ref float yb)
		{
			if (m_bNoLabel)
				return;

			float lx = m_bx[0] + m_labx[0];
			float ly = m_by[0] + m_laby[0];

			if (lx < xl)
				xl = lx;
			if (lx > xr)
				xr = lx;
			if (ly < yb)
				yb = ly;
			if (ly > yt)
				yt = ly;
		}

		/// <summary>
		/// Scaled extents relative to the anchor, without the anchor added.
		/// </summary>
		internal void ObtainField(out float xl, out float yt, out float xr, out float yb)
		{
			if (m_scalex != 0)
			{
				xl = m_xl * m_scalex;
				xr = m_xr * m_scalex;
				yt = m_yt * m_scaley;
				yb = m_yb * m_scaley;
			}
			else
			{
				xl = m_xl * m_scale;
				xr = m_xr * m_scale;
				yt = m_yt * m_scale;
				yb = m_yb * m_scale;
			}
		}

		/// <summary>
		/// Uses the icon's own field before orientation, then scales it the same way as
		/// ObtainField.
		/// </summary>
		internal void ObtainField2(out float xl, out float yt, out float xr, out float yb)
		{
			this.Icon.getField(out xl, out xr, out yt, out yb);
			if (m_scalex != 0)
			{
				xl = xl * m_scalex;
				xr = xr * m_scalex;
				yt = yt * m_scaley;
				yb = yb * m_scaley;
			}
			else
			{
				xl = xl * m_scale;
				xr = xr * m_scale;
				yt = yt * m_scale;
				yb = yb * m_scale;
			}
		}

		public void GetIconSize(out float width, out float height)
		{
			width = Math.Abs(m_xr - m_xl);
			height = Math.Abs(m_yt - m_yb);
		}

		/// <summary>
		/// Extents after orientation but before scaling.
		/// </summary>
		public virtual void GetIconField(out float xl, out float xr, out float yt, out float yb)
		{
			xl = m_xl;
			xr = m_xr;
			yt = m_yt;
			yb = m_yb;
		}

		/// <summary>
		/// Field before orientation, from SetSize's values when resized or else from the icon.
		/// </summary>
		public void GetSmartIconField(out float xl, out float xr, out float yt, out float yb)
		{
			if (m_bIconResized)
			{
				xl = m_xl2;
				xr = m_xr2;
				yt = m_yt2;
				yb = m_yb2;
			}
			else
			{
				m_icon.getField(out xl, out xr, out yt, out yb);
			}
		}

		/// <summary>
		/// Converts an anchor-relative offset to world coordinates. For quarter turns (3, 4) the
		/// axis scales swap. Example: code 3, scales (2, 1), anchor (5,5), offset (0.5,0.5) give
		/// (5.5, 6).
		/// </summary>
		internal void GetWc(ref float x, ref float y)
		{
			if (m_scalex != 0)
			{
				if (m_modifier == 3 || m_modifier == 4)
				{
					x = m_bx[0] + x * m_scaley;
					y = m_by[0] + y * m_scalex;
				}
				else
				{
					x = m_bx[0] + x * m_scalex;
					y = m_by[0] + y * m_scaley;
				}
			}
			else
			{
				x = m_bx[0] + x * m_scale;
				y = m_by[0] + y * m_scale;
			}
		}

		/// <summary>
		/// Turns a world point into an unscaled offset, then undoes the orientation by running
		/// ConvCoord in reverse.
		/// </summary>
		internal void GetOffset(ref float x, ref float y)
		{
			float ox, oy;
			if (m_scalex != 0)
			{
				ox = (x - m_bx[0]) / m_scalex;
				oy = (y - m_by[0]) / m_scaley;
			}
			else
			{
				ox = (x - m_bx[0]) / m_scale;
				oy = (y - m_by[0]) / m_scale;
			}

			ConvCoord(ox, oy, out x, out y, true, false);
		}

		/// <summary>
		/// Optional records consume a line only when they match, so records must keep this order.
		/// The lines after ICON and after At are read unconditionally.
		/// </summary>
		public override void LoadBkp(PfsStreamReader sr, Flowsheet flowsheet)
		{
			int index;
			string line = sr.ReadLine();

			if ((index = Flowsheet.MatchLine(line, "Version:")) > 0)
				line = sr.ReadLine();

			if ((index = Flowsheet.MatchLine(line, "DisplayName:")) > 0)
			{
				m_DisplayName = Flowsheet.GetString(line, ref index);
				line = sr.ReadLine();
			}

			if ((index = Flowsheet.MatchLine(line, "PSVBlock:")) > 0)
				line = sr.ReadLine();

			if ((index = Flowsheet.MatchLine(line, "ICON:")) > 0)
			{
				m_IconName = Flowsheet.GetString(line, ref index);
			}

			line = sr.ReadLine();
			if ((index = Flowsheet.MatchLine(line, "Flag")) > 0)
			{
				m_flag = Flowsheet.GetInt(line, ref index);
				line = sr.ReadLine();
			}
			if ((index = Flowsheet.MatchLine(line, "Section")) > 0)
			{
				m_SectionName = Flowsheet.GetString(line, ref index);
				line = sr.ReadLine();
			}
			if ((index = Flowsheet.MatchLine(line, "At")) > 0)
			{
				m_bLocationSet = true;
				m_bx[0] = (float)Flowsheet.GetFloat(line, ref index);
				m_by[0] = (float)Flowsheet.GetFloat(line, ref index);
			}

			line = sr.ReadLine();
			if ((index = Flowsheet.MatchLine(line, "Parent")) > 0)
				line = sr.ReadLine();

			if ((index = Flowsheet.MatchLine(line, "Label At")) > 0)
			{
				m_labx[0] = (float)Flowsheet.GetFloat(line, ref index);
				m_laby[0] = (float)Flowsheet.GetFloat(line, ref index);
				line = sr.ReadLine();

			}
			if ((index = Flowsheet.MatchLine(line, "Annotation At")) > 0)
			{
				line = sr.ReadLine();
			}

			if ((index = Flowsheet.MatchLine(line, "Unplaced")) > 0)
			{
				m_bUnplaced = true;
				line = sr.ReadLine();
			}
			if ((index = Flowsheet.MatchLine(line, "Scale")) > 0)
			{
				m_scale = (float)Flowsheet.GetFloat(line, ref index);
				// The string between scale and modifier is read only to advance the index.
				string str = Flowsheet.GetString(line, ref index);
				m_modifier = Flowsheet.GetInt(line, ref index);
			}
		}

		/// <summary>
		/// Maps a point through orientation code m_modifier. 1 negates x, 2 negates y, 3 gives (-y,
		/// x), 4 gives (y, -x), 5 negates both, 6 gives (-y, -x) and 7 swaps. Example: (1,0)
		/// becomes (0,1) under 3 and (0,-1) under 4. Reverse swaps 3 and 4, so the quarter turn is
		/// undone. bApplyScale divides by the current scale.
		/// </summary>
		internal void ConvCoord(float x, float y, out float xx, out float yy, bool bReverse, bool bApplyScale = false)
		{
			int modifier = m_modifier;
			if (bReverse)
			{
				if (modifier == 3) modifier = 4;
				else if (modifier == 4) modifier = 3;
			}
			switch (modifier)
			{
				case 1: x = -x; break;
				case 2: y = -y; break;
				case 3:
					{
						float temp = x;
						x = -y;
						y = temp;
						break;
					}
				case 4:
					{
						float temp = x;
						x = y;
						y = -temp;
						break;
					}
				case 5: x = -x; y = -y; break;
				case 6:
					{
						float temp = x;
						x = -y;
						y = -temp;
						break;
					}
				case 7:
					{
						float temp = x;
						x = y;
						y = temp;
						break;
					}
			}

			if (bApplyScale)
			{
				if (m_scalex != 0)
				{
					xx = x / m_scalex;
					yy = y / m_scaley;
				}
				else
				{
					xx = x / m_scale;
					yy = y / m_scale;
				}
			}
			else
			{
				xx = x;
				yy = y;
			}
		}

		/// <summary>
		/// The model name is mapped to an icon type before selection. With no matching icon nothing
		/// changes. Otherwise one Port per icon port is appended to m_ports, which is not cleared
		/// first.
		/// </summary>
		public void SetIcon(pfsicon.PfsIcon iconlib)
		{
			string mappedType = iconlib.GetMappedType(m_ModelName);
			m_icon = iconlib.SelectIcon(mappedType, m_IconName);
			if (m_icon != null)
			{

				m_ModelDisplayName = m_icon.DisplayName;

				this.GetIconSize();

				int nport = m_icon.NumberOfPorts;
				for (int i = 0; i < nport; i++)
				{
					Port port = new Port(this, m_icon.GetPort(i), m_bx[0], m_by[0]);
					m_ports.Add(port);
				}
			}
		}

		/// <summary>
		/// Existing Port objects are matched by icon port name and given the new icon port, so
		/// their connections survive. New names get fresh ports, and ports missing from the new
		/// icon stay in the list.
		/// </summary>
		public void UpdatePorts()
		{
			this.GetIconSize();

			int numports = this.m_icon.NumberOfPorts;
			for (int i = 0; i < numports; i++)
			{
				pfsicon.IOPort port = m_icon.GetPort(i);
				// 기존 포트 리스트에 존재하면 계승한다. Connections 같은 상태 정보 유지를 위해
				bool found = false;
				foreach (Port p in m_ports)
				{
					if (port.PortName == p.IconPortName)
					{
						p.ReplaceIconPort(this, port);
						found = true;
						break;
					}
				}
				if (!found)
				{
					Port pp = new Port(this, m_icon.GetPort(i), m_bx[0], m_by[0]);
					m_ports.Add(pp);
				}
			}
		}

		/// <summary>
		/// The bottom-left and top-right corners of the unrotated field are rotated and then
		/// reordered. Example: code 3 with field x -0.5..0.5, y -0.2..0.2 gives m_xl -0.2, m_xr
		/// 0.2, m_yt 0.5, m_yb -0.5, so width and height swap.
		/// </summary>
		public virtual void GetIconSize()
		{
			if (m_icon == null)
				return;

			float tempXL;
			float tempXR;
			float tempYT;
			float tempYB;

			if (m_bIconResized)
			{
				tempXL = m_xl2;
				tempXR = m_xr2;
				tempYT = m_yt2;
				tempYB = m_yb2;
			}
			else
			{
				m_icon.getField(out tempXL, out tempXR, out tempYT, out tempYB);
			}

			float newXL, newXR, newYT, newYB;
			ConvCoord(tempXL, tempYB, out newXL, out newYT, false);
			ConvCoord(tempXR, tempYT, out newXR, out newYB, false);
			m_xl = (newXL < newXR) ? newXL : newXR;
			m_xr = (newXL < newXR) ? newXR : newXL;
			m_yt = (newYT < newYB) ? newYB : newYT;
			m_yb = (newYT < newYB) ? newYT : newYB;
		}

		/// <summary>
		/// The corners come in the rotated frame and are mapped back to the icon's own frame for
		/// the current code. After the resize flag is set, GetIconSize rotates them again and the
		/// region is recomputed.
		/// </summary>
		public void SetSize(Pfsenv env, float x1, float y1, float x2, float y2)
		{
			if (m_modifier == 7)
			{
				m_xl2 = -y2;
				m_xr2 = -y1;
				m_yt2 = x1;
				m_yb2 = x2;
			}
			else if (m_modifier == 4 || m_modifier == 6)
			{
				m_xl2 = y1;
				m_xr2 = y2;
				m_yt2 = x1;
				m_yb2 = x2;
			}
			else if (m_modifier == 5 || m_modifier == 1)
			{
				m_xl2 = -x1;
				m_xr2 = -x2;
				m_yt2 = y1;
				m_yb2 = y2;
			}
			else
			{
				m_xl2 = x2;
				m_xr2 = x1;
				m_yt2 = y1;
				m_yb2 = y2;
			}

			m_bIconResized = true;
			this.GetIconSize();

			this.CalcField(env);
		}

		/// <summary>
		/// The icon's default label position is scaled by the uniform m_scale only.
		/// </summary>
		public void SetLabelPos()
		{
			this.m_icon.getLabelPos(ref m_labx[0], ref m_laby[0]);
			m_labx[0] *= m_scale;
			m_laby[0] *= m_scale;
		}

		/// <summary>
		/// A port name that already exists is ignored.
		/// </summary>
		public void AddSmartPort(string name, int type, string attrib, double x, double y)
		{
			if (SearchPort(name) == null)
			{
				Port port = new Port(this, m_icon, name, type, attrib, x, y, m_bx[0], m_by[0]);
				m_ports.Add(port);
			}
		}

		/// <summary>
		/// Only connected ports that moved more than 0.005 on either axis have their streams
		/// rerouted.
		/// </summary>
		public void UpdateSmartPort(string name, double x, double y, bool visible)
		{
			Port p = SearchPort(name);
			if (p != null)
			{
				float ox = 0;
				float oy = 0;
				if (p.Connected)
				{
					p.GetLocation(out ox, out oy, false);
				}

				p.Update(x, y, visible);

				if (p.Connected)
				{
					float nx, ny;
					p.GetLocation(out nx, out ny, false);

					if (Math.Abs(ox - nx) > 0.005f || Math.Abs(oy - ny) > 0.005f)
					{
						p.RerouteStreams(null);
					}
				}
			}
		}

		/// <summary>
		/// Blocks flagged m_bHysysBlock also match on the icon port's moniker; the first match
		/// wins.
		/// </summary>
		public Port SearchPort(string portName)
		{
			foreach (Port port in m_ports)
			{
				if (port.IconPortName == portName)
					return port;

				if (m_bHysysBlock)
				{
					if (port.IconPort.MatchMoniker(portName))
						return port;
				}
			}
			return null;
		}

		/// <summary>
		/// Matches the first port of that IOtype whose name contains portName as a substring.
		/// </summary>
		public Port SearchSimilarPort(string portName, int iotype)
		{
			foreach (Port port in m_ports)
			{
				if (port.IOtype == iotype && port.IconPortName.Contains(portName))
				{
					return port;
				}
			}
			return null;
		}

		/// <summary>
		/// Appends every match to ports and returns the count; a port matching both by name and by
		/// moniker is added and counted twice.
		/// </summary>
		public int SearchPorts(string portName, List<Port> ports)
		{
			int count = 0;
			foreach (Port port in m_ports)
			{
				if (port.IconPortName == portName)
				{
					ports.Add(port);
					++count;
				}

				if (m_bHysysBlock)
				{
					if (port.IconPort.MatchMoniker(portName))
					{
						ports.Add(port);
						++count;
					}
				}

			}
			return count;
		}

		public Port SearchPort(int IOtype)
		{
			foreach (Port port in m_ports)
			{
				if (port.IOtype == IOtype)
					return port;
			}
			return null;
		}

		/// <summary>
		/// Only ports whose IOtype is the opposite of IOtype are considered, and a terminal returns
		/// the first one. When m_scale is not 1 the connection's offset is divided by it in place.
		/// A non-zero offset is applied to the port, and an offset port is first copied into a new
		/// port that is added to m_ports and assigned to conn. A port within TERMINAL_DELTA on both
		/// axes returns at once; otherwise the nearest by squared distance is returned, or null.
		/// </summary>
		public Port MatchPort(int IOtype, float x, float y, StrConn conn, char direction)
		{
			// 2009-08-20, scale 변화가 있으면 offset 또한 변한다.
			if (this.m_scale != 1.0)
			{
				if ((conn.m_x != 0 || conn.m_y != 0))
				{
					conn.m_x /= m_scale;
					conn.m_y /= m_scale;
				}
			}

			double dist = 1.0e10;
			Port close = null;
			int nPort = m_ports.Count;
			for (int i = 0; i < nPort; i++)
			{
				Port port = (Port)m_ports[i];

				// for tee
				if (port.IOtype == (1 - IOtype))
				{
					if (this.m_nTerminal != 0)
					{
						// terminal은 portname으로 검색할 수 없다. 
						return port;
					}
					else
					{
						float px;
						float py;

						if (conn.m_x == 0 && conn.m_y == 0)
						{
							port.GetLocation(out px, out py, false);
						}
						else
						{
							// posible issue: port.IconPort.PortName 으로 숨겨진 포트가 있는 경우 항상 시드 방향으로만 detail에서 이동 시 stream이 이동한다. 
							// 이로인해 다른방향으로 편집했던 스트림이 깨지는 문제가 있다. SPF에 포트이름에 방향정보를 넣지않은 filter 동작, 결국은 한계가 있다.
							if (port.OffsetPort)
							{
								Port newPort = new Port(port, 0, 0);
								m_ports.Add(newPort);
								conn.m_port = newPort;
								port = newPort;
							}
							conn.SetDirection(direction);

							float ox;
							float oy;
							port.IconPort.GetLocation(out ox, out oy);
							port.SetOffset(ox + conn.m_x, oy + conn.m_y, direction);

							port.GetLocation(out px, out py, false);
						}
						float tx = Math.Abs(x - px);
						float ty = Math.Abs(y - py);

						if (tx < TERMINAL_DELTA && ty < TERMINAL_DELTA)
							return port;

						double d = tx * tx + ty * ty;
						if (d < dist)
						{
							dist = d;
							close = port;
						}
					}
				}
			}
			return close;
		}

		/// <summary>
		/// Among unconnected ports whose IOtype differs from endtype, the one nearest the other
		/// block's anchor gets the stream; nothing happens if none is free.
		/// </summary>
		public virtual void ConnectToNearestPort(int endtype, Stream stream, Block block)
		{
			List<Port> empties = new List<Port>();
			foreach (Port port in m_ports)
			{
				if (port.IOtype != endtype && !port.Connected)
				{
					empties.Add(port);
				}
			}
			Port close = null;
			double dist = 1.0e10;

			foreach (Port port in empties)
			{
				float x;
				float y;
				port.GetLocation(out x, out y, false);

				double d = (x - block.m_bx[0]) * (x - block.m_bx[0]) + (y - block.m_by[0]) * (y - block.m_by[0]);

				if (d < dist)
				{
					dist = d;
					close = port;
				}
			}
			if (close != null)
			{
				stream.Reconnect(endtype, this, close);
			}
		}

		/// <summary>
		/// Takes the first ranged port on the other side and adds a new port shifted 0.1 toward the
		/// other block: along x for codes 3 and 4, along y otherwise. Example: port at y 1.0, block
		/// at y 2.0 gives a new port at y 1.1.
		/// </summary>
		public void ConnectToRangedPort(int endtype, Stream stream, Block block)
		{
			foreach (Port port in m_ports)
			{
				if (port.IOtype != endtype && port.RangedPort)
				{
					float x;
					float y;
					port.GetLocation(out x, out y, false);
					float deltaX = 0;
					float deltaY = 0;
					if (m_modifier == 3 || m_modifier == 4)
					{
						if (block.m_bx[0] > x) deltaX = 0.1f;
						else deltaX = -0.1f;
					}
					else
					{
						if (block.m_by[0] > y) deltaY = 0.1f;
						else deltaY = -0.1f;
					}

					Port newport = new Port(port, x + deltaX, y + deltaY);
					Ports.Add(newport);
					stream.Reconnect(endtype, this, newport);
					break;
				}
			}
		}

		/// <summary>
		/// The reference direction is read from the far port of the first stream on the opposite
		/// side, so that side must have at least one stream. Candidates are streams whose end port
		/// direction differs from it. The one whose far block is nearest block is returned, and
		/// terminal is set to that block.
		/// </summary>
		public Stream FindStreamInSameDirection(int endtype, Block block, out Block terminal)
		{
			terminal = null;
			List<Stream> streams;
			List<Stream> cands = new List<Stream>();

			int drt;
			if (endtype == 1)
			{
				streams = m_inletstreams;
				drt = m_outletstreams[0].m_pPort[1 - endtype].Port.Direction;
			}
			else
			{
				streams = m_outletstreams;
				drt = m_inletstreams[0].m_pPort[1 - endtype].Port.Direction;
			}
			foreach (Stream stream in streams)
			{
				if (stream.m_pPort[endtype].Port.Direction != drt)
				{
					cands.Add(stream);
				}
			}
			Stream close = null;
			double dist = 1.0e10;

			foreach (Stream stream in cands)
			{
				Block b = stream.m_pPort[1 - endtype].Port.Block;
				double d = (b.m_bx[0] - block.m_bx[0]) * (b.m_bx[0] - block.m_bx[0])
					+ (b.m_by[0] - block.m_by[0]) * (b.m_by[0] - block.m_by[0]);

				if (d < dist)
				{
					dist = d;
					close = stream;
				}
			}
			if (close != null)
			{
				terminal = close.m_pPort[1 - endtype].Port.Block;
			}

			return close;
		}

		/// <summary>
		/// Orientation 1 counts connections heading left or right, 2 counts up or down, and any
		/// other value counts all of them.
		/// </summary>
		public virtual int ConnectionCount(int orientation)
		{
			int count = 0;
			Point direction = new Point();
			foreach (Port port in m_ports)
			{
				foreach (StrConn conn in port.m_connections)
				{
					char c = conn.GetDirection(ref direction);
					if (orientation == 1)
					{
						if (c == 'l' || c == 'r')
							count++;
					}
					else if (orientation == 2)
					{
						if (c == 'd' || c == 'u')
							count++;
					}
					else
					{
						count++;
					}
				}
			}
			return count;
		}

		/// <summary>
		/// A block not in a group of that type is left alone. Each visited ID goes into moved,
		/// which stops cycles when the change is passed on to connected streams. A triggered call
		/// changes only this block.
		/// </summary>
		public virtual void ChangeGroup(string grouptype, string groupid, ref List<string> moved, bool triggered)
		{
			if ((grouptype == "Loop" && this.Loop == null) || (grouptype == "Pipeline" && this.Pipeline == null))
			{
				return;
			}

			SwitchGroup(grouptype, groupid, triggered);

			moved.Add(this.GetID());

			if (triggered)
				return;

			// for KBase version
			// propagate loop to inlet/outlet streams
			if (m_inletstreams.Count > 0)
			{
				for (int i = 0, n = m_inletstreams.Count; i < n; i++)
				{
					Stream stream = m_inletstreams[i];
					if (stream.GroupID != groupid && !moved.Contains(stream.GetID()))
					{
						stream.ChangeGroup(grouptype, groupid, ref moved, triggered);
					}
				}
			}
			if (m_outletstreams.Count > 0)
			{
				for (int i = 0, n = m_outletstreams.Count; i < n; i++)
				{
					Stream stream = m_outletstreams[i];
					if (stream.GroupID != groupid && !moved.Contains(stream.GetID()))
					{
						stream.ChangeGroup(grouptype, groupid, ref moved, triggered);
					}
				}
			}
		}

		/// <summary>
		/// These fields carry the rendered markup and query into GenCanvas, which runs on a
		/// separate thread and has no parameters.
		/// </summary>
		MemoryStream ms;
		private bool result;
		private double xx1;
		private double xx2;
		private double yy1;
		private double yy2;
		private int ww;
		private int hh;

		/// <summary>
		/// The icon is rendered in mode 100 and the query line is shifted by the returned offset
		/// into that canvas's frame. With background, the markup is parsed on a new STA thread,
		/// since WPF objects need one, and the call waits on Join.
		/// </summary>
		public bool Intersect(bool background, Flowsheet flowsheet, double x1, double y1, double x2, double y2)
		{
			int cx = 0;
			int cy = 0;
			int width = 0;
			int height = 0;

			ms = new MemoryStream();
			StreamWriter sw = new StreamWriter(ms);

			GenXamlIcon(flowsheet.Env, sw, 100, false, out cx, out cy, out width, out height);
			sw.Flush();

			ms.Position = 0;

			if (background)
			{
				xx1 = x1 + cx;
				yy1 = y1 + cy;
				xx2 = x2 + cx;
				yy2 = y2 + cy;
				ww = width;
				hh = height;
				System.Threading.Thread th = new System.Threading.Thread(GenCanvas);
				th.SetApartmentState(System.Threading.ApartmentState.STA);
				th.Start();
				th.Join();
				return result;
			}
			else
			{
				System.Windows.Controls.Canvas canvas = System.Windows.Markup.XamlReader.Load(ms) as System.Windows.Controls.Canvas;
				return DoIntersect(canvas, x1 + cx, y1 + cy, x2 + cx, y2 + cy, width, height);
			}
		}

		private void GenCanvas()
		{
			System.Windows.Controls.Canvas canvas = System.Windows.Markup.XamlReader.Load(ms) as System.Windows.Controls.Canvas;
			result = DoIntersect(canvas, xx1, yy1, xx2, yy2, ww, hh);
		}

		// line의 inside outside 시작점으로 하면 부정확 need improving, thread로 구동
		private bool DoIntersect(System.Windows.Controls.Canvas cv, double x1, double y1, double x2, double y2, int width, int height)
		{
			// Measure and Arrange lay out the canvas so each shape's RenderedGeometry holds its
			// final outline before the geometry is gathered.
			System.Windows.Media.Imaging.RenderTargetBitmap bitmapRenderer = new System.Windows.Media.Imaging.RenderTargetBitmap(
				   width * 4, height * 4, 96f, 96f,
				   System.Windows.Media.PixelFormats.Default);

			cv.Measure(new System.Windows.Size(width, height));
			cv.Arrange(new System.Windows.Rect(new System.Windows.Size(width, height)));
			cv.UpdateLayout();

			bitmapRenderer.Render(cv);

			System.Windows.Media.GeometryGroup g = new System.Windows.Media.GeometryGroup();
			g.Transform = cv.RenderTransform;
			GenCanvasGeometry(cv, g);

			System.Windows.Shapes.Path path = new System.Windows.Shapes.Path();
			path.Stroke = System.Windows.Media.Brushes.Red;
			path.StrokeThickness = 1;
			path.Data = g;

			System.Windows.Media.Pen pen = new System.Windows.Media.Pen(System.Windows.Media.Brushes.Black, 0.1);

			System.Windows.Media.LineGeometry lineGeometry = new System.Windows.Media.LineGeometry();

			lineGeometry.StartPoint = new System.Windows.Point(x1, y1);
			lineGeometry.EndPoint = new System.Windows.Point(x2, y2);
			// The icon outline and the line are both widened by a 0.1-unit pen, so a line that
			// only touches or lies along an edge still gives a non-empty intersection.
			System.Windows.Media.PathGeometry aGeometry = path.Data.GetWidenedPathGeometry(pen);
			System.Windows.Media.PathGeometry bGeometry = lineGeometry.GetWidenedPathGeometry(pen);

			System.Windows.Media.CombinedGeometry intersectedGeo = new System.Windows.Media.CombinedGeometry(
				System.Windows.Media.GeometryCombineMode.Intersect,
				aGeometry,
				bGeometry);

			if (intersectedGeo.GetFlattenedPathGeometry().Figures.Count == 0)
			{
				return false;

			}
			return true;
		}

		/// <summary>
		/// Walks the canvas tree. Nested canvases become child groups carrying their own render
		/// transform, and shapes are translated by Canvas.Left/Top when a top is set.
		/// </summary>
		private void GenCanvasGeometry(System.Windows.Controls.Canvas root,
			System.Windows.Media.GeometryGroup gg)
		{
			foreach (System.Windows.UIElement o in root.Children)
			{
				if (o is System.Windows.Controls.Canvas)
				{
					System.Windows.Controls.Canvas subcav = (System.Windows.Controls.Canvas)o;
					System.Windows.Media.GeometryGroup g = new System.Windows.Media.GeometryGroup();
					g.Transform = subcav.RenderTransform;
					GenCanvasGeometry(subcav, g);
					gg.Children.Add(g);

				}
				else if (o is System.Windows.Shapes.Shape)
				{
					// Declare a variable for reading Canvas.Left and Canvas.Top.
					System.Windows.Shapes.Shape shape = (System.Windows.Shapes.Shape)o;
					double top = System.Windows.Controls.Canvas.GetTop(shape);
					double left = System.Windows.Controls.Canvas.GetLeft(shape);
					System.Windows.Media.Geometry g = shape.RenderedGeometry;
					if (!System.Double.IsNaN(top))
					{
						g.Transform = new System.Windows.Media.TranslateTransform(left, top);
					}
					gg.Children.Add(g);
				}
			}
		}
	}
}
