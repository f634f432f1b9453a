/*
 * Models a flowsheet line as a Stream subclass. The line carries group labels, a fixed set of
 * stream ports chosen by its model name, and can be cut into segments joined by Tee blocks
 * wherever other streams attach to it. Data arrives through LoadKBaseXml, which fills the model
 * type, the loaded ports (m_ports) and the annotations. ConnectKBasePorts then resolves the stored
 * end names into connections on m_pPort[0] (source) and m_pPort[1] (sink). SplitStream uses the
 * connected entries of m_ports to insert tees and new segments, recording them in m_tees and
 * m_splitStreams; RefreshSplits later re-snaps those tees onto the combined route. Geometry lives
 * in m_Route[0], a list of Vector objects shared with the split streams, and GenXaml/GenXaml2
 * render it as XAML polylines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Xml;

namespace pfslib
{
 /// <summary>
 /// A segment created by a split keeps a reference to the edge it came from in m_baseStream.
 /// Several queries below forward to that base edge so that every segment answers for the whole
 /// line.
 /// </summary>
 public class Edge : Stream
 {
   /// <summary>
   /// Holds the Branch/Join/Signal ports built by SetEdgeType from the model name. It is separate
   /// from the inherited m_ports, which come from XML and are used up by SplitStream.
   /// RecalcStreamPorts places these ports at the label anchor, and GenXaml2 emits them as
   /// connectors.
   /// </summary>
   internal List<Port> m_streamports;
   /// <summary>
   /// m_streamports must exist before SetEdgeType runs, because that method appends to it. The
   /// "KBase." prefix is six characters, so "KBase.PIP_L_PR" becomes "PIP_L_PR". Any other model
   /// string leaves the edge type unset.
   /// </summary>
   public Edge(Flowsheet parent, string model = null, Stream baseStream = null) : base(false, parent)
   {
     m_bNoLabel = true;
     m_texts = new List<Text>();
     m_streamports = new List<Port>();
     if (model != null && model.StartsWith("KBase.")) {
       SetEdgeType(model.Substring(6));
     }
     m_baseStream = baseStream;
   }
   public List<Port> StreamPorts => m_streamports;
   /// <summary>
   /// A pipeline takes precedence over a loop. The result is null when the edge belongs to neither,
   /// and AddLabel then refuses to add a plain label.
   /// </summary>
   public string GroupDescription {
     get {
       if (m_pipeline != null) {
         return m_pipeline.Description;
       }
       if (m_loop != null) {
         return m_loop.Description;
       }
       return null;
     }
   }
   /// <summary>
   /// Only ever sets the flags to true and never clears them, so the caller must initialise both.
   /// When the edge has been split, the sink end that counts is the sink of the last split stream,
   /// not this edge's own sink.
   /// </summary>
   public void CheckConnection(ref bool sourceconnected, ref bool sinkconnected)
   {
     if (m_baseStream != null) {
       ((Edge)m_baseStream).CheckConnection(ref sourceconnected, ref sinkconnected);
       return;
     }
     if (IsConnected(0) != 0) {
       sourceconnected = true;
     }
     if (m_splitStreams == null || m_splitStreams.Count == 0) {
       if (IsConnected(1) != 0) {
         sinkconnected = true;
       }
     } else if (m_splitStreams[m_splitStreams.Count - 1].IsConnected(1) != 0) {
       sinkconnected = true;
     }
   }
   /// <summary>
   /// streamid returns the ID of the stream whose end was actually tested. For the sink side of a
   /// split edge that is the last split stream, not this edge.
   /// </summary>
   public bool IsTeeConnected(int side, ref string streamid)
   {
     if (m_baseStream != null) {
       return ((Edge)m_baseStream).IsTeeConnected(side, ref streamid);
     }
     streamid = GetID();
     if (side == 0) {
       if (m_pPort[0] == null) {
         return false;
       }
       return m_pPort[0].Port.Block is Tee;
     }
     if (m_splitStreams == null || m_splitStreams.Count == 0) {
       if (m_pPort[1] == null) {
         return false;
       }
       return m_pPort[1].Port.Block is Tee;
     }
     Stream obj = m_splitStreams[m_splitStreams.Count - 1];
     streamid = obj.GetID();
     return obj.m_pPort[1] != null && obj.m_pPort[1].Port.Block is Tee;
   }
   /// <summary>
   /// The base class loads first, so m_bx/m_labx used for annotation placement are already set. A
   /// Model child sets the edge type, Ports children add to m_ports, and Annotation children add
   /// texts numbered 1, 2, and so on.
   /// </summary>
   internal override void LoadKBaseXml(XmlNode root, Pfsenv env, Flowsheet sheet, double scalefactor)
   {
     base.LoadKBaseXml(root, env, sheet, scalefactor);
     int annotationIndex = 0;
     foreach (XmlNode childNode in root.ChildNodes) {
       string name = childNode.Name;
       if (!(name == "Model")) {
         if (name == "Ports") {
           foreach (XmlNode item in childNode.SelectNodes("Port")) {
             // A Port element that lacks objID, portType or direction throws. direction must parse
             // as an int before PortDirection normalises it.
             string objID = item.Attributes["objID"].Value;
             string portType = item.Attributes["portType"].Value;
             int direction = int.Parse(item.Attributes["direction"].Value);
             direction = PortDirection(objID, direction);
             m_ports.Add(new Port(this, objID, direction, portType));
           }
         }
         else if (name == "Annotation" && !string.IsNullOrEmpty(childNode.InnerText) && m_texts.Count != 2) {
           Text text = new Text(0);
           m_texts.Add(text);
           // The label anchor is the base position plus the label offset. AddLabel and
           // RecalcStreamPorts compute the same point.
           float bx = m_bx[0] + m_labx[0];
           float by = m_by[0] + m_laby[0];
           text.LoadAnnotation(env, this, childNode, bx, by, ++annotationIndex);
         }
       }
       else {
         SetEdgeType(childNode.Attributes["type"].Value);
       }
     }
     // The edge is registered as a flowsheet terminal when it is an IN terminal with no source
     // port name, an OUT terminal with no sink port name, or a BOTH terminal.
     if ((m_nTerminal == (int)StreamTerminal.IN && m_sourceport == null) || (m_nTerminal == (int)StreamTerminal.OUT && m_sinkport == null) || m_nTerminal == (int)StreamTerminal.BOTH) {
       sheet.AddTerminal(this);
     }
   }
   /// <summary>
   /// Computes the bounding box of this edge's route together with every split stream's route. y
   /// grows upward here (yt is the maximum). The absolute bounds are stored in m_xl..m_yb, and the
   /// out values are returned relative to the box centre.
   /// </summary>
   public override void GetIconField(out float xl, out float xr, out float yt, out float yb)
   {
     xl = 1E+30f;
     xr = -1E+30f;
     yt = -1E+30f;
     yb = 1E+30f;
     foreach (Vector item in m_Route[0]) {
       if (item.m_X < xl) {
         xl = item.m_X;
       }
       if (item.m_X > xr) {
         xr = item.m_X;
       }
       if (item.m_Y > yt) {
         yt = item.m_Y;
       }
       if (item.m_Y < yb) {
         yb = item.m_Y;
       }
     }
     if (m_splitStreams != null) {
       foreach (Stream splitStream in m_splitStreams) {
         foreach (Vector item2 in splitStream.m_Route[0]) {
           if (item2.m_X < xl) {
             xl = item2.m_X;
           }
           if (item2.m_X > xr) {
             xr = item2.m_X;
           }
           if (item2.m_Y > yt) {
             yt = item2.m_Y;
           }
           if (item2.m_Y < yb) {
             yb = item2.m_Y;
           }
         }
       }
     }
     // Example: x values 2 and 6 give cx = 4, xl = -2 and xr = 2. A vertical line with xl == xr is
     // widened by 1e-7 on each side so the extent is never zero.
     float cx = (xl + xr) / 2f;
     float cy = (yt + yb) / 2f;
     m_xl = xl;
     m_xr = xr;
     m_yt = yt;
     m_yb = yb;
     xl -= cx;
     xr -= cx;
     if (xl == xr) {
       xl -= 1E-07f;
       xr += 1E-07f;
     }
     yt -= cy;
     yb -= cy;
     if (yt == yb) {
       yb -= 1E-07f;
       yt += 1E-07f;
     }
   }
   /// <summary>
   /// The old group ID is read before the base call replaces it. Diamond labels are then rewritten
   /// to the new group name unless that name equals the old ID, and clearing the group (null)
   /// leaves the labels untouched.
   /// </summary>
   internal override void SwitchGroup(string grouptype, string newgroup, bool triggered)
   {
     string text = ((grouptype == "Pipeline") ? m_pipeline_id : m_loop_id);
     base.SwitchGroup(grouptype, newgroup, triggered);
     if (newgroup == null) {
       return;
     }
     foreach (Text text2 in m_texts) {
       if (text2.Diamond && newgroup != text) {
         text2.ChangeText(newgroup);
       }
     }
   }
  /// <summary>
  /// With forArrow false: an open end or a Tee that does not list this edge counts as the same
  /// group, and so does a piping component when the edge has a group. A Tee that lists this edge
  /// does not. With forArrow true: a missing connection is false, a matching GroupID is true, a
  /// non-Tee block is true, and a Tee from another group is false.
  /// </summary>
  protected override bool IsSameGroup(int side, bool forArrow)
  {
    if (!forArrow) {
      if (m_pPort[side] == null) {
        return true;
      }
      if (m_pPort[side].Port.Block is Tee) {
        if (((Tee)m_pPort[side].Port.Block).Streams.Contains(this)) {
          return false;
        }
        return true;
      }
      if (GroupID != null && m_pPort[side].Port.Block.IsPipingComponent) {
        return true;
      }
      return false;
    }
    if (m_pPort[side] == null || m_pPort[side].Port == null || m_pPort[side].Port.Block == null) {
      return false;
    }
    if (GroupID != null && GroupID == m_pPort[side].Port.Block.GroupID) {
      return true;
    }
    if (forArrow && !(m_pPort[side].Port.Block is Tee)) {
      return true;
    }
    return false;
  }
   /// <summary>
   /// A diamond label shows GroupID and gets a modifier from the anchor position. A plain label
   /// shows GroupDescription with modifier 0. The new text's index is count + 1, and the change is
   /// written to the "annotations" XML and to the undo history.
   /// </summary>
   public void AddLabel(bool diamond)
   {
     if (!diamond && string.IsNullOrEmpty(GroupDescription)) {
       return;
     }
     Text text = new Text(this, m_texts.Count + 1, diamond);
     float bx = m_bx[0] + m_labx[0];
     float by = m_by[0] + m_laby[0];
     int modifier = 0;
     if (diamond) {
       modifier = GetModifier(m_parent.Env, bx, by, false);
     }
     text.ChangeBaseLocation(bx, by, modifier);
     if (diamond) {
       text.ChangeText(GroupID);
     }
     else {
       text.ChangeText(GroupDescription);
     }
     m_texts.Add(text);
     UpdateKBaseXml("annotations");
     m_parent.AddToHistory(HistoryCode.Add, HistorySubcode.AddLabel, text);
   }
   /// <summary>
   /// All stream ports sit on the label anchor; only their side letter varies. A port with nonzero
   /// IOtype gets 'r' when the modifier is at least 2 and 'u' otherwise. IOtype 0 gets 'l' or 'd'
   /// the same way; for example, modifier 3 with IOtype 1 gives 'r'.
   /// </summary>
   public void RecalcStreamPorts(Pfsenv env)
   {
     float bx = m_bx[0] + m_labx[0];
     float by = m_by[0] + m_laby[0];
     int modifier = GetModifier(env, bx, by, false);
     foreach (Port streamport in m_streamports) {
       char attrib;
       if (streamport.IOtype != 0) {
         attrib = ((modifier >= 2) ? 'r' : 'u');
       }
       else {
         attrib = ((modifier >= 2) ? 'l' : 'd');
       }
       streamport.SetLocation(bx, by, attrib);
     }
   }
   /// <summary>
   /// Branch and SignalOut may keep direction 1 or 3; anything else becomes 1, so Branch with 2
   /// becomes 1 while Branch with 3 stays 3. Join and SignalIn always end up as 2, and other IDs
   /// pass through unchanged.
   /// </summary>
   private int PortDirection(string id, int direction)
   {
     switch (id) {
       case "Branch":
       case "SignalOut":
         if (direction != 1 && direction != 3) {
           direction = 1;
         }
         break;
       case "Join":
       case "SignalIn":
         if (direction != 2) {
           direction = 2;
         }
         break;
     }
     return direction;
   }
   /// <summary>
   /// Every model except PIP_L_PR becomes an INFORMATION stream. PIP_L_PR gets Branch, Join,
   /// SignalIn and SignalOut, with both signal ports typed INS_LT_Proc. INS_LT_Proc gets Branch and
   /// Join, and INS_LT_Elec/INS_LT_Pneu get a single Branch with direction 3. Ports are appended to
   /// m_streamports, not replaced.
   /// </summary>
   private void SetEdgeType(string objtype)
   {
     m_ModelName = objtype;
     if (m_ModelName != "PIP_L_PR") {
       m_nStrClass = (int)StreamClass.INFORMATION;
     }
     if (m_ModelName == "PIP_L_PR" || m_ModelName == "INS_LT_Proc") {
       Port item = new Port(this, "Branch", 1, m_ModelName);
       m_streamports.Add(item);
       item = new Port(this, "Join", 2, m_ModelName);
       m_streamports.Add(item);
     }
     if (m_ModelName == "PIP_L_PR") {
       Port item2 = new Port(this, "SignalIn", 2, "INS_LT_Proc");
       m_streamports.Add(item2);
       item2 = new Port(this, "SignalOut", 1, "INS_LT_Proc");
       m_streamports.Add(item2);
     }
     if (m_ModelName == "INS_LT_Elec" || m_ModelName == "INS_LT_Pneu") {
       Port item3 = new Port(this, "Branch", 3, m_ModelName);
       m_streamports.Add(item3);
     }
   }
   /// <summary>
   /// i = 0 resolves m_sourceport and i = 1 resolves m_sinkport, each written as "block.port". A
   /// name without a dot throws on array[1]. The block is looked up first as a BLOCK, then as a
   /// STREAM. The port is matched exactly first, then by a similar port with the opposite direction
   /// (1 - i). An end whose block or port cannot be found is skipped.
   /// </summary>
   public void ConnectKBasePorts(Flowsheet flowsheet, bool streamport)
   {
     for (int i = 0; i < 2; i++) {
       string text = ((i == 0) ? m_sourceport : m_sinkport);
       if (text == null) {
         continue;
       }
       string[] array = text.Split(new char[1] { '.' });
       Block block = flowsheet.SearchBlock(array[0], Pfsobj.BLOCK);
       if (block == null) {
         block = flowsheet.SearchBlock(array[0], Pfsobj.STREAM);
       }
       if (block == null) {
         continue;
       }
       Port port = block.SearchPort(array[1]);
       if (port == null) {
         port = block.SearchSimilarPort(array[1], 1 - i);
       }
       if (port == null) {
         continue;
       }
       Vector vector = ((i == 0) ? m_Route[0][0] : m_Route[0][m_Route[0].Count - 1]);
       // The route end copies the port's side letter only for icon ports, and only when that end
       // has no m_sourceOff/m_sinkOff.
       if (port.IconPort != null && ((i == 0 && m_sourceOff == null) || (i == 1 && m_sinkOff == null))) {
         vector.m_cPortAttrib = port.Attrib;
       }
       block.GetPosition(out var modelx, out var modely);
       bool connect = false;
       // One call connects only one kind of target. streamport true handles ends on Stream blocks,
       // and streamport false handles ends on other blocks; ends of the other kind are left
       // unconnected by that call.
       if (streamport && block is Stream) {
         connect = true;
         // A stream port that is already connected is cloned at this route end and the clone is
         // added to the block's ports. That lets several edges attach to the same logical port.
         if (port.Connected) {
           Port port2 = new Port(port, vector.m_X, vector.m_Y);
           port2.CopyAttrib(port);
           port = port2;
           block.m_ports.Add(port);
         }
         else {
           port.SetOffset(vector.m_X, vector.m_Y, vector.m_cPortAttrib);
         }
         // Without an icon port, the side letter comes from the direction of the first segment,
         // via GetPortAttrib. This needs at least two route points.
         if (port.IconPort == null) {
           Vector vector2 = ((i == 0) ? m_Route[0][1] : m_Route[0][m_Route[0].Count - 2]);
           port.SetOffset(vector.m_X, vector.m_Y, GetPortAttrib(vector, vector2));
         }
       }
       else if (!streamport && !(block is Stream)) {
         connect = true;
         port.GetLocation(out var bx, out var by);
         Vector vector3 = ((i == 0) ? m_Route[0][1] : m_Route[0][m_Route[0].Count - 2]);
         // Snaps the route end to the port only when it is slightly off. Both offsets must be
         // under 0.5, and at least one must fall between 0.01 and 0.2. Example: dx 0.1, dy 0
         // snaps; dx 0.3, dy 0 does not; dx 0.005, dy 0.005 is already close enough and is left
         // alone.
         if (Math.Abs(bx - vector.m_X) < 0.5 && Math.Abs(by - vector.m_Y) < 0.5 && ((Math.Abs(bx - vector.m_X) > 0.01 && Math.Abs(bx - vector.m_X) < 0.2) || (Math.Abs(by - vector.m_Y) > 0.01 && Math.Abs(by - vector.m_Y) < 0.2))) {
           bool aligned = false;
           if (i == 0 && m_sourceOff == null) {
             // If the neighbouring point shares the end's x, the first segment is vertical and the
             // run is aligned along x (horizontal: false). Otherwise it is aligned along y.
             aligned = ((!(Math.Abs(vector3.m_X - vector.m_X) < 1E-05)) ? AlignEnd(start: true, horizontal: true, bx, by) : AlignEnd(start: true, horizontal: false, bx, by));
             if (aligned) {
               UpdateRoute(false);
             }
           }
           else if (i == 1 && m_sinkOff == null) {
             aligned = ((!(Math.Abs(vector3.m_X - vector.m_X) < 1E-05)) ? AlignEnd(start: false, horizontal: true, bx, by) : AlignEnd(start: false, horizontal: false, bx, by));
             if (aligned) {
               UpdateRoute(false);
             }
           }
         }
       }
       // Each resolved end gets a fresh StrConn, which replaces any previous connection object on
       // that side.
       if (connect) {
         m_pPort[i] = new StrConn(this, i);
         m_pPort[i].Connect(port, -1);
       }
     }
   }
   /// <summary>
   /// Moves the run of collinear route points at one end onto the port coordinate. Example,
   /// horizontal from the start: route (0,5),(10,5),(10,20) with port (0.1,5.1) becomes
   /// (0.1,5.1),(10,5.1),(10,20). The walk stops at (10,20) because its original y differs from 5.
   /// Always returns true.
   /// </summary>
   private bool AlignEnd(bool start, bool horizontal, float x, float y)
   {
     int count = m_Route[0].Count;
     Vector vector = null;
     float oldvalue = 0f;
     if (start) {
       // For a two-point route whose far end is on a non-terminal block, only the end point's one
       // axis moves, so the far end stays fixed.
       if (count == 2 && m_pPort[1] != null && m_pPort[1].Port.Block.m_nTerminal == 0) {
         Vector vector2 = m_Route[0][0];
         if (horizontal) {
           vector2.m_X = x;
         }
         else {
           vector2.m_Y = y;
         }
         return true;
       }
       for (int i = 0; i < count; i++) {
         Vector vector3 = m_Route[0][i];
         if (horizontal) {
           // oldvalue holds the previous point's original coordinate. The walk continues only
           // while points stay on that same line, within 1e-5.
           if (vector != null && Math.Abs(oldvalue - vector3.m_Y) >= 1E-05) {
             break;
           }
           oldvalue = vector3.m_Y;
           if (vector == null) {
             vector3.m_X = x;
           }
           vector3.m_Y = y;
         }
         else {
           if (vector != null && Math.Abs(oldvalue - vector3.m_X) >= 1E-05) {
             break;
           }
           oldvalue = vector3.m_X;
           if (vector == null) {
             vector3.m_Y = y;
           }
           vector3.m_X = x;
         }
         // If the walk reaches the far end and that block is a terminal (m_nTerminal > 0), the
         // terminal is moved to stay on the shifted line.
         if (i == count - 1 && m_pPort[1] != null && m_pPort[1].Port.Block.m_nTerminal > 0) {
           if (horizontal) {
             m_pPort[1].Port.Block.m_by[0] = y;
           }
           else {
             m_pPort[1].Port.Block.m_bx[0] = x;
           }
         }
         // Each moved segment, between the previous point and the current one, has any loaded
         // ports on it shifted along with it.
         if (vector != null && m_ports.Count > 0) {
           AlignStreamPort(vector3, vector, horizontal, oldvalue);
         }
         vector = vector3;
       }
     }
     else {
       if (count == 2 && m_pPort[0] != null && m_pPort[0].Port.Block.m_nTerminal == 0) {
         Vector vector4 = m_Route[0][count - 1];
         if (horizontal) {
           vector4.m_X = x;
         }
         else {
           vector4.m_Y = y;
         }
         return true;
       }
       for (int i = count - 1; i >= 0; i--) {
         Vector vector5 = m_Route[0][i];
         if (horizontal) {
           if (vector != null && Math.Abs(oldvalue - vector5.m_Y) >= 1E-05) {
             break;
           }
           oldvalue = vector5.m_Y;
           if (vector == null) {
             vector5.m_X = x;
           }
           vector5.m_Y = y;
         }
         else {
           if (vector != null && Math.Abs(oldvalue - vector5.m_X) >= 1E-05) {
             break;
           }
           oldvalue = vector5.m_X;
           if (vector == null) {
             vector5.m_Y = y;
           }
           vector5.m_X = x;
         }
         if (i == 0 && m_pPort[0] != null && m_pPort[0].Port.Block.m_nTerminal > 0) {
           if (horizontal) {
             m_pPort[0].Port.Block.m_by[0] = y;
           }
           else {
             m_pPort[0].Port.Block.m_bx[0] = x;
           }
         }
         if (vector != null && m_ports.Count > 0) {
           AlignStreamPort(vector5, vector, horizontal, oldvalue);
         }
         vector = vector5;
       }
     }
     return true;
   }
   /// <summary>
   /// For every loaded port lying strictly between v and v2 (the product of the offsets is
   /// negative) and on the old line coordinate, the port is moved onto the new line. If the port is
   /// connected, the attached stream's end is dragged along and rerouted. Side is 1 - IOtype, so
   /// IOtype 0 moves the stream's sink end; IOtype -1 asks the stream which side it is.
   /// </summary>
   private void AlignStreamPort(Vector v, Vector v2, bool horizontal, float oldvalue)
   {
     foreach (Port item in m_ports) {
       item.GetLocation(out var bx, out var by);
       if (horizontal) {
         if (!((v.m_X - bx)*(v2.m_X - bx) < 0.0) || !(Math.Abs(by - oldvalue) < 1E-05)) {
           continue;
         }
         item.SetOffset(bx, v.m_Y);
         if (!item.Connected) {
           continue;
         }
         int side = 1 - item.IOtype;
         if (item.IOtype == -1) {
           side = item.ConnectedStream.GetPortSide(item);
         }
         if (side == 0 || side == 1) {
           item.ConnectedStream.GetEndVector(side).m_Y = v.m_Y;
           item.ConnectedStream.UpdateRoute(true);
         }
       }
       else if ((v.m_Y - by)*(v2.m_Y - by) < 0.0 && Math.Abs(bx - oldvalue) < 1E-05) {
         item.SetOffset(v.m_X, by);
         if (!item.Connected) {
           continue;
         }
         int side = 1 - item.IOtype;
         if (item.IOtype == -1) {
           side = item.ConnectedStream.GetPortSide(item);
         }
         if (side == 0 || side == 1) {
           item.ConnectedStream.GetEndVector(side).m_X = v.m_X;
           item.ConnectedStream.UpdateRoute(true);
         }
       }
     }
   }
   /// <summary>
   /// A Tee on side 1 is joined through its "Join" port and on any other side through "Branch". The
   /// XML is refreshed only when this edge or its base edge has a KBase root, and in that case the
   /// tee's owner's XML is refreshed too.
   /// </summary>
   public void ConnectKBase(int side, Block block)
   {
     if (block is Tee) {
       string id = ((side == 1) ? "Join" : "Branch");
       ((Tee)block).Connect(this, id);
     }
     if (m_kbaseroot != null || (m_baseStream != null && m_baseStream.KBaseRoot != null)) {
       UpdateKBaseXml();
       if (block is Tee) {
         ((Tee)block).Owner.UpdateKBaseXml();
       }
     }
   }
   /// <summary>
   /// On a horizontal segment the letter is 'r' unless the neighbour lies to the left ('l'). On a
   /// vertical segment it is 'u' unless the neighbour lies below ('d'). A diagonal segment gives '
   /// ', and coincident points give 'r'.
   /// </summary>
   private char GetPortAttrib(Vector v, Vector v2)
   {
     char c = ' ';
     if (Math.Abs(v.m_Y - v2.m_Y) < 0.0001) {
       c = ((!(v2.m_X < v.m_X)) ? 'r' : 'l');
     }
     else if (Math.Abs(v.m_X - v2.m_X) < 0.0001) {
       c = ((!(v2.m_Y < v.m_Y)) ? 'u' : 'd');
     }
     return c;
   }
   /// <summary>
   /// All texts share one modifier computed at the edge base position. With no texts this does
   /// nothing.
   /// </summary>
   public void SetAnnotations(Pfsenv env)
   {
     if (m_texts.Count != 0) {
       int modifier = GetModifier(env, m_bx[0], m_by[0], false);
       {
         foreach (Text text in m_texts) {
           text.SetModifier(modifier);
         }
         return;
       }
     }
   }

  /// <summary>
  /// Cuts the edge at every connected loaded port. Ports are ordered by PortComparer on their
  /// squared distance from the first route point. A port within 0.01 of the previous one reuses
  /// that port's tee through ConnectToTee; any other port gets a new tee through Split.
  /// </summary>
  public void SplitStream(Flowsheet flowsheet)
  {
    double lastvalue = m_Route[0][0].m_X;
    double lastvalue2 = m_Route[0][0].m_Y;
    var sortlist = new ArrayList();
    for (int i = 0; i < m_ports.Count; i++) {
      Port port = m_ports[i];
      if (port.Connected) {
        port.GetLocation(out var bx, out var by, true);
        portinfo portinfo;
        portinfo = default(portinfo);
        portinfo.port = port;
        portinfo.distance = (bx - lastvalue)*(bx - lastvalue) + (by - lastvalue2)*(by - lastvalue2);
        sortlist.Add(portinfo);
      }
    }
    if (sortlist.Count > 1) {
      sortlist.Sort(new PortComparer());
    }
    Port port3 = null;
    Block block = null;
    char inattr = ' ';
    char outattr = ' ';
    
    for (int j = 0; j < sortlist.Count; j++) {
      Port port2 = ((portinfo)sortlist[j]).port;
      bool sameSpot = false;
      if (j > 0) {
        port2.GetLocation(out var bx, out var by, true);
        port3.GetLocation(out var bx2, out var by2, true);
        if (Math.Abs(bx - bx2) < 0.01 && Math.Abs(by - by2) < 0.01) {
          sameSpot = true;
        }
      }
      if (sameSpot) {
        ConnectToTee(flowsheet, port2, block, inattr, outattr);
        // When the last port shares a tee with the previous one, Split never saw last = true, so
        // this edge is rerouted here instead.
        if (j == sortlist.Count - 1) {
          if (RerouteRequired()) {
            Reroute(flowsheet, -1, true, false);
          }
          else {
            RouteToDvc(flowsheet);
          }
        }
      }
      else {
        port2.ConnectedStream.GetID();
        block = Split(flowsheet, port2, out inattr, out outattr, out var newstream, j == sortlist.Count - 1);
      }
      port3 = port2;
    }
    
    // Segment N (counting from 1) takes its Marked value from the "Marked" XML node with section
    // N. This requires m_kbaseroot whenever split streams exist.
    if (m_splitStreams != null) {
      int section = 0;
      foreach (Stream splitStream in m_splitStreams) {
        section++;
        XmlNode markedNode = m_kbaseroot.SelectSingleNode("Marked[@section='" + section.ToString() + "']");
        if (markedNode != null) {
          splitStream.Marked = markedNode.InnerText;
        }
        if (splitStream.RerouteRequired()) {
          splitStream.Reroute(flowsheet, -1, true, false);
        }
        else {
          splitStream.RouteToDvc(flowsheet);
        }
      }
    }
    // The loaded ports and inlet/outlet lists are cleared, so their connections are now carried by
    // the tees.
    m_ports.Clear();
    m_inletstreams.Clear();
    m_outletstreams.Clear();
  }

  /// <summary>
  /// Inserts a Tee.Dot at the port's world position. The tee sits between this edge and whatever
  /// the edge ended at, and the crossing stream is attached to it. The tee is owned by this edge
  /// and inherits its pipeline or loop. Its in and out ports are the first input and output whose
  /// letters match inattr and outattr; ' ' accepts any letter.
  /// </summary>
  public Block Split(Flowsheet flowsheet, Port strport, out char inattr, out char outattr, out Stream newstream, bool last)
  {
    strport.GetLocation(out var bx, out var by, true);
    flowsheet.Env.WcToDvc(bx, by, out var newx, out var newy);
    Tee tee = (Tee)flowsheet.AddBlock(newx, newy, "Tee.Dot", null, 0, null, bx, by);
    GetOrientation(ref newx, ref newy, out inattr, out outattr, strport.IOtype);
    tee.Owner = this;
    tee.Connect(strport.ConnectedStream, strport.IconPortName);
    tee.Scale = 1f;
    if (m_pipeline != null) {
      tee.SetPipeline(m_pipeline, false);
    }
    else if (m_loop != null) {
      tee.SetLoop(m_loop, false);
    }
    Port port = null;
    Port port2 = null;
    Port port3 = null;
    foreach (Port port4 in tee.Ports) {
      // Ports without a DefaultPort are skipped when the in-side letter is unknown.
      if (port4.DefaultPort == null && inattr == ' ') {
        continue;
      }
      if (port == null && port4.IOtype == 0 && (inattr == ' ' || inattr == port4.Attrib)) {
        port = port4;
        continue;
      }
      if (port2 != null || port4.IOtype != 1) {
        continue;
      }
      if (outattr == ' ' || outattr == port4.Attrib) {
        port2 = port4;
      }
    }
    // The port for the crossing stream must have the inferred IOtype and a letter different from
    // the run's in and out letters. A port whose letter equals the lower-case letter of strport is
    // preferred, and it also takes strport's icon port name.
    int ioType = GetIOtype(strport);
    foreach (Port port5 in tee.Ports) {
      if (port5 != port && port5 != port2 && port5.IOtype == ioType && port5.Attrib != inattr && port5.Attrib != outattr) {
        port3 = port5;
        if (char.ToLower(strport.Attrib) == port5.Attrib) {
          port3.StreamPortName = strport.IconPortName;
          break;
        }
      }
    }
    // The old sink port is saved before this edge is reconnected to the tee input. AddNewStream
    // then runs a new segment from the tee output to that saved port.
    m_pPort[1].Disconnect(flowsheet);
    Port port6 = m_pPort[1].Port;
    Reconnect(1, tee, port);
    // Resets the label offset, because the shortened edge no longer matches the old label
    // position.
    m_labx[0] = (m_laby[0] = 0f);
    if (last && RerouteRequired()) {
      Reroute(flowsheet, -1, true, false);
    }
    else {
      RouteToDvc(flowsheet);
      OptimizeRoute();
    }
    newstream = AddNewStream(flowsheet, tee, port2, port6, this);
    Stream stream = strport.ConnectedStream;
    if (stream != null) {
      ConnectStream(flowsheet, stream, port3, tee);
    }
    AddTee(tee);
    UpdateKBaseXml();
    return tee;
  }

  /// <summary>
  /// Re-snaps tees after editing. With more than one tee, m_tees is reordered by PortComparer on
  /// the negated squared distance from the route start, so the order is the reverse of
  /// SplitStream's key; the first change is recorded in history. The routes are then joined into
  /// one temporary route, and each tee is moved onto the segment that passes through it.
  /// </summary>
  public void RefreshSplits(Pfsenv env)
  {
    bool reordered = false;
    Stream edge;
    if (m_tees.Count > 1) {
      double lastvalue = m_Route[0][0].m_X;
      double lastvalue2 = m_Route[0][0].m_Y;
      var arraylist = new ArrayList();
      for (int i = 0; i < m_tees.Count; i++) {
        float bx = m_tees[i].m_bx[0];
        float by = m_tees[i].m_by[0];
        portinfo portinfo;
        portinfo = default(portinfo);
        portinfo.tee = m_tees[i];
        portinfo.distance = 0.0 - ((bx - lastvalue)*(bx - lastvalue) + (by - lastvalue2)*(by - lastvalue2));
        arraylist.Add(portinfo);
      }
      arraylist.Sort(new PortComparer());
      for (int j = 0; j < arraylist.Count; j++) {
        Tee tee = ((portinfo)arraylist[j]).tee;
        if (tee != m_tees[j]) {
          if (!reordered) {
            m_parent.AddToHistory(HistoryCode.Change, HistorySubcode.ChangeSplitStreams, this);
            reordered = true;
          }
          m_tees[j] = tee;
        }
      }
    }
    // The temporary stream holds the same Vector objects as the real routes, with m_owner set to
    // their owning stream. Interior joins are dropped: the last point of this edge when
    // StraightSplit holds, the first point of each segment, and the last point of every segment
    // but the final one.
    edge = new Stream(false, null);
    int count = m_Route[0].Count;
    if (StraightSplit(count)) {
      count--;
    }
    for (int i = 0; i < count; i++) {
      Vector vector = m_Route[0][i];
      vector.m_owner = this;
      edge.m_Route[0].Add(vector);
    }
    int count2 = m_splitStreams.Count;
    for (int k = 0; k < count2; k++) {
      Stream splitStream = m_splitStreams[k];
      count = splitStream.m_Route[0].Count;
      if (k != count2 - 1) {
        count--;
      }
      for (int l = 1; l < count; l++) {
        Vector vector2 = splitStream.m_Route[0][l];
        vector2.m_owner = splitStream;
        edge.m_Route[0].Add(vector2);
      }
    }
    int teeIndex = 0;
    Tee tee2 = m_tees[teeIndex];
    Stream edge2 = this;
    Stream edge3 = null;
    count = edge.m_Route[0].Count;
    Vector vector3 = null;
    for (int m = 0; m < count; m++) {
      Vector vector4 = edge.m_Route[0][m];
      if (vector3 != null) {
        if (Math.Abs(vector3.m_Y - vector4.m_Y) < 0.001) {
          // A horizontal segment (y within 0.001) contains the tee when the tee is within 0.05 of
          // its y and strictly between its x values.
          if (Math.Abs(tee2.m_by[0] - vector4.m_Y) < 0.05 && (tee2.m_bx[0] - vector4.m_X)*(tee2.m_bx[0] - vector3.m_X) < 0.0) {
            Vector endVector = edge2.GetEndVector(1);
            // The tee is adjusted only when the order changed or the incoming end has drifted more
            // than 0.01 from the tee.
            if (reordered || Math.Abs(endVector.m_X - tee2.m_bx[0]) > 0.01) {
              tee2.m_by[0] = vector4.m_Y;
              endVector.m_X = tee2.m_bx[0];
              endVector.m_Y = tee2.m_by[0];
              // Flow to the right puts the incoming end on the tee's 'l' side and the outgoing
              // segment on its 'r' side. Leftward flow swaps them.
              char port = ((vector4.m_X > vector3.m_X) ? 'l' : 'r');
              tee2.ResetPort(edge2.m_pPort[1], port);
              endVector.m_cPortAttrib = port;
              endVector.ToDvc(m_parent.Env);
              edge3 = m_splitStreams[teeIndex];
              Vector endVector2 = edge3.GetEndVector(0);
              endVector2.m_X = tee2.m_bx[0];
              endVector2.m_Y = tee2.m_by[0];
              port = ((vector4.m_X > vector3.m_X) ? 'r' : 'l');
              tee2.ResetPort(edge3.m_pPort[0], port);
              endVector2.m_cPortAttrib = port;
              endVector2.ToDvc(m_parent.Env);
              // Without a reorder, the walk ends after the first tee it adjusts.
              if (!reordered) {
                break;
              }
            }
            if (teeIndex >= m_tees.Count - 1) {
              break;
            }
            edge2 = m_splitStreams[teeIndex];
            tee2 = m_tees[++teeIndex];
            // Decrementing m re-tests the same segment against the next tee, since several tees
            // can lie on one segment.
            m--;
            continue;
          }
        }
        else if (Math.Abs(tee2.m_bx[0] - vector4.m_X) < 0.05 && (tee2.m_by[0] - vector4.m_Y)*(tee2.m_by[0] - vector3.m_Y) < 0.0) {
          Vector endVector3 = edge2.GetEndVector(1);
          if (reordered || Math.Abs(endVector3.m_Y - tee2.m_by[0]) > 0.01) {
            tee2.m_bx[0] = vector4.m_X;
            endVector3.m_X = tee2.m_bx[0];
            endVector3.m_Y = tee2.m_by[0];
            // Vertical case: flow with increasing y puts the incoming end on 'd' and the outgoing
            // segment on 'u'.
            char port2 = ((vector4.m_Y > vector3.m_Y) ? 'd' : 'u');
            tee2.ResetPort(edge2.m_pPort[1], port2);
            endVector3.m_cPortAttrib = port2;
            endVector3.ToDvc(m_parent.Env);
            edge3 = m_splitStreams[teeIndex];
            Vector endVector4 = edge3.GetEndVector(0);
            endVector4.m_X = tee2.m_bx[0];
            endVector4.m_Y = tee2.m_by[0];
            port2 = ((vector4.m_Y > vector3.m_Y) ? 'u' : 'd');
            tee2.ResetPort(edge3.m_pPort[0], port2);
            endVector4.m_cPortAttrib = port2;
            endVector4.ToDvc(m_parent.Env);
            if (!reordered) {
              break;
            }
          }
          if (teeIndex >= m_tees.Count - 1) {
            break;
          }
          edge2 = m_splitStreams[teeIndex];
          tee2 = m_tees[++teeIndex];
          m--;
          continue;
        }
      }
      vector3 = vector4;
    }
    // Only the temporary list is cleared. The moved Vector objects stay in the real routes, which
    // are then fixed and announced through UpdateStream events.
    edge.m_Route[0].Clear();
    FixRoute(env);
    foreach (Stream splitStream2 in m_splitStreams) {
      splitStream2.FixRoute(env);
      m_parent.FireEvent("UpdateStream", splitStream2.GetID());
    }
    m_parent.FireEvent("UpdateStream", GetID());
  }

  /// <summary>
  /// Attaches a further stream to an existing tee at the same spot. It picks an unconnected port
  /// with the inferred IOtype and a letter not used by the run, preferring one whose letter matches
  /// strport. If none is found, the stream is only rerouted, because ConnectStream skips
  /// reconnecting when the port is null.
  /// </summary>
  private void ConnectToTee(Flowsheet flowsheet, Port strport, Block block, char inattr, char outattr)
  {
    int ioType = GetIOtype(strport);
    Port port = null;
    foreach (Port port2 in block.Ports) {
      if (!port2.Connected && port2.IOtype == ioType && port2.Attrib != inattr && port2.Attrib != outattr) {
        port = port2;
        if (char.ToLower(strport.Attrib) == port2.Attrib) {
          break;
        }
      }
    }
    Stream stream = strport.ConnectedStream;
    if (stream != null) {
      ((Tee)block).Connect(stream, strport.IconPortName);
      ConnectStream(flowsheet, stream, port, block);
    }
  }

  /// <summary>
  /// A bidirectional port (IOtype &lt; 0) is resolved by which end of the attached stream is nearer
  /// in Manhattan distance. Example: port (5,5), stream start (5,6), end (20,5): the start is
  /// nearer (1 vs 15), so the result is 1; if the end were nearer, it would be 0.
  /// </summary>
  private int GetIOtype(Port strport)
  {
    strport.GetLocation(out var bx, out var by, true);
    int iOtype = strport.IOtype;
    Stream stream = strport.ConnectedStream;
    if (stream != null && strport.IOtype < 0) {
      iOtype = 1;
      Vector endVector = stream.GetEndVector(0);
      Vector endVector2 = stream.GetEndVector(1);
      if (Math.Abs(endVector2.m_X - bx) + Math.Abs(endVector2.m_Y - by) < Math.Abs(endVector.m_X - bx) + Math.Abs(endVector.m_Y - by)) {
        endVector = endVector2;
        iOtype = 0;
      }
    }
    return iOtype;
  }

  /// <summary>
  /// Side is 1 - IOtype, so a tee output (1) takes the stream's start and an input takes its end.
  /// If the stream's second point lies behind the chosen port's facing side, the tee modifier is
  /// remapped through Block.ConvCode: row 2 for a left/right conflict, row 3 for up/down.
  /// </summary>
  private void ConnectStream(Flowsheet flowsheet, Stream stream, Port endport, Block block)
  {
    if (endport != null) {
      int side = 1 - endport.IOtype;
      Vector endVector = stream.GetEndVector(side);
      Vector outVector = stream.GetSecondEndVector(side);
      if ((endport.Attrib == 'r' && outVector.m_X < endVector.m_X) || (endport.Attrib == 'l' && outVector.m_X > endVector.m_X)) {
        block.Modifier = Block.ConvCode[2][block.Modifier] - 48;
      }
      else if ((endport.Attrib == 'u' && outVector.m_Y < endVector.m_Y) || (endport.Attrib == 'd' && outVector.m_Y > endVector.m_Y)) {
        block.Modifier = Block.ConvCode[3][block.Modifier] - 48;
      }
      stream.Reconnect(side, block, endport);
    }
    if (stream.RerouteRequired()) {
      stream.Reroute(flowsheet, -1, true, false);
    }
    else {
      stream.RouteToDvc(flowsheet);
    }
  }

  /// <summary>
  /// Builds a two-point stream. The tee port's point goes at index 1 - IOtype and the other port's
  /// point at index IOtype. For a tee output (1), point 0 is the tee and point 1 is the old sink.
  /// </summary>
  private Stream AddNewStream(Flowsheet flowsheet, Block block, Port port, Port connectToPort, Stream splitstream)
  {
    int iOtype = port.IOtype;
    port.GetLocation(out var bx, out var by);
    flowsheet.Env.WcToDvc(bx, by, out var newx, out var newy);
    var array = new Point[2];
    array[1 - iOtype] = new Point(newx, newy);
    connectToPort.GetLocation(out bx, out by);
    flowsheet.Env.WcToDvc(bx, by, out newx, out newy);
    array[iOtype] = new Point(newx, newy);
    Port[] array2 = new Port[2];
    array2[iOtype] = connectToPort;
    array2[1 - iOtype] = port;
    Stream stream = flowsheet.CreateStream(array2, array, null, splitstream, iOtype);
    // The end offset is copied only when the old sink is not a tee; between tees the end stays on
    // the port.
    if (m_sinkOff != null && !(connectToPort.Block is Tee)) {
      Vector endVector = stream.GetEndVector(1);
      endVector.m_X = m_sinkOff.m_X;
      endVector.m_Y = m_sinkOff.m_Y;
    }
    flowsheet.OnAdsAdd = true;
    if (stream.RerouteRequired()) {
      stream.Reroute(flowsheet, -1, true, false);
    }
    else {
      stream.RouteToDvc(flowsheet);
      stream.DefaultLabelLoc(flowsheet.Env, 0);
    }
    return stream;
  }

   /// <summary>
   /// Nothing is written for an empty route. Standalone output wraps the drawing in a Canvas bound
   /// to Attributes; otherwise it is a yy:Stream element.
   /// </summary>
   public override void GenXaml(Pfsenv env, StreamWriter writer, bool bStandAlone, bool bReadOnly, bool bSimplified = false, bool bLabelScale = true)
   {
     if (this.m_Route[0].Count == 0) {
       return;
     }
     if (bSimplified) {
       NoDetail = true;
     }
     if (bStandAlone) {
       writer.Write("<Canvas DataContext=\"{Binding Source={StaticResource Attributes}}\" ");
     }
     else {
       writer.WriteLine("<yy:Stream ID=\"" + this.m_ID + "\" ");
       // Speed is written as flowspeed + 1, and only for property 0, a positive speed and a
       // non-INFORMATION stream. Since SetEdgeType marks every model except PIP_L_PR as
       // INFORMATION, only PIP_L_PR edges can get a Speed.
       if (this.m_property == 0 && this.m_flowspeed > 0 && this.m_nStrClass != (int)StreamClass.INFORMATION) {
         string text = (this.m_flowspeed + 1).ToString();
         writer.WriteLine(" Speed=\"" + text + "\"");
       }
     }
     writer.WriteLine("ToolTip=\"" + ToolTipText(env, -1) + "\">");
     GenXaml2(env, writer, bStandAlone ? 1 : 0, bReadOnly, bSimplified, true);
     if (bStandAlone) {
       writer.WriteLine("</Canvas>");
     }
     else {
       writer.WriteLine("</yy:Stream>");
     }
   }
   /// <summary>
   /// nIndependent 2 also declares the yy namespace, while 1 uses only the presentation namespace.
   /// A transparent 5-wide polyline is drawn under the visible line. InvariantCulture keeps the
   /// decimal point in the thickness value.
   /// </summary>
   public override void GenXaml2(Pfsenv env, StreamWriter writer, int nIndependent, bool bReadOnly, bool bSimplified = false, bool bLabelScale = true)
   {
     if (nIndependent > 0) {
       if (nIndependent == 2) {
         writer.WriteLine("<Canvas xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:yy=\"clr-namespace:PfsCtrl;assembly=PfsCtrl\">");
       }
       else {
         writer.WriteLine("<Canvas xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">");
       }
     }
     string text = "";
     text += GetPoints();
     writer.WriteLine("<Polyline Stroke=\"Transparent\" StrokeThickness=\"5\" Points=\"" + text + "\" />");
     double thickness = 1.0;
     if (m_ModelName == "INS_LT_Proc") {
       thickness = 0.5;
     }
     writer.Write("<Polyline Stroke=\"Black\" StrokeThickness=\"" + thickness.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ");
     if (m_ModelName == "INS_LT_Elec") {
       writer.Write("StrokeDashArray=\"8 5\" ");
     }
     writer.WriteLine("Points=\"" + text + "\" />");
     // INS_LT_Pneu uses marker type 1 and INS_LT_Thcp type 2. An empty marker string writes no
     // Path.
     if (m_ModelName == "INS_LT_Pneu" || m_ModelName == "INS_LT_Thcp") {
       string markers = GetMarkers((m_ModelName == "INS_LT_Pneu") ? 1 : 2);
       if (!string.IsNullOrEmpty(markers)) {
         writer.Write("<Path Stroke=\"Black\" StrokeThickness=\"0.5\" ");
         writer.WriteLine("Data=\"" + markers + "\"/>");
       }
     }
     if (!string.IsNullOrEmpty(Marked)) {
       writer.WriteLine("<yy:Marker ID=\"" + m_ID + "\">");
       writer.WriteLine("<Polyline Stroke=\"" + Marked + "\" StrokeThickness=\"9\" Points=\"" + text + "\" />");
       writer.WriteLine("</yy:Marker>");
     }
     if (m_texts != null) {
       foreach (Text text2 in m_texts) {
         text2.GenXaml(env, writer, nIndependent == 1, bReadOnly, bSimplified, true);
       }
     }
     // Connectors are written only when editable and the route is longer than 10 device units. A
     // port still at (0,0) is first placed on the label anchor.
     if (!bReadOnly && m_streamports.Count > 0 && RouteLength() > 10.0) {
       foreach (Port streamport in m_streamports) {
         streamport.GetLocation(out var bx, out var by);
         if (bx == 0f && by == 0f) {
           bx = m_bx[0] + m_labx[0];
           by = m_by[0] + m_laby[0];
           streamport.SetLocation(bx, by, ' ');
         }
         env.WcToDvc(bx, by, out double newx, out double newy);
         int modifier = GetModifier(env, bx, by);
         writer.WriteLine(GenXamlConnector(streamport.IconPortName, streamport.PortType, streamport.IOtype, modifier, newx, newy));
       }
     }
     GenXaml3(env, writer, nIndependent, bReadOnly, bLabelScale);
   }
   /// <summary>
   /// Manhattan length over the integer device coordinates. This assumes the route has at least one
   /// point.
   /// </summary>
   private int RouteLength()
   {
     int length = 0;
     int count = m_Route[0].Count;
     int lastx = m_Route[0][0].m_nX;
     int lasty = m_Route[0][0].m_nY;
     for (int i = 1; i < count; i++) {
       int nX = m_Route[0][i].m_nX;
       int nY = m_Route[0][i].m_nY;
       length += Math.Abs(nX - lastx) + Math.Abs(nY - lasty);
       lastx = nX;
       lasty = nY;
     }
     return length;
   }
   /// <summary>
   /// Uses route m_nIndex rather than route 0. Each point after the first adds the markers for the
   /// segment from the previous point.
   /// </summary>
   private string GetMarkers(int type)
   {
     string text = "";
     int lastvalue = 0;
     int lastvalue2 = 0;
     int count = 0;
     foreach (Vector item in m_Route[m_nIndex]) {
       if (++count > 1) {
         text += item.GenMarkers(type, lastvalue, lastvalue2);
       }
       lastvalue = item.m_nX;
       lastvalue2 = item.m_nY;
     }
     return text;
   }
   /// <summary>
   /// Called on a segment, this only detaches it and asks for the base edge to be deleted. Called
   /// on the base edge, it unlinks each segment, raises DeleteStream for each segment and
   /// DeleteBlock for each tee, then deletes itself.
   /// </summary>
   public void DeleteAll()
   {
     if (m_baseStream != null) {
       string text = m_baseStream.GetID();
       m_baseStream = null;
       m_parent.FireEvent("DeleteStream", text);
       return;
     }
     if (m_splitStreams != null) {
       foreach (Stream splitStream in m_splitStreams) {
         string text2 = splitStream.GetID();
         splitStream.m_baseStream = null;
         m_parent.FireEvent("DeleteStream", text2);
       }
     }
     if (m_tees != null) {
       foreach (Tee tee in m_tees) {
         m_parent.FireEvent("DeleteBlock", tee.GetID());
       }
     }
     Delete();
   }
   public override string ToolTipText(Pfsenv env, int property = -1)
   {
     // Segments show their base edge's ID, so every part of a split line shows the same tooltip.
     return ((m_baseStream != null) ? m_baseStream.GetID() : m_ID) + " : " + GroupType + " " + GroupID;
   }
   /// <summary>
   /// History is recorded even when no text has the index. Only the first text with a matching
   /// index moves.
   /// </summary>
   public override void MoveLabel(Flowsheet flowsheet, float bx, float by, int index)
   {
     flowsheet.AddToHistory(HistoryCode.Move, HistorySubcode.MoveLabel, this);
     foreach (Text text in m_texts) {
       if (text.Index == index) {
         text.SetLocation(flowsheet, bx, by, false);
         break;
       }
     }
   }
   /// <summary>
   /// Returns true if any existing text has the same kind (diamond or plain) as label, and false
   /// for an empty list.
   /// </summary>
   public bool LabelExist(Text label)
   {
     foreach (Text text in m_texts) {
       if (label.Diamond && text.Diamond) {
         return true;
       }
       if (!label.Diamond && !text.Diamond) {
         return true;
       }
     }
     return false;
   }
   /// <summary>
   /// Once the label position is recomputed, the stream ports follow it to the new anchor.
   /// </summary>
   public override void FixLabelLoc(Pfsenv env)
   {
     base.FixLabelLoc(env);
     UpdatePosition();
     RecalcStreamPorts(env);
   }
   public override void DefaultLabelLoc(Pfsenv env, int index)
   {
     base.DefaultLabelLoc(env, index);
     UpdatePosition();
     RecalcStreamPorts(env);
   }
   /// <summary>
   /// After shifting, the stream ports are placed again at the moved label anchor.
   /// </summary>
   public override void Shift(Flowsheet flowsheet, int x, int y, float fx = float.NaN, float fy = float.NaN)
   {
     base.Shift(flowsheet, x, y, fx, fy);
     RecalcStreamPorts(flowsheet.Env);
   }
 }
}
