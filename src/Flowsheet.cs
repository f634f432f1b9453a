/*
 * Holds a process flowsheet as a tree of sheets. Each sheet owns its blocks and streams and its
 * named subflowsheets, which are addressed by dot-separated paths, while settings such as
 * components, composition flags and view options are read from and written to the root through
 * m_parent. The ADS link is set in a fixed order: AdbTop builds the notify request, then
 * AcsFlowsheet registers the sheet on it, and AdsNotifyTarget later passes each change to the
 * tagged flowsheet or block. LoadPFD builds subsheets from FLOWSHEET nodes through AddSheet,
 * SetOwner, ExtractBlocks and LoadBkp, then extracts results and connects ports; the P&ID methods
 * swap m_PID and raise events for the view.
 */
using System;
using System.Xml;
using System.IO;
using System.Collections.Generic;
using AspenTech.Adb.Interfaces;
using AspenTech.Adb.Acs;
using System.Reflection;
using pfsicon;
using ISOParser;
using System.Windows.Media;

namespace pfslib
{
	public partial class Flowsheet : BaseObj
	{
		/// <summary>
		/// Database handle, set only on the root; subsheets reach it through the AdbTop getter,
		/// which walks up the parent chain.
		/// </summary>
		AspenTech.Adb.Interfaces.IAdbTop m_adbtop;
		AcsTopRecord m_adbtoprec;
		AcsNotifyRequest m_acsRequest;
		AcsFlowsheet m_acsFlowsheet;
		XmlDocument m_adslog;
		bool m_bHysysFlowsheet;
		public bool m_bSmallSize;

		// Key for objects
		string			m_name;
		string			m_fullname;
		Flowsheet		m_parent;
		List<Flowsheet>	m_subflowsheets;
		internal List<Pfsobj> m_objects;
		internal List<Pfsobj> m_queued;
		internal List<Pfsobj> m_deleted;
		internal	Pfsenv		m_Env = null;		// EnvironmentŠÇ—
		internal  Mesh          m_Mesh = null;      // ƒƒbƒVƒ…‰»Š®“®
		/// <summary>
		/// Icon library shared by every Flowsheet instance; the first constructor creates it and
		/// loads m_iconlibFile if a file name was already set.
		/// </summary>
		static PfsIcon m_iconlib;
		static string m_iconlibFile;
		

		// Flowsheet Properties
		Drawing m_drawing;
		/// <summary>
		/// Component count, set by LoadComponents and ExtractComponents; subsheets read the root's
		/// value through Ncomp.
		/// </summary>
		internal int m_Ncomp;
		internal bool m_molecomposition = true;
		internal bool m_masscomposition =false;
		internal bool m_mixedflowbase = false;
		List<string> m_components;
		int m_Nsections;
		List<string> m_sections;
		int m_curCompo;
		internal double m_maxStreamFlow;
		internal double m_minStreamFlow;
		internal Stream m_maxStream;
		internal Stream m_minStream;
		internal double m_maxTemperature;
		internal double m_minTemperature;
		internal double m_maxPressure;
		internal double m_minPressure;
		bool m_bViewComposition;
		bool m_bViewGlobalData;
		int m_GlobalDataFlag;
		string	m_ownerblockid = "";
		
		// XMLºŽQÆ‚Ì‚½‚ß‚Ì‚à‚Ì
		XmlDocument		m_xmlDoc;

		// ”Ô†Šm•Û—p
		int				m_blockSequence;
		int				m_streamSequence;
		bool			m_bPngGeneration;
		int				m_fullwidth;
		bool			m_expanded;
		internal int	m_HysysHeight;
		internal double[] m_psdinterval;

		string m_solidstreamclass="";

		internal string m_version = "";

		internal Dictionary<int, string> DefaultUnit;

		public bool m_bTouchEnabled;

		/// <summary>
		/// Undo and redo history lists; Clear empties both, and the constructor starts with no
		/// pending entry, no group and depth zero.
		/// </summary>
		List<History> m_history;
		List<History> m_redoList;
		History m_historyPending;
		HistoryGroup m_historyGroup;
		int m_historyGroupDepth;
		bool m_externalExecution;
		bool m_groupDelete;
		History m_commandHistory;
		HistoryExecute m_execHistory;

		PID m_PID;
		bool m_kbase;
		internal XmlNode m_kbaseroot;
		internal XmlNamespaceManager m_kbasensmgr;
		internal bool m_initialLoad;
		internal bool m_versionChange;
		bool m_abe;
		bool m_sankey;

		string[] color1 = new string[] { "#880000", "#000088", "#008800", "Orange", "Silver", "#000000", "#880088" };
		string[] color2 = new string[] { "#FF8888", "#8888FF", "#88FF88", "Orange", "Silver", "#888888", "#FF88FF" };

		/// <summary>
		/// The root is named "MAIN" with an empty full name, so SetName on a child of the root
		/// yields the bare child name.
		/// </summary>
		public Flowsheet()
		{
			m_name = "MAIN";
			m_fullname = "";
			m_subflowsheets = new List<Flowsheet>();
			m_objects = new List<Pfsobj>();
			m_deleted = new List<Pfsobj>();
			m_queued = new List<Pfsobj>();
			m_components = new List<string>();
			m_sections = new List<string>();
		
			// ˆÚ“®‰‰ŽZŒnƒNƒ‰ƒX‚Ì¶¬
			m_Env = new Pfsenv(this);
			m_Mesh = new Mesh();
			if (m_iconlib == null) {
				m_iconlib = new PfsIcon();
				if (m_iconlibFile != null) {
					m_iconlib.LoadFile(m_iconlibFile);
				}
			}
			m_Env.m_iconlib = m_iconlib;
			m_drawing = new Drawing(this);
			ShowMass = true;
			m_history = new List<History>();
			m_redoList = new List<History>();
			m_historyPending = null;
			m_historyGroup = null;
			m_historyGroupDepth = 0;
		}
		public Pfsenv Env
		{
			get { return m_Env; }
		}
		public bool HysysFlowsheet
		{
			get { return m_bHysysFlowsheet; }
			set { m_bHysysFlowsheet = value; }
		}
		/// <summary>
		/// Switching the flag on builds the KBase XML root once, only when none exists yet;
		/// switching it off keeps the existing root.
		/// </summary>
		public bool KBaseFlowsheet
		{
			get { return m_kbase; }
			set { m_kbase = value;
				if (m_kbase && m_kbaseroot == null) {
					XmlDocument doc = new XmlDocument();
					InitializeKBaseXml(doc);
				}
			}
		}
		public bool ABEFlowsheet {
			get { return m_abe; }
			set { m_abe = value; }
		}
		public bool SankeyFlowsheet
		{
			get { return m_sankey; }
			set { m_sankey = value; }
		}
		public PID PID
		{
			get { return m_PID; }
		}
		public Drawing Drawing
		{
			get { return m_drawing; }
		}
		/// <summary>
		/// The getter returns the root's handle from any depth. The setter replaces m_acsRequest
		/// with one that calls AdsNotifyTarget, so it must run before AcsFlowsheet is set.
		/// </summary>
		public IAdbTop AdbTop
		{
			get {
			  if (m_parent != null) {
				return m_parent.AdbTop;
			  } else {
				return m_adbtop;
			  }
			}
			set {
				m_adbtop = value;
				m_acsRequest = new AcsNotifyRequest(m_adbtop, new AcsNotifyTarget(AdsNotifyTarget));
			}
		}
		public AcsTopRecord AdbTopRec
		{
			get {
				if (m_parent != null) {
					return m_parent.AdbTopRec;
				} else {
					return m_adbtoprec;
				}
			}
		}
		public AcsFlowsheet AcsFlowsheet
		{
			get { return m_acsFlowsheet; }
			// Registers this sheet as the tag for its own notifications; m_acsRequest must already
			// exist, or AddNotify is called on null.
			set {
				m_acsFlowsheet = value;
				m_acsRequest.AddNotify(m_acsFlowsheet, this);
			}
		}
		public AcsNotifyRequest AcsRequest
		{
			get { return m_acsRequest; }
		}
		public bool OnAdsAdd { get; set; }
		/// <summary>
		/// Opening starts an empty &lt;Root&gt; log. Closing saves it as AdsLog.xml in the temp
		/// folder and drops it, and closing while no log is open does nothing.
		/// </summary>
		public void AdsLog(bool open)
		{
			if (open) {
				m_adslog = new XmlDocument();
				m_adslog.LoadXml("<Root></Root>");
			} else {
				if (m_adslog != null) {
					string path = Path.GetTempPath() + "AdsLog.xml";
					m_adslog.Save(path);
					m_adslog = null;
				}
			}
		}
		public int SectionsCount
		{
			get { return m_Nsections; }
		}
		/// <summary>
		/// An index at or past the count returns ""; a negative index reaches the list and throws.
		/// </summary>
		public string SectionName(int ith)
		{
			if (ith < SectionsCount) {
				return m_sections[ith];
			} else {
				return "";
			}
		}
		/// <summary>
		/// Finds Env.m_CurSection and returns its neighbour with wrap-around; for sections A, B, C
		/// with C current, forward gives A and backward gives B. If the current section is not in
		/// the list, "" is returned.
		/// </summary>
		public string NextSection(bool forward)
		{
			string name = "";

			// Œ»Œˆ‚ÌƒZƒNƒVƒ‡ƒ“‚à’T‚·
			for (int ith = 0; ith < m_Nsections; ith++) {
				if (m_sections[ith] == Env.m_CurSection) {
					if (forward) {
						if (++ith >= m_Nsections) {
							ith = 0;
						}
					} else {
						if (--ith < 0) {
							ith = m_Nsections - 1;
						}
					}
					name = m_sections[ith];
					break;
				}
			}
			return name;
		}
		public Flowsheet ParentFlowsheet
		{
			get { return m_parent; }
		}
		/// <summary>
		/// With deep set, every descendant counts once. Two children, the first with one
		/// grandchild: (1 + 1) + (1 + 0) = 3. Without deep, only direct children count.
		/// </summary>
		public int SubflowsheetsCount(bool deep)
		{
			int n;
			if (deep) {
				n = 0;
				foreach (Flowsheet sheet in m_subflowsheets) {
					n += 1 + sheet.SubflowsheetsCount(deep);
				}
			} else {
				n = m_subflowsheets.Count;
			}
			return n;
		}
		/// <summary>
		/// Deep indexes follow pre-order. With children S1 (holding G) and S2: index 0 gives "S1";
		/// index 1 falls under S1 (n1 = 0, n = 2), so it recurses with index 0 and returns "S1.G";
		/// index 2 gives "S2".
		/// </summary>
		public string SubflowsheetName(int ith, bool deep)
		{
			int nsheets = SubflowsheetsCount(deep);
			if (ith < nsheets) {
				if (!deep) {
					return m_subflowsheets[ith].Name;
				} else {
					int n = 0;
					foreach (Flowsheet sheet in m_subflowsheets) {
						int n1 = n;
						n += 1 + sheet.SubflowsheetsCount(deep);
						if (ith < n) {
							if (ith == n1) {
								return sheet.Name;
							} else {
								return sheet.Name + "." + sheet.SubflowsheetName(ith - n1 - 1, deep);
							}
						}
					}
				}
			}
			return "";
		}
		/// <summary>
		/// Matches only direct children by short name and returns the full name of the next or
		/// previous child, wrapping at the ends; "" when there is no match.
		/// </summary>
		public string NextFlowsheet(bool forward, string curflowsheet)
		{
			string name = "";
			for (int ith = 0; ith < m_subflowsheets.Count; ith++) {
				if (m_subflowsheets[ith].Name == curflowsheet) {
					if (forward) {
						if (++ith >= m_subflowsheets.Count) {
							ith = 0;
						}
					} else {
						if (--ith < 0) {
							ith = m_subflowsheets.Count - 1;
						}
					}
					name = m_subflowsheets[ith].FullName;
					break;
				}
			}
			return name;
		}
		/// <summary>
		/// Splits at the first dot and recurses, so "A.B.C" finds child A and then asks A for
		/// "B.C". Returns null as soon as one step has no match.
		/// </summary>
		public Flowsheet Subflowsheet(string name)
		{
			string name1 = name;
			string name2 = null;
			int n = name.IndexOf('.');
			if (n >= 0) {
				name1 = name.Substring(0, n);
				name2 = name.Substring(n+1);
			}
			foreach (Flowsheet sheet in m_subflowsheets) {
				if (sheet.Name == name1) {
					if (n < 0) {
						return sheet;
					} else {
						return sheet.Subflowsheet(name2);
					}
				}
			}
			return null;
		}
		/// <summary>
		/// The part before the last dot is the parent path, and the last part becomes the sheet's
		/// name. If a step of the path has no matching child, the sheet is not added anywhere.
		/// </summary>
		public void AddSheet(Flowsheet sheet, string name)
		{
			int n = name.IndexOf('.');
			if (n == -1) {
				sheet.SetName(name, this);
				m_subflowsheets.Add(sheet);
			} else {
				string name1 = name.Substring(0, n);
				string name2 = name.Substring(n + 1);
				foreach (Flowsheet s in m_subflowsheets) {
					if (s.Name == name1) {
						s.AddSheet(sheet, name2);
						break;
					}
				}
			}
		}
		/// <summary>
		/// The full name chains the parent's full name; children of the root, whose full name is
		/// "", get just their own name.
		/// </summary>
		public void SetName(string name, Flowsheet parent)
		{
			m_name = name;
			m_parent = parent;
			if (m_parent.FullName != "")
                m_fullname = m_parent.FullName +  "." + name;
			else
				m_fullname = name;
		}
		/// <summary>
		/// Builds the owner block id chain like SetName builds the full name, but leaves m_parent
		/// untouched.
		/// </summary>
		public void SetOwner(string name, Flowsheet parent)
		{
			if (parent.OwnerName == "")
				m_ownerblockid = name;
			else
				m_ownerblockid = parent.OwnerName + "." + name;
		}
		public string Name
		{
			get { return m_name; }
		}
		public string FullName
		{
			get { return m_fullname; }
		}
		public string OwnerName
		{
			get { return m_ownerblockid; }
		}
		public string NormalizedName
		{
			// Replaces hyphens and dots with underscores, e.g. "B-1.X" becomes "B_1_X".
			get { return m_name.Replace('-', '_').Replace('.', '_'); }
		}
		public string IconLibrary
		{
			// Stores the file name for the shared library and loads it into the existing shared
			// instance at once.
			set { m_iconlibFile = value; m_iconlib.LoadFile(value); }
		}
		public PfsIcon IconLib
		{
			get { return m_iconlib; }
			set { m_iconlib = value; }
		}
		public bool ShowMass { get; set; }
		/// <summary>
		/// Raising with no subscribers does nothing.
		/// </summary>
		internal void FireEvent(string EventName, string Value)
		{
			FlowsheetEventArgs e = new FlowsheetEventArgs(EventName, Value);
			if (FlowsheetEvent != null) {
				FlowsheetEvent(this, e);
			}
		}

		public event FlowsheetEventHandler FlowsheetEvent;

		/// <summary>
		/// Maps unit id to display name, only when the case has an AH record. Dictionary.Add throws
		/// if an id appears twice.
		/// </summary>
		public void LoadDefaultUnits(AcsCase acscase)
		{
			AcsAhCase acsahcase = new AcsAhCase(acscase.Record);
			if (acsahcase.Record != null) {
				DefaultUnit = new Dictionary<int, string>();
				int n = acsahcase.DefaultDisplayUnits.Length;
				for (int i = 0; i < n; i++) {
					int id = acsahcase.DefaultDisplayUnits.IDAtLocation(i);
					AcsUnitConversion unit = acsahcase.DefaultDisplayUnits.ValueAtLocation(i);
					DefaultUnit.Add(id, unit.DisplayName);
				}
			}
		}
		/// <summary>
		/// A missing record returns early and leaves the previous components in place. A non-empty
		/// list is swapped for a new one, so a list handed out earlier by Components keeps its old
		/// entries.
		/// </summary>
		public void LoadComponents(AcsComponents components)
		{
			if (components.Record == null) {
				return;
			}
			m_Ncomp = components.Components.Length;
			if (m_components.Count > 0) {
				m_components = new List<string>();
			}
			for (int i = 0; i < m_Ncomp; i++) {
				AcsComponent compo = components.Components.ValueAtLocation(i);
				m_components.Add(compo.ID);
			}
		}
		/// <summary>
		/// Writes components only when the top record has no component list yet; an existing list
		/// is left as it is.
		/// </summary>
		void SaveComponents(AcsTopRecord toprecord)
		{
			if (toprecord.ComponentList.Record == null) {
				toprecord.ComponentList = new AcsComponents(AdbTop);
				foreach (string s in m_components) {
					AcsComponent compo = new AcsComponent(AdbTop);
					compo.ID = s;
					toprecord.ComponentList.AddComponent(s, compo);
				}
			}
		}
		/// <summary>
		/// The tag given to AddNotify picks the receiver. Flowsheet tags apply the change
		/// themselves, while Block tags, streams included, also receive this sheet. With a log
		/// open, each change's description is appended as inner XML under a Flowsheet, Stream or
		/// Block element carrying the ID.
		/// </summary>
		void AdsNotifyTarget(IAcsNotificationHolder notifications)
		{
			foreach (IAcsNotification notification in notifications.Notifications)
			{
				object tag = notification.notifyTag;
				if (tag is Flowsheet) {
					(tag as Flowsheet).ApplyAdsChange(notification.Change);
				} else if(tag is Block) {
					(tag as Block).ApplyAdsChange(this, notification.Change);
				}
				if (m_adslog != null) {
					string s = notification.Change.Description;
					if (tag is Flowsheet) {
						XmlNode xmlnode = m_adslog.CreateElement("Flowsheet");
						XmlAttribute attr = m_adslog.CreateAttribute("ID");
						Flowsheet obj = tag as Flowsheet;
						attr.Value = obj.Name;
						xmlnode.Attributes.Append(attr);
						xmlnode.InnerXml = s;
						m_adslog.DocumentElement.AppendChild(xmlnode);
					} else if (tag is Block) {
						string nodename = (tag is Stream) ? "Stream" : "Block";
						XmlNode xmlnode = m_adslog.CreateElement(nodename);
						XmlAttribute attr = m_adslog.CreateAttribute("ID");
						attr.Value = (tag as Block).GetID();
						xmlnode.Attributes.Append(attr);
						xmlnode.InnerXml = s;
						m_adslog.DocumentElement.AppendChild(xmlnode);
					}
				}
			}
		}
		/// <summary>
		/// Only ADDED changes for Blocks or Streams are acted on. OnAdsAdd is a one-shot flag: when
		/// set, the next such addition is skipped and the flag cleared.
		/// </summary>
		public void ApplyAdsChange(IAcsChange change)
		{
			if (m_acsFlowsheet == null)
				return;

			if (change.changeType == AcsChangeType.ADDED) {
				if ((change.VariableName == "Blocks" || change.VariableName == "Streams") && OnAdsAdd) {
					OnAdsAdd = false;
					return;
				}
				switch(change.VariableName) {
				  case "Blocks": {
					  int n = m_acsFlowsheet.Blocks.Length;
					  // The added block is read from the last position of the list; if a block
					  // with that ID is already present, nothing is done.
					  AcsBlock blk = m_acsFlowsheet.Blocks.ValueAtLocation(n - 1);
					  if (SearchBlock(blk.ID, Pfsobj.BLOCK) != null) {
						  return;
					  }
					  // The record's type name is trimmed to a model name for the icon search,
					  // e.g. "N.AdbApMixer" becomes "Mixer" and "AdbHeater" becomes "Heater".
					  string name = blk.Record.GetType().ToString();
					  int p = name.LastIndexOf('.');
					  if (p >= 0) {
						  name = name.Substring(p + 1);
					  }
					  if (name.StartsWith("AdbAp")) {
						  name = name.Substring(5);
					  } else if (name.StartsWith("Adb")) {
						  name = name.Substring(3);
					  }
					  string iconname = IconLib.SearchDefaultIcon(name, m_bHysysFlowsheet);
					  // When no default icon matches, no block is created and no event is raised.
					  if (string.IsNullOrEmpty(iconname) == false) {
						  float x, y;
						  GetNewBlockPosition(out x, out y);
						  int dx, dy;
						  m_Env.WcToDvc(x, y, out dx, out dy);
						  Block newBlock = AddBlock(dx, dy, iconname, null, 0);
						  newBlock.SetID(blk.ID);
						  newBlock.CalcField(m_Env);
						  newBlock.DrawLabelBox(m_Env);
						  newBlock.AcsBlock = blk;
						  CalcSize();
						  m_acsRequest.AddNotify(blk, newBlock);
						  FireEvent("CreateBlock", blk.ID);
					  }
				  }
					  break;
				  case "Streams": {
					  // As with blocks, the newest stream is taken from the end of the list and
					  // skipped if its ID already exists.
					  int n = m_acsFlowsheet.Streams.Length;
					  AcsStream stream = m_acsFlowsheet.Streams.ValueAtLocation(n - 1);
					  if (SearchBlock(stream.ID, Pfsobj.STREAM) != null) {
						  return;
					  }
					  Stream newStream = CreateEmptyStream(stream.ID);
					  m_objects.Add(newStream);
					  newStream.AcsStream = stream;
					  CalcSize();
					  m_acsRequest.AddNotify(stream, newStream);
					  FireEvent("CreateStream", newStream.GetID());
				  }
					  break;
				}
			}
		}
		/// <summary>
		/// An empty sheet places the block at the world origin. Otherwise it is centred between the
		/// x extents and placed one world unit below the lowest y.
		/// </summary>
		void GetNewBlockPosition(out float x, out float y)
		{
			if (m_objects.Count == 0) {
				x = 0; y = 0;
				return;
			}
			x = (m_Env.m_maxx + m_Env.m_minx) * 0.5f;
			y = m_Env.m_miny - 1.0f;
		}
		/// <summary>
		/// Minimum y maps to the bottom edge and maximum y to the top, so device y runs opposite to
		/// world y.
		/// </summary>
		public void GetDeviceSize(out double xl, out double xr, out double yt, out double yb)
		{
			m_Env.WcToDvc(m_Env.m_minx, m_Env.m_miny, out xl, out yb);
			m_Env.WcToDvc(m_Env.m_maxx, m_Env.m_maxy, out xr, out yt);
		}
		public void Clear()
		{
			// KBase sheets also reset the Pipeline and Loop state. m_PID and the database link are
			// not touched by Clear.
			if (m_kbase) {
				Pipeline.Reset();
				Loop.Reset();
			}
			m_objects.Clear();
			m_queued.Clear();
			m_deleted.Clear();
			m_subflowsheets.Clear();
			m_components.Clear();
			m_sections.Clear();
			if (m_drawing != null) {
				m_drawing.Clear();
			}
			m_history.Clear();
			m_redoList.Clear();
			m_Ncomp = 0;
			m_Nsections = 0;
			m_blockSequence = 0;
			m_streamSequence = 0;
		}

		public void ExtractComponents(XmlNode root)
		{
			// Each child's Name attribute is appended, and the count is set to the node count.
			m_Ncomp = root.ChildNodes.Count;
			foreach (XmlNode xmlnode in root.ChildNodes) {
				m_components.Add(xmlnode.Attributes["Name"].Value);
			}
		}
		public void ExtractComponents(XmlNodeList nodelist)
		{
			m_Ncomp = nodelist.Count;
			foreach (XmlNode xmlnode in nodelist) {
				m_components.Add(xmlnode.SelectSingleNode("component").InnerText);
			}
		}
		public int Ncomp
		{
			get {
				// Component and composition getters below all return the root's values, whatever
				// the depth.
				if (m_parent != null) {
					return m_parent.Ncomp;
				} else  {
					return m_Ncomp;
				}
			}
		}
		public bool ViewComposition
		{
			get {
				if (m_parent != null) {
					return m_parent.ViewComposition;
				} else {
					return m_bViewComposition;
				}
			}
			// Setters forward to the root, so every sheet in the tree shares one value.
			set {
				if (m_parent != null) {
					m_parent.ViewComposition = value;
				} else {
					m_bViewComposition = value;
				}
			}
		}
		public bool ViewGlobalData
		{
			get {
				if (m_parent != null) {
					return m_parent.ViewGlobalData;
				} else {
					return m_bViewGlobalData;
				}
			}
			set {
				if (m_parent != null) {
					m_parent.ViewGlobalData = value;
				} else {
					m_bViewGlobalData = value;
				}
			}
		}
		public int GlobalDataFlag
		{
			get {
				if (m_parent != null) {
					return m_parent.GlobalDataFlag;
				} else {
					return m_GlobalDataFlag;
				}
			}
			set {
				if (m_parent != null) {
					m_parent.GlobalDataFlag = value;
				} else {
					m_GlobalDataFlag = value;
				}
			}
		}
		public double MaxStreamFlow
		{
			get {
				if (m_parent != null) {
					return m_parent.MaxStreamFlow;
				} else {
					return m_maxStreamFlow;
				}
			}
		}
		public bool MoleComposition
		{
			get {
				if (m_parent != null) {
					return m_parent.MoleComposition;
				} else {
					return m_molecomposition;
				}
			}
		}
		public bool MassComposition
		{
			get {
				if (m_parent != null) {
					return m_parent.MassComposition;
				} else {
					return m_masscomposition;
				}
			}
		}
		public List<string> Components
		{
			get {
				if (m_parent != null) {
					return m_parent.Components;
				} else {
					return m_components;
				}
			}
		}
		public string CompoName(int ith)
		{
			if (m_parent != null) {
				return m_parent.CompoName(ith);
			} else {
				return m_components[ith];
			}
		}
		public int Nsections
		{
			get { return m_Nsections; }
		}
		/// <summary>
		/// Counts this sheet plus all descendants, so a leaf gives 1; SubflowsheetsCount(true)
		/// leaves the sheet itself out.
		/// </summary>
		public int Nsubflowsheets {
			get {
				int nsf = 1;
				foreach (Flowsheet sf in m_subflowsheets) {
					nsf += sf.Nsubflowsheets;
				}
				return nsf;
			}
		}
		public void CreatePID() {
			// Does nothing when a PID exists. The event is fired before the PID is built.
			if (m_PID == null) {
				FireEvent("PIDOpened", "1");
				m_PID = new PID(this, false);
			}
		}
		public XmlDocument GetPID(bool noIconChange)
		{
			// Builds a fresh PID on each call and returns the ISO document, passing no file name.
			m_PID = new PID(this, noIconChange);
			m_PID.ConvertFromPFD(false);
			return m_PID.SaveISOfile(null, noIconChange);
		}
		public void ConvertToPID(bool noIconChange)
		{
			// Round trip: the PFD becomes an ISO document saved as pid_iso.xml, the parser
			// regenerates XML from it, and a second fresh PID loads that XML.
			m_PID = new PID(this, noIconChange);
			m_PID.ConvertFromPFD(false);
			XmlDocument xmldoc = m_PID.SaveISOfile("pid_iso.xml", noIconChange);
			Parser isoparser = new Parser();
			isoparser.Load(xmldoc);
			XmlDocument pfdxml = isoparser.GenXml(false);
			m_PID = new PID(this, noIconChange);
			m_PID.LoadXml(pfdxml.DocumentElement);
			// As after opening a saved P&ID (LoadXml): the lines get their routes and world
			// coordinates, and the view is fitted.
			m_Env.ZoomFull();
			m_PID.MapToMesh(null);
			m_PID.CalcSize(true);
			// Zooms again because CalcSize has changed the extents since the first fit.
			m_Env.ZoomFull();
			RecalcObjects();
			FireEvent("PIDOpened", "1");
			FireEvent("IconType", "2");
			FireEvent("Redraw", "0");
		}
		public void DeletePID()
		{
			// Requires an open PID; converting with true runs before the reference is dropped. The
			// icon type returns to "1" for HYSYS sheets and "0" otherwise.
			m_PID.ConvertFromPFD(true);
			m_PID = null;
			CalcSize();
			FireEvent("PIDClosed", "1");
			FireEvent("IconType", m_bHysysFlowsheet ? "1" : "0");
			FireEvent("Redraw", "0");
		}
		public void OpenAdsFile(string filename)
		{
			// Opens the database only when none is attached; a second call reuses the open one.
			if (m_adbtop == null) {
				IAdbManager adbmgr = AcsFactory.Manager();
				if (adbmgr == null) {
					return;
				}
				AdbTop = adbmgr.OpenDatabase(filename);
				m_adbtoprec = new AcsTopRecord(m_adbtop);
			}
			AcsFlowsheet = m_adbtoprec.Flowsheet;
			// A P&ID record switches to P&ID mode and loads nothing else. Otherwise, no case
			// record means an Aspen Plus sheet and a case record means HYSYS. Either way, stored
			// graphics are loaded from the database when the first block has them, or else from a
			// side source.
			if (AcsFlowsheet.Record.GetType().ToString().EndsWith("AdbPID")) {
				m_PID = new PID(this, false);
				FireEvent("PIDOpened", "1");
			} else {
				bool bFromAdb = false;
				bFromAdb = AdsPfsObjectExists(m_adbtoprec.Flowsheet);
				if (m_adbtoprec.Case.Record == null) {
					if (IconLib.IconDoc == null) {
						var sr = new StreamReader(Assembly.GetAssembly(typeof(Flowsheet)).GetManifestResourceStream("pfslib.APlusIcons.xml"));
						IconLib.LoadIcons(sr);
					}
					LoadComponents(m_adbtoprec.ComponentList);
					if (bFromAdb) {
						LoadAPlusPfdFromAdb();
						return;
					} else {
						// Every ".ads" in the path is replaced, e.g. "run.ads" gives "run.xml"; a
						// missing file leaves the sheet empty.
						string xmlpath = filename.Replace(".ads", ".xml");
						if (File.Exists(xmlpath)) {
							XmlDocument xrecord = new XmlDocument();
							xrecord.Load(xmlpath);
							LoadAPlusPfdFromAdb(xrecord.DocumentElement);
						}
					}
				} else {
					m_bHysysFlowsheet = true;
					if (IconLib.IconDoc == null) {
						var sr = new StreamReader(Assembly.GetAssembly(typeof(Flowsheet)).GetManifestResourceStream("pfslib.HysysIcons.xml"));
						IconLib.LoadIcons(sr);
					}
					LoadDefaultUnits(m_adbtoprec.Case);
					LoadComponents(m_adbtoprec.ComponentList);
					FireEvent("IconType", "1");
					if (bFromAdb) {
						LoadHysysXml(null, null, bFromAdb);
						return;
					} else {
						string xml = m_adbtoprec.PlantViewXML;
						XmlDocument xrecord = new XmlDocument();
						xrecord.LoadXml(xml);
						XmlDocument xmldoc = new XmlDocument();
						// Only the first child of the plant view root is loaded as the HYSYS
						// document.
						xmldoc.LoadXml(xrecord.DocumentElement.FirstChild.OuterXml);
						LoadHysysXml(xmldoc, null, bFromAdb);
					}
				}
			}
		}
		public void SaveAdsFile(string filename)
		{
			// With no database, one is created, set up, saved and flushed. With one attached, it
			// is just renamed to the new file and flushed.
			if (m_adbtop == null) {
				IAdbManager adbmgr = AcsFactory.Manager();
				if (adbmgr == null) {
					return;
				}
				AdbTop = adbmgr.CreateDatabase(filename);
				m_adbtoprec = new AcsTopRecord(m_adbtop);
				// Set on the field, so the registration the property setter would do is repeated
				// by hand on the next lines; components are skipped in P&ID mode.
				m_acsFlowsheet = new AcsFlowsheet(m_adbtop);
				m_adbtoprec.Flowsheet = m_acsFlowsheet;
				m_acsRequest.AddNotify(m_acsFlowsheet, this);
				if (m_PID == null) SaveComponents(m_adbtoprec);
				SaveAds();
				m_adbtop.PurgeCache();
			} else {
				m_adbtop.Rename(filename);
				m_adbtop.PurgeCache();
			}
		}
		public bool LoadAPlusFlowsheetFromAds(AspenTech.Adb.Interfaces.IAdbTop ads)
		{
			if (m_adbtop == null) {
				AdbTop = ads;
				m_adbtoprec = new AcsTopRecord(m_adbtop);
			}
			AcsFlowsheet = m_adbtoprec.Flowsheet;
			// Loads the embedded Aspen Plus icons on every call, even when an icon document is
			// already loaded, and reports true whatever happens.
			var sr = new StreamReader(Assembly.GetAssembly(typeof(Flowsheet)).GetManifestResourceStream("pfslib.APlusIcons.xml"));
			IconLib.LoadIcons(sr);
			LoadComponents(m_adbtoprec.ComponentList);
			LoadAPlusPfdFromAdb();
			return true;
		}
		public bool AdsPfsObjectExists(AcsFlowsheet flowsheet)
		{
			bool bExists = false;
			// Only the first block is checked for a stored PFS block record; a flowsheet with no
			// blocks gives false.
			if (flowsheet.Blocks.Length > 0) {
				AcsBlock blk = flowsheet.Blocks.ValueAtLocation(0);
				if (blk.Record != null && blk.PfsBlock.Record != null) {
					bExists = true;
				}
			}
			return bExists;
		}
		public void ScanSmartIcons(ref List<Block> blocks)
		{
			// Adds to the caller's list only blocks of this sheet that are not streams and have a
			// smart icon; subsheets are not scanned.
			foreach (Pfsobj obj in m_objects) {
				if (obj is Block && (obj is Stream) == false) {
					Block blk = (obj as Block);
					if (blk.Icon != null && blk.Icon.SmartIcon) {
						blocks.Add(blk);
					}
				}
			}
		}

		public void LoadPFD(PfsStreamReader reader, XmlDocument xmldoc, string filetype)
		{
			XmlNodeList nodelist = xmldoc.SelectNodes("/Root/FLOWSHEET");

			bool bFlowsheetLoaded = false;
			foreach (XmlNode flowsheetNode in nodelist) {
				string lastParent = null;
				Flowsheet parentSheet = null;
				foreach (XmlNode flowsheetChildNode in flowsheetNode.ChildNodes) {
					string flowsheetName = flowsheetChildNode.Name;
					// Undotted names load the main sheet once, and only when ScanBkp finds "Main".
					if (flowsheetName.IndexOf('.') < 0) {
						// Prior to version 3.0
						if (!bFlowsheetLoaded && ScanBkp(reader, 0, "Main")) {
							ExtractBlocks(xmldoc, "");
							LoadBkp(reader, xmldoc);
							bFlowsheetLoaded = true;
						}
					} else {
						// The text before the last dot is the subsheet path. Consecutive nodes
						// with the same path, e.g. "H1.A" then "H1.B", are appended to the sheet
						// just created rather than making a new one; lastParent resets for each
						// FLOWSHEET node.
						int p = flowsheetName.LastIndexOf('.');
						string name = flowsheetName.Substring(0, p);
						if (name == lastParent) {
							parentSheet.ExtractBlocks(xmldoc, flowsheetName, true);
							parentSheet.ConnectPorts();
							parentSheet.ZoomView(3);
							continue;
						}
						// A subsheet is created only when ScanBkp finds its section; it gets the
						// shared icon library and the parent's view size before LoadBkp.
						if (ScanBkp(reader, 0, name)) {
							Flowsheet sheet = new Flowsheet();
							AddSheet(sheet, name);
							sheet.SetOwner(name, this);
							sheet.ExtractBlocks(xmldoc, flowsheetName);
							sheet.IconLib = this.IconLib;
							sheet.Resize(m_Env.m_width, m_Env.m_height);
							sheet.LoadBkp(reader, xmldoc);
							sheet.ConnectPorts();
							sheet.ZoomView(3);
							lastParent = name;
							parentSheet = sheet;
						}
					}
				}
			}
			// Extarct Results
			ExtractResults(xmldoc);

			// Ports are connected and results computed only after every sheet and all results are
			// in, and the reader is closed before the final zoom.
			ConnectPorts();
			CalcResult(0);
			CalcResult1();
			CalcResult2(0);

			reader.Close();

			ZoomView(3);
		}

		public void ExtractBlocks(XmlDocument xmldoc, string flowsheetname, bool bAppend = false)
		{
			string path;
			// An empty name selects the main sections (names without a dot) of the first FLOWSHEET
			// node; otherwise the name becomes an XPath step, so it must be a valid element name.
			if (flowsheetname == "") {
				path = "/Root/FLOWSHEET[1]/*[not(contains(name(),'.'))]/BLOCK | /Root/FLOWSHEET[1]/*[not(contains(name(),'.'))]/CONNECT";
			} else {
				path = "/Root/FLOWSHEET/" + flowsheetname + "/BLOCK | /Root/FLOWSHEET/" + flowsheetname + "/CONNECT";
			}
			XmlNodeList nodelist = xmldoc.SelectNodes(path);
			Block hierarchyBlock = null;
			foreach (XmlNode blockNode in nodelist) {
				bool IsConnect = false;
				if (blockNode.Name == "CONNECT") {
					IsConnect = true;
				}
				Block blk = null;
				foreach (XmlNode node in blockNode.ChildNodes) {
					if (IsConnect == false && node.Name == "BLKID") {
						// In append mode an existing block with the same ID is reused, and its
						// icon is set at once when its type is read.
						if (bAppend) {
							blk = SearchBlock(node.InnerText, Pfsobj.BLOCK);
						}
						if (blk == null) {
							blk = new Block(m_bHysysFlowsheet, this, false);
							blk.SetID(node.InnerText);
							m_objects.Add(blk);
						}
					} else  if (node.Name == "BLKTYPE") {
						if (blk != null) {
							blk.m_ModelName = node.InnerText;
							// The most recent HIERARCHY block in this node list becomes the target
							// for streams of later CONNECT nodes.
							if (blk.m_ModelName == "HIERARCHY")
								hierarchyBlock = blk;
							if (bAppend)
								blk.SetIcon(m_iconlib);
						}
					} else if (node.Name == "IN" || node.Name == "OUT") {
						// IN sets io 1 and OUT sets io 0 for SetIOBlock.
						int io = node.Name == "IN" ? 1 : 0;
						string ids = node.InnerText;
						int last = 0;
						// Tokens are read in pairs: each id is followed by one token that is
						// consumed and only tested for end of text, so "S1 x S2 y" yields streams
						// S1 and S2.
						for (;;) {
							string id = GetString(ids, ref last);
							if (id == "") {
								break;
							}
							// On CONNECT nodes, ids inside the hierarchy block (prefix "ID.") are
							// skipped together with their paired token.
							if (IsConnect && hierarchyBlock != null && id.StartsWith(hierarchyBlock.GetID() + ".")) {
								if (GetString(ids, ref last) == "")
									break;
								else
									continue;
							}
							Stream stream = (Stream)SearchBlock(id, Pfsobj.STREAM);
							if (stream == null) {
								stream = new Stream(m_bHysysFlowsheet, this);
								stream.SetID(id);
								m_objects.Add(stream);
							}
							// CONNECT streams attach to the hierarchy block and BLOCK streams to
							// the current block; with neither, the stream is created but left
							// unattached.
							if (IsConnect && hierarchyBlock != null) {
								stream.SetIOBlock(io, hierarchyBlock.GetID());
							} else if (blk != null) {
								stream.SetIOBlock(io, blk.GetID());
							}
							if (GetString(ids, ref last) == "")
								break;
						}
					}
				}
			}
		}
	}
}
