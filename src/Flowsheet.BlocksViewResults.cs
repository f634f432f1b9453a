/*
 * Generates the XAML styles for the results legend and the zoom-and-scroll frame, and creates
 * blocks, terminal blocks and their backing Acs records. It also tracks the drawing extents,
 * handles zooming and turns stream results into per-stream animation values. CalcResult scans the
 * streams for the extreme flow, temperature and pressure and sets each stream's m_flowspeed and
 * m_flowconc. CalcResult1 merges the extremes of sub-flowsheets upward, and CalcResult2 recomputes
 * speeds against MaxStreamFlow. GenLegend reads m_maxStream and m_minStream, so it must run after
 * those. AddBlock widens the m_Env bounds and sets m_expanded, which the next Resize reports and
 * clears.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Xml;
using pfsicon;
using AspenTech.Adb.Interfaces;
using AspenTech.Adb.Acs;

namespace pfslib
{
  public partial class Flowsheet : BaseObj
  {
    /// <summary>
    /// Writes a Style keyed "Legend" whose template lists one coloured line for each stream kind
    /// that TallyStreams reports as present. It then adds a line for the largest flow and one for
    /// the smallest flowing stream. Each flag index is also the colour slot that GenLegendLine
    /// looks up in color1 and color2.
    /// </summary>
    private void GenLegend(StreamWriter sw)
    {
      bool[] exist = new bool[7];
      for (int i = 0; i < 7; i++)
        exist[i] = false;
      TallyStreams(ref exist);

      sw.WriteLine("<Style x:Key=\"Legend\" TargetType=\"{x:Type UserControl}\">");
      sw.WriteLine("<Setter Property=\"Template\">");
      sw.WriteLine("<Setter.Value>");
      sw.WriteLine("<ControlTemplate TargetType=\"{x:Type UserControl}\">");
      sw.WriteLine("<StackPanel>");
      sw.WriteLine("<TextBlock Margin=\"0,4\">Legend</TextBlock>");
      sw.WriteLine("<StackPanel Name=\"LegendBox\" Orientation=\"Vertical\">");
      if (exist[0])
        GenLegendLine(sw, 0, "Vapor", 0);
      if (exist[1])
        GenLegendLine(sw, 1, "Liquid", 0);
      if (exist[2])
        GenLegendLine(sw, 2, "Mixed", 0);
      // When m_bHysysFlowsheet is set, slot 3 is labelled Energy and slot 4 is never listed.
      // Otherwise slot 3 is Heat and slot 4 is Work.
      if (m_bHysysFlowsheet)
      {
        if (exist[3])
          GenLegendLine(sw, 3, "Energy", 0);
      }
      else
      {
        if (exist[3])
          GenLegendLine(sw, 3, "Heat", 0);
        if (exist[4])
          GenLegendLine(sw, 4, "Work", 0);
      }
      if (exist[5])
        GenLegendLine(sw, 5, "No Result&#x0a;or Unknown", 0);
      if (exist[6])
        GenLegendLine(sw, 6, "Input Provided", 0);

      // The colour slot is the phase minus one, so phase 1 uses slot 0 (Vapor colours). The fixed
      // speed of 21 equals the top of CalcResult's speed range, flow*20/maxflow+1 with flow equal
      // to maxflow, so the max line animates like the largest stream.
      if (m_maxStream != null)
      {
        int type = m_maxStream.m_phase - 1;
        string format = m_maxStream.LegendFlowFormat(m_maxStreamFlow);
        string unit;
        if (m_bHysysFlowsheet)
          unit = "kg/s";
        else
        {
          // Outside m_bHysysFlowsheet, a phase of 4 (slot 3) is drawn with the slot 6 colours. The
          // unit comes from the stream itself rather than the fixed kg/s.
          if (type == 3)
            type = 6;
          unit = m_maxStream.flowunit;
        }
        // The &#x0a; entity puts the stream ID on a second line inside the XAML attribute. The
        // number format is chosen by LegendFlowFormat for this flow value.
        string text = "Max. " + m_maxStreamFlow.ToString(format) + " " + unit + "&#x0a;(" + m_maxStream.GetID() + ")";
        GenLegendLine(sw, type, text, 21);
      }
      if (m_minStream != null)
      {
        int type = m_minStream.m_phase - 1;
        string format = m_minStream.LegendFlowFormat(m_minStreamFlow);
        string unit;
        if (m_bHysysFlowsheet)
          unit = "kg/s";
        else
        {
          if (type == 3)
            type = 6;
          unit = m_minStream.flowunit;
        }
        string text = "Min. " + m_minStreamFlow.ToString(format) + " " + unit + "&#x0a;(" + m_minStream.GetID() + ")";
        // The min line reuses the stream's own m_flowspeed, so its dash moves at the same rate as
        // that stream on the flowsheet.
        GenLegendLine(sw, type, text, m_minStream.m_flowspeed);
      }

      sw.WriteLine("</StackPanel>");
      sw.WriteLine("</StackPanel>");
      sw.WriteLine("</ControlTemplate>");
      sw.WriteLine("</Setter.Value>");
      sw.WriteLine("</Setter>");
      sw.WriteLine("</Style>");
    }

    /// <summary>
    /// Writes one legend row: a 50-unit polyline stroked with a gradient from color1[type] to
    /// color2[type], followed by the label. A negative type, as a phase of 0 produces, falls back
    /// to slot 5, "No Result or Unknown".
    /// </summary>
    private void GenLegendLine(StreamWriter sw, int type, string text, int speed)
    {
      if (type < 0)
        type = 5;
      sw.WriteLine("<StackPanel Orientation=\"Horizontal\">");
      // With a positive speed the line is dashed, with dash length speed and gap 1. The storyboard
      // then shifts StrokeDashOffset from speed+1 to 0 each second, one full dash period, so the
      // dashes appear to flow. For example, speed 7 gives "7 1" and an offset of 8 to 0. A speed
      // of 0 draws a plain, still line.
      if (speed > 0)
        sw.WriteLine("<Polyline Style=\"{StaticResource StreamNoAnim}\" Points=\"0,8 50,8\" StrokeDashArray=\"" + speed + " 1\">");
      else
        sw.WriteLine("<Polyline Style=\"{StaticResource Stream}\" Points=\"0,8 50,8\">");
      sw.WriteLine("<Polyline.Stroke>");
      sw.WriteLine("<LinearGradientBrush StartPoint=\"0,0\" EndPoint=\"1,1\">");
      sw.WriteLine("<LinearGradientBrush.GradientStops>");
      sw.WriteLine("<GradientStop Color=\"" + color1[type] + "\" Offset=\"0.0\" />");
      sw.WriteLine("<GradientStop Color=\"" + color2[type] + "\" Offset=\"1.0\" />");
      sw.WriteLine("</LinearGradientBrush.GradientStops>");
      sw.WriteLine("</LinearGradientBrush>");
      sw.WriteLine("</Polyline.Stroke>");
      if (speed > 0)
      {
        sw.WriteLine("<Polyline.Triggers>");
        sw.WriteLine("<EventTrigger RoutedEvent=\"Polyline.Loaded\">");
        sw.WriteLine("<EventTrigger.Actions>");
        sw.WriteLine("<BeginStoryboard>");
        sw.WriteLine("<Storyboard>");
        sw.WriteLine("<DoubleAnimation Storyboard.TargetProperty=\"(Polyline.StrokeDashOffset)\" From=\"" + (speed + 1) + "\" To=\"0\" Duration=\"0:0:1\" RepeatBehavior=\"Forever\" />");
        sw.WriteLine("</Storyboard>");
        sw.WriteLine("</BeginStoryboard>");
        sw.WriteLine("</EventTrigger.Actions>");
        sw.WriteLine("</EventTrigger>");
        sw.WriteLine("</Polyline.Triggers>");
      }
      sw.WriteLine("</Polyline>");
      // The text is written into an attribute without escaping, so callers must pass XAML-ready
      // text; the legend lines use the &#x0a; entity for their line breaks.
      sw.WriteLine("<TextBlock Margin=\"5,0,0,0\" Text=\"" + text + "\"/>");
      sw.WriteLine("</StackPanel>");
    }

    /// <summary>
    /// Writes a Style keyed "ScrollFrame" holding a Z toggle, a zoom slider, two scrollbars with
    /// value readouts and two white back panes. All of them except the toggle start hidden.
    /// Checking ZoomTool reveals them, colours the toggle red and puts the ScaledCanvas resource in
    /// its Tag.
    /// </summary>
    private void GenScrollFrame(StreamWriter sw)
    {
      sw.WriteLine("<Style x:Key=\"ScrollFrame\" TargetType=\"{x:Type UserControl}\">");
      sw.WriteLine("<Setter Property=\"Template\">");
      sw.WriteLine("<Setter.Value>");
      sw.WriteLine("<ControlTemplate TargetType=\"{x:Type UserControl}\">");

      // mx becomes the zoom slider maximum and the multiplier for the scroll ranges. Values below
      // 1 become 2 and values above 8 are capped at 8. For example, m_scale 0.03 gives 4, and
      // m_scale 0 (as Resize leaves it) gives 1, which is not clamped.
      float mx = m_Env.m_scale * 100 + 1;
      if (mx < 1f)
        mx = 2f;
      else if (mx > 8f)
        mx = 8f;
      // Each scroll range spans plus or minus half the extent times mx, with a fifth of that half
      // as viewport and large step and a twentieth as small step. For example, m_fullwidth 800 and
      // mx 4 give -1600..1600, a viewport of 320 and a small step of 80.
      int hh = (int)(m_fullwidth / 2 * mx);
      int vv = (int)(m_Env.m_height / 2 * mx);
      int hs = hh / 5;
      int vs = vv / 5;
      int ls = hh / 20;
      int rs = vv / 20;
      sw.WriteLine("<Grid>");
      sw.WriteLine("<Grid.ColumnDefinitions>");
      sw.WriteLine("<ColumnDefinition Width=\"30\" />");
      sw.WriteLine("<ColumnDefinition Width=\"40\" />");
      sw.WriteLine("<ColumnDefinition Width=\"200\" />");
      sw.WriteLine("<ColumnDefinition Width=\"170\" />");
      sw.WriteLine("<ColumnDefinition Width=\"*\" />");
      sw.WriteLine("</Grid.ColumnDefinitions>");
      sw.WriteLine("<Grid.RowDefinitions>");
      sw.WriteLine("<RowDefinition Height=\"30\" />");
      sw.WriteLine("<RowDefinition Height=\"20\" />");
      sw.WriteLine("<RowDefinition Height=\"210\" />");
      sw.WriteLine("<RowDefinition Height=\"*\" />");
      sw.WriteLine("</Grid.RowDefinitions>");

      sw.WriteLine("<UserControl Name=\"Flowsheets\" Style=\"{StaticResource AllFlowsheets}\"/>");
      sw.WriteLine("<Rectangle Name=\"BackPane\" Grid.Row=\"0\" Grid.Column=\"0\" Grid.ColumnSpan=\"4\" Fill=\"White\" Visibility=\"Hidden\"/>");
      sw.WriteLine("<Rectangle Name=\"BackPane2\" Grid.Row=\"1\" Grid.Column=\"0\" Grid.RowSpan=\"2\" Fill=\"White\" Visibility=\"Hidden\"/>");

      sw.WriteLine("<Slider Name=\"ZoomScale\" Style=\"{StaticResource Slider}\" Grid.Row=\"0\" Grid.RowSpan=\"2\" Grid.Column=\"3\" Width=\"150\" Height=\"40\"");
      sw.WriteLine(" Orientation=\"Horizontal\" HorizontalAlignment=\"Left\" VerticalAlignment=\"Top\" SmallChange=\"0.1\" AutoToolTipPlacement=\"TopLeft\" AutoToolTipPrecision=\"2\"");
      // The invariant culture keeps the decimal point a dot in the XAML whatever the machine's
      // locale is.
      sw.WriteLine(" ToolTip=\"Zoom Scale\" Minimum=\"0.5\" Maximum=\"" + mx.ToString(CultureInfo.InvariantCulture) + "\" Value=\"1\" Margin=\"8,4,4,4\" Visibility=\"Hidden\"/>");
      sw.WriteLine("<TextBlock Name=\"XScrollValue\" Grid.Row=\"0\" Grid.Column=\"1\" Text=\"{Binding ElementName=XScroll,Path=Value,StringFormat={}{0:F0}}\"");
      sw.WriteLine(" HorizontalAlignment=\"Center\" VerticalAlignment=\"Top\" FontWeight=\"Bold\" Visibility=\"Hidden\" Background=\"#CCCCFF\" Padding=\"4\" Margin=\"4\"/>");
      sw.WriteLine("<ScrollBar Name=\"XScroll\" Grid.Row=\"0\" Grid.Column=\"2\" Orientation=\"Horizontal\" Width=\"200\" Background=\"#f5f1bf\"");
      sw.WriteLine(" Minimum=\"" + (-hh).ToString() + "\" Maximum=\"" + hh.ToString() + "\" ViewportSize=\"" + hs.ToString() + "\"");
      sw.WriteLine(" LargeChange=\"" + hs.ToString() + "\" SmallChange=\"" + ls.ToString() + "\" Visibility=\"Hidden\">");
      // Rotating each scrollbar by 180 degrees puts its minimum at the right end (horizontal) or
      // bottom end (vertical).
      sw.WriteLine("<ScrollBar.LayoutTransform>");
      sw.WriteLine("<RotateTransform Angle=\"180\" />");
      sw.WriteLine("</ScrollBar.LayoutTransform>");
      sw.WriteLine("</ScrollBar>");
      sw.WriteLine("<TextBlock Name=\"YScrollValue\" Grid.Row=\"1\" Grid.Column=\"0\" Grid.ColumnSpan=\"2\" Text=\"{Binding ElementName=YScroll,Path=Value,StringFormat={}{0:F0}}\"");
      sw.WriteLine(" VerticalAlignment=\"Center\" HorizontalAlignment=\"Left\" FontWeight=\"Bold\" Visibility=\"Hidden\" Background=\"#CCCCFF\" Padding=\"4\" Margin=\"4,0,0,0\"/>");
      sw.WriteLine("<ScrollBar Name=\"YScroll\" Grid.Row=\"2\" Grid.Column=\"0\" Orientation=\"Vertical\" Height=\"200\" Background=\"#f5f1bf\"");
      sw.WriteLine(" Minimum=\"" + (-vv).ToString() + "\" Maximum=\"" + vv.ToString() + "\" ViewportSize=\"" + vs.ToString() + "\"");
      sw.WriteLine(" LargeChange=\"" + vs.ToString() + "\" SmallChange=\"" + rs.ToString() + "\" Visibility=\"Hidden\">");
      sw.WriteLine("<ScrollBar.LayoutTransform>");
      sw.WriteLine("<RotateTransform Angle=\"180\" />");
      sw.WriteLine("</ScrollBar.LayoutTransform>");
      sw.WriteLine("</ScrollBar>");

      sw.WriteLine("<ToggleButton Name=\"ZoomTool\" Grid.Column=\"0\" Grid.Row=\"0\" ToolTip=\"Zoom and Pan Tool\" Margin=\"4\">Z</ToggleButton>");

      sw.WriteLine("</Grid>");
      // Only this trigger makes the zoom controls visible. Unchecking ZoomTool restores the hidden
      // values and the default Tag.
      sw.WriteLine("<ControlTemplate.Triggers>");
      sw.WriteLine("<Trigger SourceName=\"ZoomTool\" Property=\"IsChecked\" Value=\"true\" >");
      sw.WriteLine("<Setter TargetName=\"ZoomTool\" Property=\"Background\" Value=\"Red\" />");
      sw.WriteLine("<Setter TargetName=\"ZoomScale\" Property=\"Visibility\" Value=\"Visible\" />");
      sw.WriteLine("<Setter TargetName=\"XScroll\" Property=\"Visibility\" Value=\"Visible\" />");
      sw.WriteLine("<Setter TargetName=\"YScroll\" Property=\"Visibility\" Value=\"Visible\" />");
      sw.WriteLine("<Setter TargetName=\"XScrollValue\" Property=\"Visibility\" Value=\"Visible\" />");
      sw.WriteLine("<Setter TargetName=\"YScrollValue\" Property=\"Visibility\" Value=\"Visible\" />");
      sw.WriteLine("<Setter TargetName=\"BackPane\" Property=\"Visibility\" Value=\"Visible\" />");
      sw.WriteLine("<Setter TargetName=\"BackPane2\" Property=\"Visibility\" Value=\"Visible\" />");
      sw.WriteLine("<Setter TargetName=\"ZoomTool\" Property=\"Tag\" Value=\"{StaticResource ScaledCanvas}\" />");
      sw.WriteLine("</Trigger>");
      sw.WriteLine("</ControlTemplate.Triggers>");
      sw.WriteLine("</ControlTemplate>");
      sw.WriteLine("</Setter.Value>");
      sw.WriteLine("</Setter>");
      sw.WriteLine("</Style>");
    }

    /// <summary>
    /// Rebuilds the routing mesh. When m_PID is set, the work is delegated to it. Otherwise the
    /// mesh is reset and every object's region is computed before any object is mapped, which
    /// differs from MapToMesh, as that method does not call GetRegion.
    /// </summary>
    public void Draw0()
    {
      if (m_PID != null)
      {
        m_PID.GetRegion(m_Env);
        m_PID.MapToMesh(null);
        return;
      }

      m_Env.MeshInitialize(m_Mesh);
      foreach (Pfsobj obj in m_objects)
      {
        obj.GetRegion(m_Env);
      }

      foreach (Pfsobj obj in m_objects)
      {
        obj.MapToMesh(m_Env, m_Mesh);
      }
    }

    #region graph
    /// <summary>
    /// Add a block to flowsheet
    /// </summary>
    /// <param name="x">screen x</param>
    /// <param name="y">screen y</param>
    /// <param name="iconname">model name and icon name</param>
    /// <param name="modifier">label modifier</param>
    /// <param name="ID">record ID</param>
    public Block AddBlock(int x, int y, string iconname, string adstype, int modifier, string ID = null, float bx = float.NaN, float by = float.NaN)
    {
      // With m_PID set, the call is forwarded without an ID, and bx and by are not passed on.
      if (m_PID != null)
        return m_PID.AddBlock(x, y, iconname, adstype, modifier, null);

      // iconname must read "Model.Icon". With no dot, or a dot in first place, nothing is created
      // and null is returned. For example, "FEED.MATERIAL" gives model FEED and icon MATERIAL.
      int pn = iconname.IndexOf('.');
      if (pn > 0)
      {
        string modelname = iconname.Substring(0, pn);

        Block newBlk;
        // An annotation is named at once from NewBlockName("Anno"). When a database top exists, an
        // AcsAnnotation is registered under that name, and the naming branch below then keeps the
        // name unless an explicit ID is passed.
        if (modelname == "Annotation")
        {
          newBlk = new Annotation(m_bHysysFlowsheet, this);
          newBlk.SetID(NewBlockName("Anno"));
          if (m_adbtop != null)
          {
            AcsAnnotation anno = new AcsAnnotation(AdbTop);
            ((Annotation)newBlk).AcsAnnotation = anno;
            m_acsFlowsheet.AddAnnotation(anno, newBlk.GetID());
          }
        }
        else if (modelname == "Tee" && m_kbase)
          newBlk = new Tee(this);
        else if (m_abe && modelname != "FEED" && modelname != "PROD")
          newBlk = new ABEBlock(false, this);
        else
        newBlk = new Block(m_bHysysFlowsheet, this, m_kbase);

        // The block enters m_objects before it gets its ID, so the name searches in NewBlockName
        // run with it already in the list.
        newBlk.SectionName = Env.m_CurSection;
        m_objects.Add(newBlk);

        // Feed and product terminals get m_nTerminal 1 or 2 and no ID here, even when ID is
        // passed. Under m_bHysysFlowsheet the choice depends on whether the icon part ends in
        // ".Feed".
        if (modelname == "FEED" || modelname == "PROD"
          || (m_bHysysFlowsheet && (modelname == "MaterialStream" || modelname == "EnergyStream")))
        {
          if (m_bHysysFlowsheet)
            newBlk.m_nTerminal = iconname.EndsWith(".Feed") ? 1 : 2;
          else
            newBlk.m_nTerminal = modelname == "FEED" ? 1 : 2;
        }
        else if (ID != null)
          newBlk.SetID(ID);
        else if (!(newBlk is Annotation && m_adbtop != null)) {
          // Blocks without a model are named A<n> and the rest B<n>. Both prefixes share one
          // counter with "Anno".
          string name = newBlk.NoModel ? "A" : "B";
          newBlk.SetID(NewBlockName(name));
        }

        newBlk.m_ModelName = modelname;
        newBlk.m_IconName = iconname.Substring(pn + 1);
        newBlk.m_AdsType = adstype;

        newBlk.Modifier = modifier;

        // In a kbase flowsheet, Tee, FEED and PROD icons use ScaleFactor/3.3, the same reduction
        // AddTerminal applies to Edge terminals. INS_ models also get a new Loop group, which is
        // added to the history before it is attached.
        if (m_kbase)
        {
          if (modelname == "Tee" || modelname == "FEED" || modelname == "PROD")
            newBlk.Scale = (float)m_Env.ScaleFactor / 3.3f;
          else
            newBlk.Scale = (float)m_Env.ScaleFactor;
          if (modelname.StartsWith("INS_"))
          {
            GroupObj loop = CreateGroup("Loop", "", null, false, null);
            AddToHistory(HistoryCode.Add, HistorySubcode.Add, loop);
            newBlk.SetLoop((Loop)loop);
          }
        }

        // Only bx is tested. When it is set, bx and by are taken as world coordinates and x and y
        // are ignored. Otherwise the screen point is snapped into world coordinates.
        if (float.IsNaN(bx))
        {
          float px, py;
          m_Env.SnapToWc(x, y, out px, out py);
          newBlk.SetPosition(px, py);
        }
        else
          newBlk.SetPosition(bx, by);
        newBlk.SetIcon(m_iconlib);

        newBlk.SetLabelPos();

        if (m_kbaseroot != null)
          newBlk.InsertKBaseXml(m_kbaseroot);

        // The bounds only grow here, and y increases upward: the top is compared with m_maxy and
        // the bottom with m_miny. m_expanded makes the next Resize return true. CalcSize is the
        // method that can shrink the bounds again.
        float xl = 0f, xr = 0f, yt = 0f, yb = 0f;
        if (newBlk.GetField(m_Env, ref xl, ref yt, ref xr, ref yb))
        {
          bool changeDimension = false;
          if (xl < m_Env.m_minx)
          {
            m_Env.m_minx = xl;
            changeDimension = true;
          }
          if (xr > m_Env.m_maxx)
          {
            m_Env.m_maxx = xr;
            changeDimension = true;
          }
          if (yt > m_Env.m_maxy)
          {
            m_Env.m_maxy = yt;
            changeDimension = true;
          }
          if (yb < m_Env.m_miny)
          {
            m_Env.m_miny = yb;
            changeDimension = true;
          }
          if (changeDimension)
            m_expanded = true;
        }

        return newBlk;
      }
      return null;
    }

    /// <summary>
    /// creates appropirate AcsBlock type from modelname
    /// </summary>
    /// <param name="modelname"></param>
    /// <param name="adstype"></param>
    /// <returns></returns>
    internal AcsBlock CreateAcsBlock(string modelname, string adstype)
    {
      // Returns null when there is no AdbTop, when the model name is empty, or when no matching
      // class is found. Under m_bHysysFlowsheet with no adstype, only FlashTank and TankOp are
      // mapped.
      if (AdbTop == null)
        return null;

      if (string.IsNullOrEmpty(modelname))
        return null;

      if (m_bHysysFlowsheet && string.IsNullOrEmpty(adstype))
      {
        if (modelname == "FlashTank")
          return new AcsFlash(AdbTop);
        else if (modelname == "TankOp")
          return new AcsTank(AdbTop);
        else
          return null;
      }
      else
      {
        // HEATX is renamed so the class lookup tries AcsAPHeatExchanger first and then
        // AcsHeatExchanger.
        if (modelname == "HEATX")
          modelname = "HeatExchanger";

        // Types are looked up by name in the assembly that defines AcsBlock. The true argument
        // makes the name match ignore case, and CreateInstance returns null when no type has that
        // name.
        Assembly currentAssembly = Assembly.GetAssembly(typeof(AcsBlock));

        AcsBlock newacsblock;
        if (!string.IsNullOrEmpty(adstype))
          newacsblock = (AcsBlock)currentAssembly.CreateInstance("AspenTech.Adb.Acs." + adstype, true);
        else
        {
          newacsblock = (AcsBlock)currentAssembly.CreateInstance("AspenTech.Adb.Acs.AcsAP" + modelname, true);
          if (newacsblock == null)
            newacsblock = (AcsBlock)currentAssembly.CreateInstance("AspenTech.Adb.Acs.Acs" + modelname, true);
        }

        if (newacsblock != null)
        {
          // A created block is tied to AdbTop and given a new record of the type named by its
          // ClassGuid.
          newacsblock.Top = AdbTop;
          newacsblock.Record = AdbTop.CreateRecord(newacsblock.ClassGuid);
          return newacsblock as AcsBlock;
        }
        else
          return null;
      }
    }

    /// <summary>
    /// Creates the database stream object. This happens only when m_bHysysFlowsheet is clear, by
    /// instantiating AcsAP&lt;model&gt;Stream, where &lt;model&gt; is the given name, from the same
    /// assembly. In every other case it returns null.
    /// </summary>
    internal AcsStream CreateAcsStream(string modelname)
    {
      if (AdbTop == null)
        return null;

      if (!m_bHysysFlowsheet)
      {
        Assembly currentAssembly = Assembly.GetAssembly(typeof(AcsBlock));

        AcsStream newStream;
        newStream = (AcsStream)currentAssembly.CreateInstance("AspenTech.Adb.Acs.AcsAP" + modelname + "Stream", true);

        if (newStream != null)
        {
          newStream.Top = AdbTop;
          newStream.Record = AdbTop.CreateRecord(newStream.ClassGuid);
          return newStream as AcsStream;
        }
      }

      return null;
    }

    /// <summary>
    /// The counter only moves forward, and names held by live or deleted blocks are skipped. For
    /// example, with the counter at 2 and B3 deleted, NewBlockName("B") tries B3 and returns B4.
    /// </summary>
    public string NewBlockName(string prefix)
    {
      string seqkey;
      do
      {
        seqkey = prefix + (++m_blockSequence).ToString();
      } while (SearchBlock(seqkey, Pfsobj.BLOCK) != null || SearchDeleted(seqkey, Pfsobj.BLOCK) != null); // redo while the ID has been already used or deleted.
      return seqkey;
    }
    /// <summary>
    /// Works like NewBlockName, with the fixed prefix S and a separate counter, m_streamSequence.
    /// </summary>
    public string NewStreamName()
    {
      string seqkey;
      do
      {
        seqkey = "S" + (++m_streamSequence).ToString();
      } while (SearchBlock(seqkey, Pfsobj.STREAM) != null || SearchDeleted(seqkey, Pfsobj.STREAM) != null); // redo while the ID has been already used or deleted.
      return seqkey;
    }

    /// <summary>
    /// Creates the FEED and PROD terminal blocks for a stream. Bit 1 of m_nTerminal asks for a feed
    /// at the start of the route and bit 2 for a product at its end. Each terminal is placed next
    /// to its route end, given a model and icon unless bHysys is set, and connected to the stream
    /// through a new StrConn.
    /// </summary>
    internal void AddTerminal(Stream stream, XmlNode root = null, bool bHysys = false)
    {
      for (int i = 1; i <= 2; i++)
      {
        if ((stream.m_nTerminal & i) != 0)
        {
          string modelname = i == 1 ? "FEED" : "PROD";

          Block newblk = new Block(m_bHysysFlowsheet, this, KBaseFlowsheet);
          
          newblk.m_StreamType = stream.m_ModelName; // to distinguish material, energy, signal and mix
          m_objects.Add(newblk);
          newblk.m_nTerminal = i;
          // A terminal takes the stream's ID. When the stream has both terminals, or is an Edge,
          // "f" or "p" is appended so the two differ, for example S5f and S5p.
          newblk.SetID(stream.GetID());

          if (stream.m_nTerminal == (int)StreamTerminal.BOTH || stream is Edge)
          {
            string n = i == 1 ? "f" : "p";
            newblk.SetID(newblk.GetID() + n);
            if (stream is Edge)
              newblk.Scale = (float)m_Env.ScaleFactor / 3.3f;
          }
          // For a single terminal outside m_bHysysFlowsheet, TerminalSection gets 1 for a feed and
          // 0 for a product.
          if (!m_bHysysFlowsheet && stream.m_nTerminal != (int)StreamTerminal.BOTH)
            newblk.m_SectionName = stream.TerminalSection(Env, 2 - stream.m_nTerminal);

          // With bHysys set, the terminal loads from the database or from the XML root. Without a
          // database or a root, it is left unloaded.
          if (bHysys)
          {
            if (m_adbtop != null)
            {
              if (root == null)
                newblk.LoadHysysFromAdb(this, stream.AcsStream.PfsStream);
              else
                newblk.LoadHysys2(root, this, stream.AcsStream.PfsStream);
            }
            else if (root != null)
              newblk.LoadHysys2(root, this);
          }
          else
          {
            // The else pairs with the inner if. Outside m_bHysysFlowsheet the model stays FEED or
            // PROD, and m_nStrClass 1 and 2 choose the HEAT and WORK icons.
            if (m_bHysysFlowsheet)
              if(stream.m_nStrClass == 1)
                modelname = "EnergyStream";
              else
                modelname = "MaterialStream";
            newblk.m_ModelName = modelname;

            if(m_bHysysFlowsheet)
              newblk.m_IconName = (i == 1 ? "Feed" : "Product");
            else if (stream.m_nStrClass == 1)
              newblk.m_IconName = "HEAT";
            else if (stream.m_nStrClass == 2)
              newblk.m_IconName = "WORK";
            else newblk.m_IconName = "MATERIAL";
          }

          // Position is skipped only for bHysys terminals of a single-ended stream. v0 is the
          // route end and v1 its neighbour, taken from the first two points for a feed and the
          // last two for a product. An empty route leaves the block at (0,0) plus any offset.
          if (!bHysys || stream.m_nTerminal == (int)StreamTerminal.BOTH)
          {
            Vector v0 = null, v1 = null;

            if (i == 1)
            {
              if (stream.m_Route[0].Count > 0)
                v0 = (Vector)stream.m_Route[0][0];
              if (stream.m_Route[0].Count > 1)
                v1 = (Vector)stream.m_Route[0][1];
            }
            else
            {
              if (stream.m_Route[0].Count > 0)
                v0 = (Vector)stream.m_Route[0][stream.m_Route[0].Count - 1];
              if (stream.m_Route[0].Count > 1)
                v1 = (Vector)stream.m_Route[0][stream.m_Route[0].Count - 2];
            }

            float newx = 0.0f, newy = 0.0f;
            if (v0 != null)
            {
              newx = v0.m_X;
              newy = v0.m_Y;
            }
            float offx = 0.0f, offy = 0.0f;
            if (v1 != null)
            {
              // A segment counts as horizontal when its y values differ by less than 1e-5.
              if (Math.Abs(v0.m_Y - v1.m_Y) < 0.00001)
              {
                // The block sits 0.2 beyond the route end, on the side away from the route. For
                // example, a feed routed from (0,0) to (5,0) lands at (-0.2,0) with its modifier
                // unchanged. Modifiers 3 to 5 turn the icon when the route leaves leftward or
                // vertically.
                if ((i == 1 && v1.m_X < v0.m_X) || (i == 2 && v1.m_X > v0.m_X))
                {
                  newblk.m_modifier = 5; // bottom from left to right
                  offx = i == 1 ? 0.2f : -0.2f;
                }
                else
                  offx = i == 1 ? -0.2f : 0.2f;
              }
              else if ((i == 1 && v1.m_Y > v0.m_Y) || (i == 2 && v1.m_Y < v0.m_Y))
              {
                newblk.m_modifier = 3; // right, from top to bottom
                offy = i == 1 ? -0.2f : 0.2f;
              }
              else
              {
                newblk.m_modifier = 4; // top, from bottom to top
                offy = i == 1 ? 0.2f : -0.2f;
              }
            }
            newblk.SetPosition(newx + offx, newy + offy);
            if (!bHysys)
              newblk.SetIcon(m_iconlib);
          }
          // Port index 0 is the feed end and 1 the product end. On a two-port terminal the feed
          // connects to Ports[1] and the product to Ports[0]. With an XML root the link goes
          // through ConnectTerminalPort instead of Connect.
          stream.m_pPort[i - 1] = new StrConn(stream, i - 1);

          if (newblk.Ports.Count == 1)
          {
            if (root != null)
              stream.ConnectTerminalPort(i - 1, newblk.Ports[0]);
            else
              stream.m_pPort[i - 1].Connect((Port)newblk.Ports[0], -1);
          }
          else if (newblk.Ports.Count == 2)
          {
            if (root != null)
              stream.ConnectTerminalPort(i - 1, newblk.Ports[2 - i]);
            else
              stream.m_pPort[i - 1].Connect((Port)newblk.Ports[2 - i], -1);
          }
        }
      }
    }
    #endregion

    /// <summary>
    /// m_fullwidth is updated on every call. A size change resets m_scale to 0 and re-runs
    /// SetWindow. The method returns true when the size changed or when AddBlock widened the bounds
    /// since the last call, and it clears that pending flag.
    /// </summary>
    public bool Resize(int width, int height)
    {
      bool changed = false;
      m_fullwidth = width;
      if (m_Env.m_width != width || m_Env.m_height != height)
      {
        changed = true;
        m_Env.m_width = width;
        m_Env.m_height = height;
        m_Env.m_scale = 0f;
        m_Env.SetWindow();
      }
      if (m_expanded)
      {
        changed = true;
        m_expanded = false;
      }
      return changed;
    }

    public void GetSize(out int width, out int height)
    {
      width = m_Env.m_width;
      height = m_Env.m_height;
    }

    /// <summary>
    /// Recomputes the bounds as the union of every object's field. The running bounds start at plus
    /// and minus 1e30 and are passed by ref. In a kbase flowsheet with a drawing, anyValid is
    /// replaced by the drawing's result, so the bounds are applied only when the drawing reports a
    /// field.
    /// </summary>
    public bool CalcSize()
    {
      // we need to calculate topology only after all blocks coordinates are assigned.

      bool changed = false;
      float newminx = 1e+30f, newminy = 1e+30f;
      float newmaxx = -1e+30f, newmaxy = -1e+30f;
      bool anyValid = false;
      foreach (Pfsobj blk in m_objects)
      {
        float xl = newminx, xr = newmaxx, yt = newmaxy, yb = newminy;
        if (blk.GetField(m_Env, ref xl, ref yt, ref xr, ref yb))
        {
          anyValid = true;
          if (xl < newminx)
            newminx = xl;
          if (xr > newmaxx)
            newmaxx = xr;
          if (yt > newmaxy)
            newmaxy = yt;
          if (yb < newminy)
            newminy = yb;
        }
      }
      if (m_kbase && m_drawing != null)
        anyValid = m_drawing.GetField(m_Env, ref newminx, ref newmaxy, ref newmaxx, ref newminy);

      // A bound moving by more than 1e-5 counts as a change. Unlike AddBlock, this can shrink the
      // extents, and CalcCoefficient is re-run with the new bounds.
      if (anyValid)
      {
        if (Math.Abs(newminx - m_Env.m_minx) > 0.00001)
          changed = true;
        if (Math.Abs(newmaxx - m_Env.m_maxx) > 0.00001)
          changed = true;
        if (Math.Abs(newminy - m_Env.m_miny) > 0.00001)
          changed = true;
        if (Math.Abs(newmaxy - m_Env.m_maxy) > 0.00001)
          changed = true;

        m_Env.m_minx = newminx;
        m_Env.m_miny = newminy;
        m_Env.m_maxx = newmaxx;
        m_Env.m_maxy = newmaxy;
        m_Env.CalcCoefficient();
      }
      return changed;
    }

    /// <summary>
    /// Type 1 zooms in and type 2 zooms out. Type 3 refits but always returns false, while type 4
    /// also recalculates the objects and reports the change, which is always true with m_PID set.
    /// Other values do nothing.
    /// </summary>
    public bool ZoomView(int type)
    {
      bool changed = false;
      switch (type)
      {
        case 1: // zoom in
          m_Env.ZoomIn();
          break;
        case 2: // zoom out
          m_Env.ZoomOut();
          break;
        case 3: // zoom full ( fit )
          CalcSize();
          m_Env.ZoomFull();
          break;
        case 4:
          if (m_PID != null)
          {
            m_PID.CalcSize(true);
            changed = true;
          }
          else
            changed = CalcSize();
          m_Env.ZoomFull();
          RecalcObjects();
          break;
      }
      return changed;
    }

    public float ZoomScale(float xl, float xr, float yt, float yb)
    {
      return m_Env.ZoomScale(xl, yt, xr, yb);
    }

    public void ZoomInto(int type, int x, int y)
    {
      m_Env.ZoomInto(type, x, y);
    }

    /// <summary>
    /// Rebuilds the mesh from every object except exclude, using the regions already computed, for
    /// example by Draw0.
    /// </summary>
    public void MapToMesh(Pfsobj exclude)
    {
      if (m_PID != null)
      {
        m_PID.MapToMesh(exclude);
        return;
      }

      m_Env.MeshInitialize(m_Mesh);
      foreach (Pfsobj obj in m_objects)
      {
        if (obj != exclude)
          obj.MapToMesh(m_Env, m_Mesh);
      }
    }

    /// <summary>
    /// compo 0 selects total flow, and n selects m_flowrate[n-1]. The max starts at 0 and the min
    /// takes only positive flows. Temperatures and pressures of 0 are skipped, and only the total
    /// view scans them or stores any extremes, so the legend keeps the total-flow values while a
    /// component is shown.
    /// </summary>
    public void CalcResult(int compo)
    {
      CurrentComponent = compo;
      double maxflow = 0;
      double minflow = 1e+30;
      Stream maxstream = null;
      Stream minstream = null;
      double maxtemperature = -1e+30;
      double mintemperature = 1e+30;
      double maxpressure = 0;
      double minpressure = 1e+30;
      foreach (Pfsobj obj in m_objects)
      {
        if (obj is Stream)
        {
          Stream stream = obj as Stream;

          if (stream.m_flowrate != null)
          {
            double flow = (compo == 0 ? stream.m_totalFlow : stream.m_flowrate[compo - 1]);
            if (flow > maxflow)
            {
              maxflow = flow;
              maxstream = stream;
            }
            // The legend's min line is the smallest flowing stream.
            if (flow > 0 && flow < minflow)
            {
              minflow = flow;
              minstream = stream;
            }
          }

          if (compo == 0 && stream.m_temperature != 0)
          {
            if (stream.m_temperature > maxtemperature)
              maxtemperature = stream.m_temperature;
            if (stream.m_temperature < mintemperature)
              mintemperature = stream.m_temperature;
          }

          if (compo == 0 && stream.m_pressure != 0)
          {
            if (stream.m_pressure > maxpressure)
              maxpressure = stream.m_pressure;
            if (stream.m_pressure < minpressure)
              minpressure = stream.m_pressure;
          }
        }
      }
      if (compo == 0)
      {
        m_maxStreamFlow = maxflow;
        m_maxStream = maxstream;
        m_minStreamFlow = minflow;
        m_minStream = minstream;
        m_maxTemperature = maxtemperature;
        m_minTemperature = mintemperature;
        m_maxPressure = maxpressure;
        m_minPressure = minpressure;
      }
      foreach (Pfsobj obj in m_objects)
      {
        if (obj is Stream)
        {
          Stream stream = obj as Stream;

          int speed = 0;
          int concentration = 7; // 100 / 10 + 2
          if (stream.m_flowrate != null)
          {
            double flow = (compo == 0 ? stream.m_totalFlow : stream.m_flowrate[compo - 1]);
            // Speed runs from 1 to 21. For example, maxflow 100 and flow 30 give (int)6 + 1 = 7. A
            // positive flow guarantees a positive maxflow, so the division is by a nonzero value.
            if (flow > 0)
              speed = (int)(flow * 20 / maxflow) + 1;
            // The share is taken of the stream's own component flows: backup results hold mole
            // flows there while m_totalFlow is the mass flow.
            double total = System.Linq.Enumerable.Sum(stream.m_flowrate);
            // Concentration maps the component's share from 100% to 0% onto 2 to 12. For example,
            // 3 of 10 gives 12 - 3 = 9, and the default of 7 matches 50%. Streams without results
            // get speed 5 in the total view and 0 in a component view.
            if (compo > 0 && total > 0)
              concentration = 12 - (int)(stream.m_flowrate[compo - 1] * 10 / total);
          }
          else if (compo == 0)
            speed = 5;

          stream.m_flowspeed = speed;
          stream.m_flowconc = concentration;
        }
      }
      // Each sub-flowsheet scales its speeds against its own maximum here. CalcResult2 rescales
      // them later against MaxStreamFlow.
      foreach (Flowsheet flowsheet in m_subflowsheets)
      {
        flowsheet.CalcResult(compo);
      }
    }
    /// <summary>
    /// Merges extremes bottom-up. Each child is merged first, so it holds its subtree's values, and
    /// then the parent keeps the larger maxima and the smaller minima. The parent's own values must
    /// already have been set by CalcResult(0).
    /// </summary>
    public void CalcResult1()
    {
      foreach (Flowsheet flowsheet in m_subflowsheets)
      {
        flowsheet.CalcResult1();
        if (flowsheet.m_maxStreamFlow > m_maxStreamFlow)
        {
          m_maxStreamFlow = flowsheet.m_maxStreamFlow;
          m_maxStream = flowsheet.m_maxStream;
        }
        if (flowsheet.m_minStreamFlow < m_minStreamFlow)
        {
          m_minStreamFlow = flowsheet.m_minStreamFlow;
          m_minStream = flowsheet.m_minStream;
        }
        if (flowsheet.m_maxTemperature > m_maxTemperature)
          m_maxTemperature = flowsheet.m_maxTemperature;
        if (flowsheet.m_minTemperature < m_minTemperature)
          m_minTemperature = flowsheet.m_minTemperature;
        if (flowsheet.m_maxPressure > m_maxPressure)
          m_maxPressure = flowsheet.m_maxPressure;
        if (flowsheet.m_minPressure < m_minPressure)
          m_minPressure = flowsheet.m_minPressure;
      }
    }

    /// <summary>
    /// Repeats the speed and concentration step of CalcResult against MaxStreamFlow, so speeds
    /// compare across all flowsheets. When that maximum is 0, every stream is treated as having no
    /// results.
    /// </summary>
    public void CalcResult2(int compo)
    {
      double maxflow = MaxStreamFlow;
      foreach (Pfsobj obj in m_objects)
      {
        if (obj is Stream)
        {
          Stream stream = obj as Stream;

          int speed = 0;
          int concentration = 7; // 100 / 10 + 2
          if (maxflow > 0 && stream.m_flowrate != null)
          {
            double flow = (compo == 0 ? stream.m_totalFlow : stream.m_flowrate[compo - 1]);
            if (flow > 0)
              speed = (int)(flow * 20 / maxflow) + 1;
            // The share is taken of the stream's own component flows: backup results hold mole
            // flows there while m_totalFlow is the mass flow.
            double total = System.Linq.Enumerable.Sum(stream.m_flowrate);
            if (compo > 0 && total > 0)
              concentration = 12 - (int)(stream.m_flowrate[compo - 1] * 10 / total);
          }
          else if (compo == 0)
            speed = 5;

          stream.m_flowspeed = speed;
          stream.m_flowconc = concentration;
        }
      }
      foreach (Flowsheet flowsheet in m_subflowsheets)
      {
        flowsheet.CalcResult2(compo);
      }
    }
  }
}
