/*
 * Exercises a knowledge-base drawing the way the host program drives one. Each helper resets the
 * static Pipeline and Loop state, takes a Flowsheet with its icon library from Host, and then
 * starts an empty drawing or loads tests/data/kbase.xml. Blocks and streams are placed, recorded
 * with AddToHistory, and redrawn by calling GenXaml, so the flowsheet's state after each step
 * matches what the host would see. The tests read back the saved layout from Host.Saved, the XAML
 * of the sheet and of its drawing layer, the host's own XmlDocument after Undo, Redo and external
 * commands, and the strings raised through FlowsheetEvent.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using pfslib;
using Xunit;
using Stream = pfslib.Stream;

/// <summary>
/// Knowledge-base drawings: a new document from the embedded default, edits written into it,
/// its change events recorded for undo, saved and loaded back.
/// </summary>
public class KBaseTests
{
    /// <summary>
    /// The 2000/10 schema-instance namespace that the saved documents use for the type attribute of
    /// Object elements; GetAttribute and the xsi prefix in Ns match only this URI.
    /// </summary>
    const string Xsi = "http://www.w3.org/2000/10/XMLSchema-instance";

    /// <summary>
    /// The sheet's XAML as text. Disposing the writer flushes it into the MemoryStream, and ToArray
    /// still works once the stream is closed. Callers also use it only for its side effect of
    /// redrawing the sheet.
    /// </summary>
    static string Xaml(Flowsheet fs)
    {
        var ms = new MemoryStream();
        using (var sw = new StreamWriter(ms))
            fs.GenXaml(sw, false, false, null);
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Only the drawing layer (texts, lines, shapes and composites), written with the sheet's Env.
    /// </summary>
    static string DrawingXaml(Flowsheet fs)
    {
        var ms = new MemoryStream();
        using (var sw = new StreamWriter(ms))
            fs.Drawing.GenXaml(sw, fs.Env, false);
        return Encoding.UTF8.GetString(ms.ToArray());
    }


    /// <summary>
    /// Finds an Object element directly under root by its objID, or returns null when there is
    /// none.
    /// </summary>
    static XmlElement Obj(XmlNode root, string id)
    {
        return (XmlElement)root.SelectSingleNode("Object[@objID='" + id + "']");
    }

    /// <summary>Draws a stream between two ports as the host does: create, route, record.</summary>
    static Stream Connect(Flowsheet fs, Port from, Port to, string icon)
    {
        // Both ports are passed as the stream's two ends. The name arguments stay null, so the
        // flowsheet picks the stream's ID.
        Stream s = fs.CreateStream(new[] { from, to }, null, icon, null);
        // A stream that needs a new route is rerouted in full; otherwise it is routed to its
        // devices and given a default label place.
        if (s.RerouteRequired())
            s.Reroute(fs, -1, true, false);
        else
        {
            s.RouteToDvc(fs);
            s.DefaultLabelLoc(fs.Env, 0);
        }
        // Recording the add is what lets Undo and Redo reverse it later.
        fs.AddToHistory(HistoryCode.Add, HistorySubcode.Add, s);
        Xaml(fs);
        return s;
    }

    static Block Place(Flowsheet fs, int x, int y, string icon)
    {
        // The block is added at (x, y) with the named icon, then recorded and redrawn in the same
        // order Connect uses.
        Block b = fs.AddBlock(x, y, icon, null, 0);
        fs.AddToHistory(HistoryCode.Add, HistorySubcode.Add, b);
        Xaml(fs);
        return b;
    }

    /// <summary>A new empty drawing as the host starts one, drawn once.</summary>
    static Flowsheet NewDrawing()
    {
        // Pipeline and Loop keep static state, so each test clears it before building a sheet.
        Pipeline.Reset();
        Loop.Reset();
        var fs = Host.NewFlowsheet();
        // The flag is set before the first draw, so that draw already treats the sheet as a
        // knowledge-base drawing.
        fs.KBaseFlowsheet = true;
        Xaml(fs);
        return fs;
    }

    /// <summary>Loads tests/data/kbase.xml as the host does; the document stays the host's.</summary>
    static Flowsheet LoadSample(out XmlDocument doc, System.Action<XmlElement> edit = null)
    {
        Pipeline.Reset();
        Loop.Reset();
        var fs = Host.NewFlowsheet();
        doc = new XmlDocument();
        doc.Load(Host.Data("kbase.xml"));
        // The optional edit changes the sample before LoadKBaseXml reads it, for example by giving
        // X1 a second group.
        edit?.Invoke(doc.DocumentElement);
        // The caller keeps doc. Later edits to it reach the model, and undo writes back into it.
        fs.LoadKBaseXml(doc.DocumentElement);
        fs.Draw0();
        Xaml(fs);
        return fs;
    }

    [Fact]
    public void NewDrawingIsSavedAndLoadedBack()
    {
        var fs = NewDrawing();
        // Stores the viewport's top, which the saved Size element must reproduce.
        fs.Env.GetViewport(out _, out float top, out _, out _, out _);
        Block pump = Place(fs, 200, 350, "EQP_Pump.BLOCK");
        Block vessel = Place(fs, 700, 350, "EQP_Vessel.BLOCK");
        var main = (Edge)Connect(fs, pump.SearchPort("Outlet1"), vessel.SearchPort("Inlet1"), "KBase.PIP_L_PR");
        Block valve = Place(fs, 450, 600, "PIP_Valve.BLOCK");
        // The drawn stream offers a port named Branch. A second stream is started there and then
        // split off with main.Split.
        Port branch = main.StreamPorts.First(p => p.IconPortName == "Branch");
        Connect(fs, branch, valve.SearchPort("Inlet1"), "KBase.PIP_L_PR");
        // Splitting the main line at its branch port makes a Tee block.
        Block tee = main.Split(fs, branch, out _, out _, out _, true);
        fs.Drawing.AddText(fs.Drawing.TextCounter, 300, 100).ChangeText("Hello");
        Assert.Contains(">Hello<", DrawingXaml(fs));

        // Saved goes through a temporary file, so this is the text SaveXml actually writes.
        XmlElement root = Host.Saved(fs).DocumentElement;
        Assert.Equal("Flowsheet", root.Name);
        Assert.Equal("PIDEditorV1", root.SelectSingleNode("View/@implementer").Value);
        Assert.Equal(top, double.Parse(root.SelectSingleNode("Size/@top").Value, System.Globalization.CultureInfo.InvariantCulture), 3);
        Assert.Equal("Node", Obj(root, pump.GetID()).GetAttribute("type", Xsi));
        XmlElement s1 = Obj(root, main.GetID());
        Assert.Equal("Edge", s1.GetAttribute("type", Xsi));
        // A connection names its port as the block ID, a dot, and the port name, for example pump
        // ID + ".Outlet1".
        Assert.Equal(pump.GetID() + ".Outlet1", s1.SelectSingleNode("Sources/Conn/@port").Value);
        Assert.Equal("Branch", s1.SelectSingleNode("Ports/Port/@objID").Value);
        string pipeline = s1.SelectSingleNode("Group[@groupType='Pipeline']/@groupID").Value;
        Assert.Equal("GroupType", Obj(root, pipeline).GetAttribute("type", Xsi));
        // The branch stream has no known ID, so it is found by its source connection, which names
        // main's Branch port.
        XmlElement s2 = (XmlElement)root.SelectSingleNode("Object[Sources/Conn/@port='" + main.GetID() + ".Branch']");
        Assert.Equal(valve.GetID() + ".Inlet1", s2.SelectSingleNode("Destinations/Conn/@port").Value);
        // The tee is no object of its own: the edge's Ports and the branch's source name it.
        Assert.Null(Obj(root, tee.GetID()));
        Assert.Equal("Hello", root.SelectSingleNode("Object[@xsi:type='Text']/Contents", Ns(root)).InnerText);

        // Loaded back, the drawing has the same objects, the tee where it was, and saves the same.
        string saved = root.OuterXml;
        var fs2 = Host.NewFlowsheet();
        fs2.LoadKBaseXml(root);
        fs2.Draw0();
        Assert.Equal(saved, Host.Saved(fs2).DocumentElement.OuterXml);
        Block tee2 = fs2.SearchBlock(tee.GetID(), Pfsobj.BLOCK);
        Assert.IsType<Tee>(tee2);
        Assert.Equal(tee.m_bx[0], tee2.m_bx[0], 3);
        Assert.Equal(tee.m_by[0], tee2.m_by[0], 3);
        string xaml = Xaml(fs2);
        Assert.Contains("<yy:Group type=\"Pipeline\" ID=\"" + pipeline + "\">", xaml);
        Assert.Contains("<yy:Tee ID=\"" + tee.GetID() + "\"", xaml);
        Assert.Contains(">Hello<", DrawingXaml(fs2));
    }

    /// <summary>
    /// XPath needs the xsi prefix bound explicitly, because an XmlNamespaceManager starts with no
    /// prefix for that URI.
    /// </summary>
    static XmlNamespaceManager Ns(XmlNode root)
    {
        var ns = new XmlNamespaceManager(root.OwnerDocument.NameTable);
        ns.AddNamespace("xsi", Xsi);
        return ns;
    }

    [Fact]
    public void LoadShowsEveryKindOfObject()
    {
        var fs = LoadSample(out XmlDocument doc);
        Assert.Equal("PIDEditorV1", doc.DocumentElement.SelectSingleNode("View/@implementer").Value);
        // The sample's view scale is read as Env.ScaleFactor 2.
        Assert.Equal(2.0, fs.Env.ScaleFactor);
        Assert.Equal("L-100", ((Pipeline)fs.SearchObject("1", Pfsobj.OBJCLASS_PIPELINE)).Description);
        Assert.Equal("4", fs.SearchBlock("X1", Pfsobj.BLOCK).GroupID);

        // The branch on S1's port split S1 at a new tee; both halves and the branch are in the
        // pipeline, the valve in its loop.
        var x = System.Xml.Linq.XElement.Parse(Xaml(fs));
        System.Xml.Linq.XNamespace yy = "clr-namespace:PfsCtrl;assembly=PfsCtrl";
        var pipe = x.Elements(yy + "Group").Single(g => (string)g.Attribute("type") == "Pipeline");
        Assert.Equal(new[] { "S1", "S2", "S3" }, pipe.Elements(yy + "Stream").Select(e => (string)e.Attribute("ID")).OrderBy(s => s));
        Assert.Single(pipe.Elements(yy + "Tee"));
        var loop = x.Elements(yy + "Group").Single(g => (string)g.Attribute("type") == "Loop");
        Assert.Equal("X1", (string)loop.Element(yy + "Block").Attribute("ID"));
        Assert.Equal(new[] { "P1", "V1" }, x.Elements(yy + "Block").Select(e => (string)e.Attribute("ID")).OrderBy(s => s));
        // Group members are written only inside their group.
        Assert.Empty(x.Elements(yy + "Stream"));

        var d = System.Xml.Linq.XElement.Parse(DrawingXaml(fs));
        System.Xml.Linq.XNamespace w = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        // Drawing-layer canvases are indexed by their Tag, which holds the sample's object IDs 3,
        // 4 and 5.
        var tagged = d.Elements(w + "Canvas").ToDictionary(c => (string)c.Attribute("Tag"));
        Assert.Equal("note", (string)tagged["3"].Element(w + "Canvas").Element(w + "TextBox"));
        Assert.Equal("Blue", (string)tagged["4"].Element(w + "Canvas").Element(w + "Line").Attribute("Stroke"));
        Assert.NotNull(tagged["5"].Element(w + "Rectangle"));
        var group = d.Element(yy + "GroupElement");
        Assert.Equal("6", (string)group.Attribute("Index"));
        Assert.Contains("grouped", group.Value);
        Assert.Contains("Title", d.Elements(yy + "Label").Single().Value);
    }

    [Fact]
    public void UndoAndRedoOfAnAddFollowTheDocument()
    {
        var fs = LoadSample(out XmlDocument doc);
        Block b = Place(fs, 600, 100, "EQP_Pump.BLOCK");
        Assert.NotNull(Obj(doc.DocumentElement, b.GetID()));

        var modified = new List<string>();
        // Undo reports what it removes as "DB " plus the block's ID. The host does the actual
        // deleting, as the next line does for it.
        fs.Undo(ref modified);
        // The host deletes what the undo reports deleted.
        Assert.Equal(new[] { "DB " + b.GetID() }, modified);
        // DeleteObject also removes the block's Object element from the host's document.
        fs.DeleteObject(fs.SearchBlock(b.GetID(), Pfsobj.BLOCK));
        Assert.Null(Obj(doc.DocumentElement, b.GetID()));
        Assert.DoesNotContain("ID=\"" + b.GetID() + "\"", Xaml(fs));

        modified.Clear();
        // Redo must write the block's Object back exactly once.
        fs.Redo(ref modified);
        Assert.Single(doc.DocumentElement.SelectNodes("Object[@objID='" + b.GetID() + "']"));
        Assert.Contains("ID=\"" + b.GetID() + "\"", Xaml(fs));
    }

    [Fact]
    public void ExternalCommandIsOneUndoStep()
    {
        var fs = LoadSample(out XmlDocument doc);
        XmlElement root = doc.DocumentElement;
        var pipeline = (Pipeline)fs.SearchObject("1", Pfsobj.OBJCLASS_PIPELINE);
        // The first output is the number of undo steps, taken before the command so the step it
        // adds can be counted.
        fs.HistorySize(out int before, out _);

        // The extension edits the document, then fires its verb.
        fs.ExecExternalCommand(pipeline, "Number Piping Line");
        root.SelectSingleNode("Object[@objID='1']/PrivateData").InnerText = "L-200";
        Obj(root, "P1").SetAttribute("displayName", "P-1");
        XmlElement note = doc.CreateElement("Note");
        // The ampersand checks that the text comes back unescaped once Redo restores the Note.
        note.InnerText = "A & B";
        root.AppendChild(note);
        XmlElement verb = doc.CreateElement("Verb");
        verb.SetAttribute("state", "enabled");
        root.AppendChild(verb);
        verb.SetAttribute("state", "fired");
        Assert.Equal("L-200", pipeline.Description);
        fs.HistorySize(out int after, out _);
        Assert.Equal(before + 1, after);

        var modified = new List<string>();
        // One Undo reverses every edit made during the command: the changed text, the added
        // attribute, and both appended elements.
        fs.Undo(ref modified);
        Assert.Equal("L-100", root.SelectSingleNode("Object[@objID='1']/PrivateData").InnerText);
        Assert.Equal("L-100", pipeline.Description);
        Assert.False(Obj(root, "P1").HasAttribute("displayName"));
        Assert.Null(root.SelectSingleNode("Verb"));
        Assert.Null(root.SelectSingleNode("Note"));

        fs.Redo(ref modified);
        Assert.Equal("A & B", root.SelectSingleNode("Note").InnerText);
        Assert.Equal("L-200", pipeline.Description);
        Assert.Equal("P-1", Obj(root, "P1").GetAttribute("displayName"));
    }

    [Fact]
    public void DocumentEditsMoveTheModel()
    {
        var fs = LoadSample(out XmlDocument doc);
        var events = new List<string>();
        // Events are recorded as "Event Value", giving strings like "GroupTransfer Loop;4;5:X1;".
        fs.FlowsheetEvent += (o, e) => events.Add(e.Event + " " + e.Value);
        XmlElement root = doc.DocumentElement;

        // A group object written by another party makes the group; a member's groupID moves it.
        XmlElement loop = doc.CreateElement("Object");
        // A GroupType object with groupType Loop, appended by another party, is enough to create
        // Loop 5 in the model.
        loop.SetAttribute("objID", "5");
        loop.SetAttribute("type", Xsi, "GroupType");
        loop.SetAttribute("groupType", "Loop");
        root.AppendChild(loop);
        Assert.IsType<Loop>(fs.SearchObject("5", Pfsobj.OBJCLASS_LOOP));
        ((XmlElement)Obj(root, "X1").SelectSingleNode("Group")).SetAttribute("groupID", "5");
        Assert.Equal("5", fs.SearchBlock("X1", Pfsobj.BLOCK).GroupID);
        // The transfer value lists the group kind, the old ID, the new ID, then the moved members,
        // each followed by a semicolon.
        Assert.Contains("GroupTransfer Loop;4;5:X1;", events);

        // Outside an external command nothing is recorded for undo.
        fs.HistorySize(out int undo, out _);
        // Edits to the document made outside ExecExternalCommand add no undo steps.
        Assert.Equal(0, undo);
    }

    [Fact]
    public void LoopMoveOfAPipelineBlockReportsItsOldLoop()
    {
        // X1 is in pipeline 1 as well as in loop 4.
        var fs = LoadSample(out XmlDocument doc, sample => Obj(sample, "X1").InnerXml += "<Group groupID=\"1\" groupType=\"Pipeline\" />");
        XmlElement root = doc.DocumentElement;
        var events = new List<string>();
        fs.FlowsheetEvent += (o, e) => events.Add(e.Event + " " + e.Value);

        XmlElement loop = doc.CreateElement("Object");
        loop.SetAttribute("objID", "5");
        loop.SetAttribute("type", Xsi, "GroupType");
        loop.SetAttribute("groupType", "Loop");
        root.AppendChild(loop);
        ((XmlElement)Obj(root, "X1").SelectSingleNode("Group[@groupType='Loop']")).SetAttribute("groupID", "5");
        Assert.Equal("5", fs.SearchBlock("X1", Pfsobj.BLOCK).Loop.ID);
        Assert.Contains("GroupTransfer Loop;4;5:X1;", events);
    }

    [Fact]
    public void InstrumentLineFromUngroupedValveMakesALoop()
    {
        var fs = NewDrawing();
        Block valve = Place(fs, 200, 100, "PIP_Valve.BLOCK");
        Block pump = Place(fs, 600, 100, "EQP_Pump.BLOCK");
        // An instrument line starting at a valve that is in no group creates a new Loop, which the
        // line and the valve share.
        Stream line = Connect(fs, valve.SearchPort("Outlet1"), pump.SearchPort("Inlet1"), "KBase.INS_LT_Elec");

        Assert.Equal("Loop", line.GroupType);
        Assert.Equal(line.GroupID, valve.Loop.ID);
        XmlElement root = Host.Saved(fs).DocumentElement;
        Assert.Equal("Loop", Obj(root, line.GroupID).GetAttribute("groupType"));
        Assert.Equal(line.GroupID, Obj(root, valve.GetID()).SelectSingleNode("Group[@groupType='Loop']/@groupID").Value);
    }

    [Fact]
    public void UndoOfATextMoveKeepsItsColour()
    {
        Pipeline.Reset();
        Loop.Reset();
        var fs = Host.NewFlowsheet();
        var doc = new XmlDocument();
        doc.Load(Host.Data("kbase.xml"));
        XmlElement style = doc.CreateElement("Style");
        // The colour is stored as a decimal attribute; after undo the element must hold the same
        // string.
        style.SetAttribute("color", "16711680");
        Obj(doc.DocumentElement, "Text5").AppendChild(style);
        fs.LoadKBaseXml(doc.DocumentElement);
        fs.Draw0();

        // Moving text 5 creates the undo step whose reversal must keep the Style element's colour.
        fs.Drawing.SearchText(5).SetLocation(fs, 1, 3);
        var modified = new List<string>();
        fs.Undo(ref modified);
        Assert.Equal("16711680", style.GetAttribute("color"));
    }

    [Fact]
    public void CloudsWithoutTextOrWithAnAmpersandAreDrawn()
    {
        var fs = NewDrawing();
        const string curve = "<PolyCurve Stroke=\"Red\"><point x=\"8\" y=\"2\" /><point x=\"9\" y=\"3\" /><point x=\"10\" y=\"2\" /></PolyCurve>";
        // The first cloud has only a curve, and the second also has text with an escaped
        // ampersand. Both must be drawn in the layer's XAML and in the whole-file XAML.
        fs.Drawing.AddComposite(fs.Drawing.NextIndex, "Cloud", "PolyCurve", curve);
        fs.Drawing.AddComposite(fs.Drawing.NextIndex, "Cloud", "PolyCurve", curve + "<Text x=\"9\" y=\"2.5\" FontSize=\"12\">A &amp; B</Text>");
        Assert.Contains("A & B", System.Xml.Linq.XElement.Parse(DrawingXaml(fs)).Value);
        var ms = new MemoryStream();
        using (var sw = new StreamWriter(ms))
            fs.GenXamlFile(sw, false, true, false);
        Assert.Contains("A & B", System.Xml.Linq.XElement.Parse(Encoding.UTF8.GetString(ms.ToArray())).Value);
    }

    [Fact]
    public void TextOutsideAKnowledgeBaseTakesNewAttributes()
    {
        // A plain flowsheet without the KBaseFlowsheet flag. The text change must still reach the
        // drawn XAML as its Foreground.
        var fs = Host.NewFlowsheet();
        Text text = fs.Drawing.AddText(fs.Drawing.TextCounter, 300, 100);
        text.ChangeText("Note");
        text.ChangeAttrib("Red", 20, null, true, false, false);
        Assert.Contains("Foreground=\"Red\"", DrawingXaml(fs));
    }
}
