using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using pfslib;
using Xunit;
using PfsStream = pfslib.Stream;

/// <summary>
/// The second simulator kind's XML flowsheet (tests/data/second-kind.xml) and the
/// drawing XML, flowsheet kind (drawing.xml, with the host's icons for it in drawing-icons.xml)
/// and P&amp;ID kind (drawing-pid.xml).
/// </summary>
public class ImportTests
{
    static readonly XNamespace Yy = "clr-namespace:PfsCtrl;assembly=PfsCtrl";

    static Flowsheet LoadSecondKind(XmlDocument doc)
    {
        var fs = Host.NewFlowsheet("pfslib.HysysIcons.xml");
        fs.HysysFlowsheet = true;
        fs.LoadHysysXml(doc, Host.Data("second-kind.xml"), false);
        return fs;
    }

    static XmlDocument SecondKindDoc()
    {
        var doc = new XmlDocument();
        doc.Load(Host.Data("second-kind.xml"));
        return doc;
    }

    internal static Flowsheet LoadDrawing(string name)
    {
        var fs = new Flowsheet();
        fs.IconLib.LoadIcons(new StreamReader(Host.Data("drawing-icons.xml")));
        fs.Resize(1000, 700);
        var doc = new XmlDocument();
        doc.Load(Host.Data(name));
        fs.LoadABEXml(doc.DocumentElement);
        return fs;
    }

    /// <summary>
    /// Asserts that the stream's end on that side is joined to a port of the named block (null:
    /// not joined) and that the port sits where the route ends.
    /// </summary>
    static void AssertEnd(PfsStream s, int side, string block)
    {
        Port port = s.m_pPort[side]?.Port;
        if (block == null)
        {
            Assert.Null(port);
            return;
        }
        Assert.NotNull(port);
        Assert.Equal(block, port.Block.GetID());
        var route = s.m_Route[0];
        Vector end = side == 0 ? route[0] : route[route.Count - 1];
        port.GetLocation(out float x, out float y, false);
        Assert.Equal(end.m_X, x, 3);
        Assert.Equal(end.m_Y, y, 3);
    }

    static void AssertJoined(Flowsheet fs, string stream, string source, string sink)
    {
        var s = fs.SearchBlock(stream, Pfsobj.STREAM) as PfsStream;
        Assert.NotNull(s);
        AssertEnd(s, 0, source);
        AssertEnd(s, 1, sink);
    }

    /// <summary>The stream's route in world units, "x,y x,y ...".</summary>
    static string Route(Flowsheet fs, string stream)
    {
        var s = (PfsStream)fs.SearchBlock(stream, Pfsobj.STREAM);
        return string.Join(" ", s.m_Route[0].Select(v => System.Math.Round(v.m_X, 3).ToString(System.Globalization.CultureInfo.InvariantCulture)
            + "," + System.Math.Round(v.m_Y, 3).ToString(System.Globalization.CultureInfo.InvariantCulture)));
    }

    static XDocument Xaml(Flowsheet fs)
    {
        fs.ZoomView(4);
        using (var w = new StreamWriter(new MemoryStream()))
        {
            // GenXaml writes to a StreamWriter; read it back through its stream.
            fs.GenXaml(w, false, false, null);
            w.Flush();
            w.BaseStream.Position = 0;
            return XDocument.Load(w.BaseStream);
        }
    }

    static string[] Ids(XDocument xaml, string element)
    {
        return xaml.Descendants(Yy + element).Select(e => (string)e.Attribute("ID")).OrderBy(n => n).ToArray();
    }

    [Fact]
    public void SecondKindXmlLoadsJoinedFlowsheetSubflowsheetAndResults()
    {
        Flowsheet fs = LoadSecondKind(SecondKindDoc());

        // Feeds and products become terminal blocks named after their streams; model names lose
        // their "Object" ending; the rotated valve and the mirrored controller meet their lines.
        AssertJoined(fs, "1", "1", "MIX-100");
        AssertJoined(fs, "2", "2", "MIX-100");
        AssertJoined(fs, "3", "MIX-100", "P-100");
        AssertJoined(fs, "Q-100", "Q-100", "P-100");
        AssertJoined(fs, "4", "P-100", "TPL1");
        AssertJoined(fs, "5", "TPL1", "5");
        Assert.Equal(1, fs.SearchBlock("1", Pfsobj.BLOCK).m_nTerminal);
        Assert.Equal(2, fs.SearchBlock("5", Pfsobj.BLOCK).m_nTerminal);
        Block mixer = fs.SearchBlock("MIX-100", Pfsobj.BLOCK);
        Assert.Equal("Mixer", mixer.m_ModelName);
        Assert.Equal(1.6f, mixer.m_bx[0], 3);
        Assert.Equal(3.4f, mixer.m_by[0], 3);

        Assert.Equal(1, fs.SubflowsheetsCount(false));
        Flowsheet sub = fs.Subflowsheet("TPL1");
        AssertJoined(sub, "11", "11", "VLV-100");
        AssertJoined(sub, "12", "VLV-100", "V-100");
        AssertJoined(sub, "13", "V-100", "13");
        AssertJoined(sub, "14", "V-100", "14");
        AssertJoined(sub, "ControlSignalOut_LIC-100", "LIC-100", "VLV-100");

        // Stream results: phase from the vapour fraction, mass composition; the owner block.
        XmlDocument layout = fs.GetXml();
        var ns = new XmlNamespaceManager(layout.NameTable);
        ns.AddNamespace("p", "http://localhost/pfs");
        XmlNode s13 = layout.SelectSingleNode("//p:Subflowsheets/p:Flowsheet[@name='TPL1']/p:Stream[@name='13']", ns);
        Assert.Equal("1", s13.SelectSingleNode("p:Phase", ns).InnerText);
        Assert.Equal("0.3 0.7", s13.SelectSingleNode("p:masscomposition", ns).InnerText.Trim());
        Assert.Equal("TPL1", layout.SelectSingleNode("//p:Flowsheet[@name='TPL1']/p:OwnerBlock", ns).InnerText);

        // The subflowsheet gets the components only through PropagateResult.
        Assert.Null(sub.GetXml().SelectSingleNode("//p:Components", ns));
        sub.PropagateResult(fs);
        var comps = sub.GetXml().SelectNodes("//p:Components/p:Component", ns).Cast<XmlNode>().Select(n => n.InnerText);
        Assert.Equal(new[] { "Water", "Methanol" }, comps);

        // The viewer XAML of the main sheet and of the subflowsheet.
        XDocument main = Xaml(fs);
        Assert.Equal(new[] { "1", "2", "3", "4", "5", "Q-100" }, Ids(main, "Stream"));
        Assert.Equal(new[] { "1", "2", "5", "Q-100" }, Ids(main, "Terminal"));
        Assert.Equal(new[] { "MIX-100", "P-100" }, Ids(main, "Block"));
        Assert.Equal(new[] { "TPL1" }, Ids(main, "SubflowsheetBlock"));
        XDocument subXaml = Xaml(sub);
        Assert.Contains("ControlSignalOut_LIC-100", Ids(subXaml, "Stream"));
        Assert.Contains("VLV-100", Ids(subXaml, "Block"));
        XNamespace wpf = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        var lines = main.Descendants(wpf + "Polyline").Concat(subXaml.Descendants(wpf + "Polyline"))
            .Select(p => ((string)p.Attribute("Points")).Trim()).ToList();
        Assert.NotEmpty(lines);
        Assert.DoesNotContain(lines, p => p.Split(' ').All(pt => pt == "0,0"));

        // The subflowsheet block's icon as Block.Intersect reads it (mode 100): one root Canvas.
        var icon = new MemoryStream();
        using (var w = new StreamWriter(icon))
            typeof(Block).GetMethod("GenXamlIcon", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(fs.SearchBlock("TPL1", Pfsobj.BLOCK), new object[] { fs.Env, w, 100, false, 0, 0, 0, 0 });
        Assert.Equal(wpf + "Canvas", XDocument.Load(new MemoryStream(icon.ToArray())).Root.Name);
    }

    [Fact]
    public void SecondKindNozzlePointsListedFromTheFarEndAreTurned()
    {
        XmlDocument doc = SecondKindDoc();
        // Stream 3's inlet nozzle listed from the stream's own icon back to the mixer: the label
        // position names the icon end (x 220), so the points are turned round.
        XmlNode s3 = doc.SelectSingleNode("//Stream[name='3']");
        XmlNode nozzle = s3.SelectSingleNode("Nozzle[@type='in']");
        XmlNode first = nozzle.SelectSingleNode("Point");
        nozzle.AppendChild(first);
        XmlElement labpos = doc.CreateElement("labpos1");
        labpos.InnerText = "220";
        s3.InsertBefore(labpos, nozzle);
        // The control signal listed from the valve back to the controller: its first point lies
        // outside the controller's box, so the points are turned round.
        XmlNode signal = doc.SelectSingleNode("//ControlSignal");
        var points = signal.SelectNodes("Point").Cast<XmlNode>().ToList();
        foreach (XmlNode p in points)
            signal.PrependChild(p);

        Flowsheet fs = LoadSecondKind(doc);
        Assert.Equal("2,3.4 2.2,3.4 2.4,3.4 2.6,3.4", Route(fs, "3"));
        AssertJoined(fs, "3", "MIX-100", "P-100");

        Assert.Equal("1.6,4.8 1.5,4.8 1.5,4.6 1.4,4.6 1.4,4.4 1.3,4.4", Route(fs.Subflowsheet("TPL1"), "ControlSignalOut_LIC-100"));
        AssertJoined(fs.Subflowsheet("TPL1"), "ControlSignalOut_LIC-100", "LIC-100", "VLV-100");
    }

    [Fact]
    public void DrawingXmlFlowsheetLoadsEquipmentAndJoinedStreams()
    {
        Flowsheet fs = LoadDrawing("drawing.xml");

        // Positions in inches become millimetres; the pump's symbol is drawn at scale 2, and its
        // ports still sit where the streams end.
        Block drum = fs.SearchBlock("V-101", Pfsobj.BLOCK);
        Assert.Equal(101.6f, drum.m_bx[0], 3);
        Assert.Equal(76.2f, drum.m_by[0], 3);
        Assert.Equal("Equipment:Vessel", drum.m_ModelName);
        AssertJoined(fs, "S1", null, "V-101");
        AssertJoined(fs, "S2", "V-101", "P-101");
        AssertJoined(fs, "S3", "P-101", "E-101");
        AssertJoined(fs, "S4", "E-101", null);
        AssertJoined(fs, "S5", "V-101", null);

        XDocument xaml = Xaml(fs);
        Assert.Equal(new[] { "E-101", "P-101", "V-101" }, Ids(xaml, "Block"));
        Assert.Equal(new[] { "S1", "S2", "S3", "S4", "S5" }, Ids(xaml, "Stream"));
        // The pump's nested driver is drawn inside the pump's element.
        XNamespace wpf = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        XElement pump = xaml.Descendants(Yy + "Block").Single(e => (string)e.Attribute("ID") == "P-101");
        Assert.Equal(2, pump.Elements(wpf + "Canvas").Count(c => c.Descendants(wpf + "Ellipse").Any()));
    }

    [Fact]
    public void DrawingXmlPidKindLoads()
    {
        Flowsheet fs = LoadDrawing("drawing-pid.xml");

        XDocument xaml = Xaml(fs);
        Assert.Equal(new[] { "P-1", "T-1" }, Ids(xaml, "PIDBlock"));
        Assert.Equal(new[] { "L-1" }, Ids(xaml, "PipingSystem"));
        Assert.Equal(new[] { "V-1" }, Ids(xaml, "InlineComponent"));
        Assert.Equal(2, xaml.Descendants(Yy + "CenterLine").Count());
        // It is saved as a P&ID, its equipment under the kind it was loaded as.
        Assert.Equal(2, fs.GetXml().SelectNodes("/Flowsheet/Equipment").Count);
    }
}
