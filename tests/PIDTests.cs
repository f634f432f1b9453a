/*
 * Opens a flowsheet from a .bkp file or builds one in code, turns it into a P&ID, and checks the
 * result in several forms: the saved XML, the ISO PlantModel export, the generated XAML and the
 * drawing's geometry. Most tests round-trip the drawing through Reopen and compare the two copies
 * with AssertSame, which flattens each tree into path strings with rounded numbers. Edits are made
 * with the host's own call order, with the history entries recorded before the change, so that
 * Undo and Redo can be checked against copies taken before and after. Conversion changes the
 * process-wide current directory while it runs, through InTempDir.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using pfslib;
using Xunit;

public class PIDTests
{
    // pid.bkp: feed S1 -> valve V1 -> S2 -> mixer M1 (with feed S3) -> S4 -> heater E1 -> S5 product.

    /// <summary>ConvertToPID writes pid_iso.xml into the current folder: run it in a folder of its own.</summary>
    static void InTempDir(Action<string> action)
    {
        // The "N" format gives 32 hex digits with no dashes, so every call gets a new folder name
        // and runs never share files.
        string dir = Path.Combine(Path.GetTempPath(), "pidtest" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // The old folder is kept so the finally block can put it back even when the action throws.
        string cwd = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(dir);
        try { action(dir); }
        finally
        {
            // The folder stops being the current directory before the recursive delete removes it
            // with pid_iso.xml and anything else written there.
            Directory.SetCurrentDirectory(cwd);
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// Returns the same flowsheet it opened, which now holds the P&amp;ID; noIconChange is passed
    /// straight to ConvertToPID.
    /// </summary>
    static Flowsheet Convert(string bkp, bool noIconChange = false)
    {
        Flowsheet fs = Host.OpenBkp(bkp);
        // The folder path is not used here; the folder only has to be current during the call.
        InTempDir(dir => fs.ConvertToPID(noIconChange));
        return fs;
    }


    /// <summary>
    /// Round trip through the saved form: whatever LoadXml fails to rebuild from Host.Saved shows
    /// up when the copies are compared.
    /// </summary>
    static Flowsheet Reopen(Flowsheet fs)
    {
        Flowsheet fs2 = Host.NewFlowsheet();
        fs2.LoadXml(Host.Saved(fs).DocumentElement);
        return fs2;
    }

    /// <summary>
    /// SaveISOfile takes a path, so the export goes to a temp file that is parsed and deleted. The
    /// returned element stays usable because its document is held in memory.
    /// </summary>
    static XmlElement Iso(Flowsheet fs)
    {
        string file = Path.GetTempFileName();
        fs.SaveISOfile(file);
        var doc = new XmlDocument();
        doc.Load(file);
        File.Delete(file);
        return doc.DocumentElement;
    }

    /// <summary>
    /// Walks depth-first in document order and adds "path@attr=value" for each attribute and
    /// "path#text" for each CDATA section. The skip test is applied first to the element path,
    /// which drops the whole subtree, and then to each attribute path.
    /// </summary>
    static void List(XmlElement e, string path, List<string> items, Func<string, bool> skip)
    {
        // For example, an Equipment child of the Flowsheet root gets the path
        // "/Flowsheet/Equipment".
        path += "/" + e.Name;
        if (skip(path))
            return;
        foreach (XmlAttribute a in e.Attributes)
        {
            if (skip(path + "@" + a.Name))
                continue;
            string v = a.Value;
            double d;
            // Each coordinate of each "x,y" pair is halved, rounded to even and doubled: 101
            // becomes 100, 102 stays 102, and 103 becomes 104. Any other numeric value is rounded
            // to a tenth, so 12.34 becomes 12.3. Text values are kept as they are.
            if (a.Name == "Points")
                // Device points are written as integers: allow one unit.
                v = string.Join(" ", v.Trim().Split(' ').Select(p => string.Join(",", p.Split(',').Select(c => (Math.Round(double.Parse(c, CultureInfo.InvariantCulture) / 2) * 2).ToString(CultureInfo.InvariantCulture)))));
            else if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                v = Math.Round(d, 1).ToString(CultureInfo.InvariantCulture);
            // A finished entry reads like "/Flowsheet/Equipment/Position@x=12.3".
            items.Add(path + "@" + a.Name + "=" + v);
        }
        // Plain text and comment nodes add nothing, so only element order, attributes and CDATA
        // take part in the comparison.
        foreach (XmlNode n in e.ChildNodes)
        {
            if (n is XmlElement)
                List((XmlElement)n, path, items, skip);
            else if (n is XmlCDataSection)
                items.Add(path + "#" + n.Value);
        }
    }

    /// <summary>Same elements and attributes, numbers to a tenth (line points to two units).</summary>
    static void AssertSame(XmlElement expected, XmlElement actual, Func<string, bool> skip = null)
    {
        // With no skip test given, every element and attribute is compared.
        skip = skip ?? (p => false);
        var a = new List<string>();
        var b = new List<string>();
        List(expected, "", a, skip);
        List(actual, "", b, skip);
        // The lists are compared item by item, so reordered siblings, extra attributes or a
        // missing element all make the assert fail.
        Assert.Equal(a, b);
    }

    /// <summary>
    /// Gives the port's position as whole numbers, ready to compare with a center line's ends.
    /// </summary>
    static void Location(PIDPort port, out int x, out int y)
    {
        port.GetLocation(null, out x, out y);
    }

    /// <summary>
    /// Every center line starts and ends on the connection point it is joined to, and runs
    /// inside the window.
    /// </summary>
    static void AssertLinesMeetPorts(Flowsheet fs, IEnumerable<string> segments)
    {
        // The window size bounds every point of every line checked below.
        int width, height;
        fs.GetSize(out width, out height);
        foreach (string name in segments)
        {
            var seg = (PipingSegment)fs.SearchBlock(name, Pfsobj.STREAM);
            foreach (CenterLine line in seg.CenterLines)
            {
                // Points holds space-separated "x,y" pairs. Each pair must lie inside 0..width and
                // 0..height, bounds included.
                foreach (string p in line.Points.Trim().Split(' '))
                {
                    double[] xy = p.Split(',').Select(c => double.Parse(c, CultureInfo.InvariantCulture)).ToArray();
                    Assert.True(xy[0] >= 0 && xy[0] <= width && xy[1] >= 0 && xy[1] <= height, line.GetID() + " runs through " + p);
                }
                // Both ends need a port, and each end must lie within 2 units of that port on each
                // axis. A line end at 100.5,50 with its port at 102,51 passes, since the gaps are
                // 1.5 and 1.
                for (int end = 0; end < 2; end++)
                {
                    PIDPort port = line.GetPort(end);
                    Assert.True(port != null, line.GetID() + " end " + end + " has no port");
                    double lx, ly;
                    line.GetEnd(end, out lx, out ly);
                    int px, py;
                    Location(port, out px, out py);
                    Assert.True(Math.Abs(lx - px) <= 2 && Math.Abs(ly - py) <= 2,
                        line.GetID() + " end " + end + " at " + lx + "," + ly + ", port at " + px + "," + py);
                }
            }
        }
    }

    /// <summary>
    /// Only the first center line is used. The block goes at the middle x of that line and at the y
    /// of its end 0, so ends at 100,300 and 600,300 place it at 350,300. Both history entries are
    /// recorded before the insert and one after it. The tests that undo this call expect the saved
    /// copy from before the insert.
    /// </summary>
    static void InsertValve(Flowsheet fs, PipingSegment seg, string icon, out InlineComponent ic)
    {
        // The host's sequence for dropping an inline component on a line.
        CenterLine line = seg.GetLine(0);
        double x0, y0, x1, y1;
        line.GetEnd(0, out x0, out y0);
        line.GetEnd(1, out x1, out y1);
        fs.AddToHistory(HistoryCode.Add, HistorySubcode.Insert, line, icon);
        fs.AddToHistory(HistoryCode.Add, HistorySubcode.Insert, seg, null, true);
        // The int casts truncate, so ends at x 100 and 601 give 350 rather than 350.5.
        ic = (InlineComponent)fs.AddBlock((int)((x0 + x1) / 2), (int)y0, icon, "", 0);
        seg.InsertInlineComponent(ic, false);
        fs.AddToHistory(HistoryCode.Add, HistorySubcode.Insert, ic, null, true);
    }

    /// <summary>Undo as the host does it: the segments reported deleted ("DS") are deleted.</summary>
    static void Undo(Flowsheet fs)
    {
        // Undo fills this list with strings describing what changed. Only entries with the "DS "
        // prefix are acted on below.
        var modified = new List<string>();
        fs.Undo(ref modified);
        // Substring(3) strips the three-character prefix, so "DS S5" deletes the segment named S5.
        foreach (string m in modified.Where(m => m.StartsWith("DS ")))
            fs.DeleteObject(fs.SearchBlock(m.Substring(3), Pfsobj.STREAM));
    }

    [Fact]
    public void ConvertToPIDMakesEquipmentNozzlesSegmentsAndInlineComponents()
    {
        Flowsheet fs = Host.OpenBkp("pid.bkp");
        float valveScale = fs.SearchBlock("V1", Pfsobj.BLOCK).Scale;
        // Each event is stored as "Event=Value" so the asserts can look for an exact pair.
        var events = new List<string>();
        fs.FlowsheetEvent += (s, e) => events.Add(e.Event + "=" + e.Value);
        InTempDir(dir =>
        {
            fs.ConvertToPID(false);
            Assert.True(File.Exists(Path.Combine(dir, "pid_iso.xml")));
        });
        Assert.Contains("PIDOpened=1", events);
        Assert.Contains("IconType=2", events);

        XmlElement xml = Host.Copy(fs).DocumentElement;
        Assert.Equal("pid", xml.GetAttribute("version"));
        var e1 = (XmlElement)xml.SelectSingleNode("Equipment[@ID='E1']");
        Assert.Equal("HEATER.BLOCK", e1.SelectSingleNode("IconRef/@name").Value);
        // The nozzle IDs are sorted, so the order in which they are written does not matter.
        Assert.Equal(new[] { "F(IN)", "P(OUT)" }, e1.SelectNodes("Nozzle/@ID").Cast<XmlNode>().Select(n => n.Value).OrderBy(s => s));
        // The valve joins S1 and S2 into one segment; the mixer is a branch ending S3.
        var s1 = xml.SelectSingleNode("PipingSystem/PipingSegment[@ID='S1']");
        // The Connection children are left out, and the rest must come in this order along the
        // segment: terminator, line, valve, line.
        Assert.Equal(new[] { "PipingComponent:Terminator", "CenterLine:", "PipingComponent:VALVE", "CenterLine:" },
            s1.ChildNodes.Cast<XmlElement>().Where(c => c.Name != "Connection").Select(c => c.Name + ":" + c.GetAttribute("ComponentClass")));
        Assert.Equal("PipingNetworkBranch", xml.SelectSingleNode("PipingSystem/PipingSegment[@ID='S3']/PipingComponent[@ID='M1']/@ComponentClass").Value);
        // Segments joined by the branch share a system; S5 leaves the heater into a system of its own.
        Assert.Equal(xml.SelectSingleNode("PipingSystem[PipingSegment/@ID='S1']"), xml.SelectSingleNode("PipingSystem[PipingSegment/@ID='S4']"));
        Assert.NotEqual(xml.SelectSingleNode("PipingSystem[PipingSegment/@ID='S1']"), xml.SelectSingleNode("PipingSystem[PipingSegment/@ID='S5']"));

        // Fitting the view keeps every line on its ports.
        fs.ZoomView(4);
        AssertLinesMeetPorts(fs, new[] { "S1", "S3", "S4", "S5" });

        // The writer is flushed and the stream rewound, so the XmlDocument reads the XAML from its
        // first byte.
        using (var w = new StreamWriter(new MemoryStream()))
        {
            fs.GenXaml(w, false, false, null);
            w.Flush();
            w.BaseStream.Position = 0;
            var xaml = new XmlDocument();
            xaml.Load(w.BaseStream);
            var ns = new XmlNamespaceManager(xaml.NameTable);
            // The XPath prefixes need a namespace manager. The yy prefix maps the PfsCtrl control
            // namespace and w maps the WPF presentation namespace.
            ns.AddNamespace("yy", "clr-namespace:PfsCtrl;assembly=PfsCtrl");
            ns.AddNamespace("w", "http://schemas.microsoft.com/winfx/2006/xaml/presentation");
            Assert.NotNull(xaml.SelectSingleNode("/w:Canvas/yy:PIDBlock[@ID='E1']", ns));
            Assert.NotNull(xaml.SelectSingleNode("//yy:PipingSegment[@ID='S1']/yy:InlineComponent[@ID='V1']", ns));
            // Five lines in all: S1 has two because the valve splits it, and S3, S4 and S5 have
            // one each.
            Assert.Equal(5, xaml.SelectNodes("//yy:CenterLine", ns).Count);

            // As a simple page, which declares the prefix of the P&ID's elements too.
            var page = new MemoryStream();
            // Disposing the writer also closes the page stream. ToArray still works on a closed
            // MemoryStream, so the bytes can be read afterwards.
            using (var pw = new StreamWriter(page))
                fs.GenXaml(pw, true, false, null);
            // The same XmlDocument is reused, which replaces its earlier content. The manager
            // still works because it shares the document's NameTable.
            xaml.Load(new MemoryStream(page.ToArray()));
            Assert.NotNull(xaml.SelectSingleNode("/w:Page//yy:PIDBlock[@ID='E1']", ns));
        }

        // Back to the flowsheet: the inline blocks get their size again.
        fs.DeletePID();
        Assert.Null(fs.PID);
        // Scale is compared to four decimal places.
        Assert.Equal(valveScale, fs.SearchBlock("V1", Pfsobj.BLOCK).Scale, 4);

        // CreatePID on a flowsheet that already has a P&ID keeps the existing instance and does
        // not make a new one.
        Flowsheet empty = Host.NewFlowsheet();
        empty.CreatePID();
        PID pid = empty.PID;
        empty.CreatePID();
        Assert.Same(pid, empty.PID);
    }

    [Fact]
    public void GetPIDWritesThePlantModelWithItsShapeCatalogue()
    {
        Flowsheet fs = Host.OpenBkp("pid.bkp");
        // Passing true keeps the icons, so each shape below carries its Icon/Xaml. The second
        // export further down passes false.
        XmlElement iso = fs.GetPID(true).DocumentElement;
        Assert.Equal("PlantModel", iso.Name);
        Assert.Equal("PID", iso.SelectSingleNode("PlantInformation/@Discipline").Value);
        // ToDictionary throws on a repeated ComponentName, so each shape must appear only once in
        // the catalogue.
        var shapes = iso.SelectNodes("ShapeCatalogue/*").Cast<XmlElement>().ToDictionary(e => e.GetAttribute("ComponentName"));
        Assert.Equal(new[] { "FEED.MATERIAL", "HEATER.BLOCK", "MIXER.TRIANGLE", "PROD.MATERIAL", "VALVE.VALVE1" }, shapes.Keys.OrderBy(k => k));
        // The catalogue's first connection point is the dummy centre one, then one per icon port.
        Assert.Equal("3", shapes["VALVE.VALVE1"].SelectSingleNode("ConnectionPoints/@NumPoints").Value);
        Assert.NotNull(shapes["VALVE.VALVE1"].SelectSingleNode("Icon/Xaml"));

        var e1 = (XmlElement)iso.SelectSingleNode("Equipment[@ID='E1']");
        Assert.Equal("HEATER.BLOCK", e1.GetAttribute("ComponentName"));
        Assert.Equal(2, e1.SelectNodes("Nozzle").Count);
        // The ToID of a nozzle end is the equipment ID and the nozzle ID joined by a dash.
        var s4 = iso.SelectSingleNode("PipingNetworkSystem/PipingNetworkSegment[@ID='S4']/Connection");
        Assert.Equal("M1", s4.Attributes["FromID"].Value);
        Assert.Equal("E1-F(IN)", s4.Attributes["ToID"].Value);
        // Y is written upwards from the extent's top.
        double x, y;
        ((PIDBlock)fs.PID.SearchBlock("E1", Pfsobj.BLOCK)).GetPosition(out x, out y);
        // With Max/@Y at 500 and the block at y 120, the ISO location must be 380, checked to six
        // decimal places.
        double maxy = double.Parse(iso.SelectSingleNode("Extent/Max/@Y").Value, CultureInfo.InvariantCulture);
        Assert.Equal(maxy - y, double.Parse(e1.SelectSingleNode("Position/Location/@Y").Value, CultureInfo.InvariantCulture), 6);

        // Without noIconChange the icons are written as ISO shapes.
        iso = Host.OpenBkp("pid.bkp").GetPID(false).DocumentElement;
        var valve = iso.SelectSingleNode("ShapeCatalogue/*[@ComponentName='VALVE.VALVE1']");
        Assert.Null(valve.SelectSingleNode("Icon"));
        // The valve's polygon is a closed outline.
        var corners = valve.SelectNodes("PolyLine/Coordinate").Cast<XmlElement>().Select(c => c.GetAttribute("X") + "," + c.GetAttribute("Y")).ToList();
        Assert.Equal(5, corners.Count);
        Assert.Equal(corners[0], corners[4]);
        Assert.NotNull(iso.SelectSingleNode("ShapeCatalogue/*[@ComponentName='HEATER.BLOCK']/PolyLine"));

        // SaveISOfile writes the open P&ID.
        Assert.Equal(2, Iso(Convert("pid.bkp")).SelectNodes("Equipment[@ID='E1']/Nozzle").Count);
    }

    [Fact]
    public void SavedPIDReopensTheSame()
    {
        // The round trip is checked both with and without the icon change.
        foreach (bool noIconChange in new[] { false, true })
        {
            Flowsheet fs = Convert("pid.bkp", noIconChange);
            Flowsheet fs2 = Reopen(fs);
            AssertSame(Host.Copy(fs).DocumentElement, Host.Copy(fs2).DocumentElement);
            // The ISO exports agree too (the extent's minimum mixes in world units and is left out).
            AssertSame(Iso(fs), Iso(fs2), p => p.EndsWith("@Date") || p.EndsWith("@Time") || p == "/PlantModel/Extent/Min");
        }

        // A knowledge-base drawing's loop becomes an instrument loop, kept on reopening.
        Pipeline.Reset();
        Loop.Reset();
        Flowsheet kb = Host.NewFlowsheet();
        var doc = new XmlDocument();
        doc.Load(Host.Data("kbase.xml"));
        kb.LoadKBaseXml(doc.DocumentElement);
        kb.Draw0();
        InTempDir(dir => kb.ConvertToPID(false));
        XmlElement xml = Host.Copy(kb).DocumentElement;
        Assert.Equal("X1", xml.SelectSingleNode("InstrumentLoop[@ID='4']/Association/@Tag").Value);
        Flowsheet kb2 = Host.NewFlowsheet();
        kb2.LoadXml(xml);
        AssertSame(xml, Host.Copy(kb2).DocumentElement);
        // The saved form holds the loop tag in Tag, and the ISO form holds it in TagName.
        Assert.Equal("X1", Iso(kb2).SelectSingleNode("InstrumentLoop[@ID='4']/Association/@TagName").Value);
    }

    [Fact]
    public void ValveAddedOnASegmentOfTheReopenedPIDIsUndone()
    {
        Flowsheet fs = Convert("pid.bkp");
        // Checks that the ISO export works before the drawing is reopened.
        Assert.Equal("PlantModel", Iso(fs).Name);
        fs = Reopen(fs);
        XmlElement before = Host.Copy(fs).DocumentElement;

        var seg = (PipingSegment)fs.SearchBlock("S4", Pfsobj.STREAM);
        InlineComponent valve;
        InsertValve(fs, seg, "Valve.Gate", out valve);
        XmlElement after = Host.Copy(fs).DocumentElement;
        // The single line of S4 is split by the new component into line, component, line.
        Assert.Equal(new[] { "CenterLine", "PipingComponent", "CenterLine" },
            after.SelectSingleNode("//PipingSegment[@ID='S4']").ChildNodes.Cast<XmlElement>().Where(c => c.Name != "Connection").Select(c => c.Name));
        Assert.Equal("Valve.Gate", after.SelectSingleNode("//PipingSegment[@ID='S4']/PipingComponent/IconRef/@name").Value);
        // The saved form uses ShapeCatalog, and the ISO export uses ShapeCatalogue.
        Assert.NotNull(after.SelectSingleNode("ShapeCatalog/*[@ComponentName='Valve.Gate']"));
        AssertLinesMeetPorts(fs, new[] { "S4" });

        Undo(fs);
        // The counter and the catalogue keep what the valve used.
        AssertSame(before, Host.Copy(fs).DocumentElement, p => p.StartsWith("/Flowsheet/GenericAttributes") || p.StartsWith("/Flowsheet/ShapeCatalog"));
        var modified = new List<string>();
        // Redo after Undo must give the post-insert copy back exactly, with nothing skipped.
        fs.Redo(ref modified);
        AssertSame(after, Host.Copy(fs).DocumentElement);
    }

    [Fact]
    public void NewPIDWithTerminatorsValveTeeAndEquipmentReopens()
    {
        Flowsheet fs = Host.NewFlowsheet();
        fs.CreatePID();
        PID pid = fs.PID;
        pid.CreatePipingSystem("PS1");
        // The main run goes from a feed terminator at 100,300 to a product terminator at 600,300
        // in system PS1. The valve then lands at 350,300.
        PipingSegment main = pid.CreatePipingSegment(fs.AddBlock(100, 300, "Terminator.Feed", "", 0), fs.AddBlock(600, 300, "Terminator.Product", "", 0), "PS1");
        InlineComponent valve;
        InsertValve(fs, main, "Valve.Gate", out valve);
        // The tee at 450 lies between the valve and the product end. The returned segment is the
        // split-off piece, whose end 1 is the product terminator checked further down.
        PipingSegment rest = main.InsertInlineComponent((InlineComponent)fs.AddBlock(450, 300, "Tee.Dot", "", 0), false);
        Assert.NotNull(rest);
        var drum = (PIDBlock)fs.AddBlock(350, 150, "PPID:Vessel.Drum", "", 0);

        // A pipe led into the drum's side gets a nozzle there.
        PipingSegment feed = pid.CreatePipingSegment(fs.AddBlock(100, 150, "Terminator.Feed", "", 0), fs.AddBlock(250, 150, "Terminator.Product", "", 0), "PS1");
        // The connect entry is recorded before the segment's end is changed.
        fs.AddToHistory(HistoryCode.Connect, HistorySubcode.Connect, feed, "1");
        // The product terminator at end 1 is removed so the bare line end can be joined to the
        // drum.
        feed.DeleteInlineComponent(feed.GetEndComponent(1), false);
        CenterLine line = feed.GetLine(1);
        double ex, ey;
        line.GetEnd(1, out ex, out ey);
        // With ScaleX at 1, left is 310.
        int left = (int)(350 - 40 * drum.ScaleX);
        // Only x moves, to left; y stays at 150, the drum's y.
        line.ShiftEnd(false, left - (int)ex, 0);
        line.Reroute(fs, -1, true, false);
        line.ConvertRoute(line.m_Route[0]);
        // The drum's connection is set first, and then the port is created at the line's end 1.
        drum.SetConnection(1, feed);
        PIDPort nozzle = drum.AddPort(left, 150, line, 1, ' ');
        fs.AddToHistory(HistoryCode.Connect, HistorySubcode.Connect, nozzle, null, true);
        // The first nozzle added to the drum is named N1, and the segment's target becomes the
        // drum ID with "-N1" appended.
        Assert.Equal(drum.GetID() + "-N1", feed._toid);
        AssertLinesMeetPorts(fs, new[] { main.Name, rest.Name, feed.Name });

        XmlElement xml = Host.Copy(fs).DocumentElement;
        // Terminator lines end on the icon's outline.
        foreach (var end in new[] { Tuple.Create(main, 0, "Terminator.Feed", "MaxX"), Tuple.Create(rest, 1, "Terminator.Product", "MinX") })
        {
            double tx, ty, lx, ly;
            end.Item1.GetEndComponent(end.Item2).GetPosition(out tx, out ty);
            end.Item1.GetLine(end.Item2).GetEnd(end.Item2, out lx, out ly);
            var range = (XmlElement)xml.SelectSingleNode("ShapeCatalog/*[@ComponentName='" + end.Item3 + "']/Icon/Range");
            Assert.Equal(tx + double.Parse(range.GetAttribute(end.Item4), CultureInfo.InvariantCulture), lx, 0);
        }
        Flowsheet fs2 = Reopen(fs);
        XmlElement xml2 = Host.Copy(fs2).DocumentElement;
        // The reopened P&ID is fitted to the view: the same drawing, scaled and shifted.
        AssertSame(xml, xml2, p => p.EndsWith("@x") || p.EndsWith("@y") || p.EndsWith("@Points") || p.EndsWith("Scale@X") || p.EndsWith("Scale@Y"));
        // Collects the x,y of every Position and connection-point Node outside the catalogue, in
        // document order, so index i refers to the same item in both copies.
        Func<XmlElement, List<double[]>> points = e => e.SelectNodes("//Position | //ConnectionPoints/Node").Cast<XmlElement>()
            .Where(n => n.SelectSingleNode("ancestor::ShapeCatalog") == null)
            .Select(n => new[] { double.Parse(n.GetAttribute("x"), CultureInfo.InvariantCulture), double.Parse(n.GetAttribute("y"), CultureInfo.InvariantCulture) }).ToList();
        List<double[]> p1 = points(xml), p2 = points(xml2);
        // The scale comes from the x spacing of the first two points: x 100 and 600 before, and 50
        // and 300 after, give k = 0.5. Those two points must differ in x. Every other point must
        // then follow the same k on both axes, to whole units.
        double k = (p2[1][0] - p2[0][0]) / (p1[1][0] - p1[0][0]);
        for (int i = 0; i < p1.Count; i++)
        {
            Assert.Equal(p2[0][0] + k * (p1[i][0] - p1[0][0]), p2[i][0], 0);
            Assert.Equal(p2[0][1] + k * (p1[i][1] - p1[0][1]), p2[i][1], 0);
        }
        AssertLinesMeetPorts(fs2, new[] { main.Name, rest.Name, feed.Name });

        // Every item names a shape of the ISO catalogue.
        XmlElement iso = Iso(fs2);
        var names = iso.SelectNodes("ShapeCatalogue/*/@ComponentName").Cast<XmlNode>().Select(n => n.Value).ToList();
        Assert.Equal(new[] { "PPID:Vessel.Drum", "Tee.Dot", "Terminator.Feed", "Terminator.Product", "Valve.Gate" }, names.OrderBy(n => n));
        foreach (XmlElement item in iso.SelectNodes("Equipment | //PipingComponent"))
            Assert.Contains(item.GetAttribute("ComponentName"), names);

        // New IDs after reopening do not repeat saved ones.
        var ids = new HashSet<string>(xml2.SelectNodes("//*[@Tag]/@ID").Cast<XmlNode>().Select(n => n.Value));
        Assert.DoesNotContain(fs2.AddBlock(700, 600, "Valve.Globe", "", 0).GetID(), ids);

        // Undoing the connection takes the nozzle away and brings the product end back.
        Undo(fs);
        XmlElement undone = Host.Copy(fs).DocumentElement;
        Assert.Null(undone.SelectSingleNode("Equipment/Nozzle"));
        // last() picks the segment's final component, which is its end at the drum.
        Assert.Equal("Terminator.Product", undone.SelectSingleNode("//PipingSegment[@ID='" + feed.Name + "']/PipingComponent[last()]/IconRef/@name").Value);
    }

    [Fact]
    public void ReducerSplitsASegmentOfTheReopenedPIDAndUndoJoinsIt()
    {
        Flowsheet fs = Reopen(Convert("pid.bkp"));
        XmlElement before = Host.Copy(fs).DocumentElement;
        var s5 = (PipingSegment)fs.SearchBlock("S5", Pfsobj.STREAM);
        InlineComponent reducer;
        InsertValve(fs, s5, "Reducer.Concentric", out reducer);
        // Adding this icon makes a Reducer, which splits the segment where the valve did not.
        Assert.IsType<Reducer>(reducer);
        XmlElement after = Host.Copy(fs).DocumentElement;
        // The saved form writes connections with lower-case fromid and toid. The split-off piece
        // runs from the reducer to "S5", and S5 now ends at the reducer.
        var split = after.SelectSingleNode("//PipingSegment[Connection/@fromid='" + reducer.GetID() + "']/Connection");
        Assert.Equal("S5", split.Attributes["toid"].Value);
        Assert.Equal(reducer.GetID(), after.SelectSingleNode("//PipingSegment[@ID='S5']/Connection/@toid").Value);

        Undo(fs);
        AssertSame(before, Host.Copy(fs).DocumentElement, p => p.StartsWith("/Flowsheet/GenericAttributes") || p.StartsWith("/Flowsheet/ShapeCatalog"));
    }

    [Fact]
    public void DeletedAndMergedSegmentsComeBackOnUndo()
    {
        Flowsheet fs = Convert("pid.bkp");
        XmlElement before = Host.Copy(fs).DocumentElement;
        PipingSegment s5 = (PipingSegment)fs.SearchBlock("S5", Pfsobj.STREAM);
        // The delete entry is recorded before the segment goes.
        fs.AddToHistory(HistoryCode.Add, HistorySubcode.Delete, s5);
        fs.DeleteObject(s5);
        Assert.Null(fs.SearchBlock("S5", Pfsobj.STREAM));
        Undo(fs);
        AssertSame(before, Host.Copy(fs).DocumentElement);
        var modified = new List<string>();
        fs.Redo(ref modified);
        // Redo reports the deleted segment as "DS S5", the same form of entry that Undo reports
        // and the Undo helper acts on.
        Assert.Contains("DS S5", modified);

        Flowsheet fs2 = Host.NewFlowsheet();
        fs2.CreatePID();
        fs2.PID.CreatePipingSystem("PS1");
        // Two separate runs in PS1, from 100 to 400 and from 500 to 800 at y 300, are merged into
        // one below.
        PipingSegment a = fs2.PID.CreatePipingSegment(fs2.AddBlock(100, 300, "Terminator.Feed", "", 0), fs2.AddBlock(400, 300, "Terminator.Product", "", 0), "PS1");
        PipingSegment b = fs2.PID.CreatePipingSegment(fs2.AddBlock(500, 300, "Terminator.Feed", "", 0), fs2.AddBlock(800, 300, "Terminator.Product", "", 0), "PS1");
        XmlElement apart = Host.Copy(fs2).DocumentElement;
        a.MergeSegment(fs2, b, 0);
        Assert.Single(fs2.PID.SearchPipingSystem("PS1").PipingSegments);
        Undo(fs2);
        AssertSame(apart, Host.Copy(fs2).DocumentElement);
    }

    [Fact]
    public void MovedAndTurnedEquipmentKeepsItsNozzlesAndLines()
    {
        // The heater turned and the valve flipped in the flowsheet before converting, then the
        // heater moved, turned back, moved back by undo in the P&ID: the pipes stay on its two
        // nozzles and leave them outwards.
        Flowsheet fs = Host.OpenBkp("pid.bkp");
        fs.SearchBlock("E1", Pfsobj.BLOCK).Modify(fs, (int)IconModify.RotateRight);
        fs.SearchBlock("V1", Pfsobj.BLOCK).Modify(fs, (int)IconModify.FlipX);
        InTempDir(dir => fs.ConvertToPID(false));
        Block e1 = fs.SearchBlock("E1", Pfsobj.BLOCK);
        string[] pipes = { "S4", "S5" };
        // Counts the Nozzle elements under E1 in the saved copy of a flowsheet.
        Func<Flowsheet, int> nozzles = f => Host.Copy(f).DocumentElement.SelectNodes("Equipment[@ID='E1']/Nozzle").Count;
        Assert.Equal(2, nozzles(fs));
        Assert.Equal(2, nozzles(Reopen(fs)));
        Flowsheet reopened = Reopen(fs);
        AssertLinesMeetPorts(reopened, new[] { "S1", "S4", "S5" });
        // Reopening twice checks that a reopened drawing saves in a form that reopens the same way
        // again.
        AssertLinesMeetPorts(Reopen(reopened), new[] { "S1", "S4", "S5" });

        fs.MapToMesh(e1);
        // Moves the heater 30 units along y.
        e1.Move(fs, 0, 30, null);
        AssertLinesMeetPorts(fs, pipes);
        foreach (string name in pipes)
        {
            // The end at the heater runs up or down into its nozzle.
            CenterLine line = ((PipingSegment)fs.SearchBlock(name, Pfsobj.STREAM)).GetLine(0);
            // S4 enters the heater at its end 1, and S5 leaves it at its end 0.
            int end = name == "S4" ? 1 : 0;
            double x0, y0;
            line.GetEnd(end, out x0, out y0);
            string[] p = line.Points.Trim().Split(' ');
            // The point next to the heater end is the second-to-last for end 1 and the second for
            // end 0. An equal x, to whole units, means the last run is vertical.
            string next = end == 1 ? p[p.Length - 2] : p[1];
            Assert.Equal(x0, double.Parse(next.Split(',')[0], CultureInfo.InvariantCulture), 0);
        }
        Assert.Equal(2, nozzles(Reopen(fs)));

        e1.Modify(fs, (int)IconModify.RotateLeft);
        AssertLinesMeetPorts(fs, pipes);
        Assert.Equal(2, nozzles(Reopen(fs)));
        Undo(fs);
        Undo(fs);
        AssertLinesMeetPorts(fs, pipes);
        Flowsheet fs2 = Reopen(fs);
        Assert.Equal(2, nozzles(fs2));
        AssertLinesMeetPorts(fs2, pipes);
    }

    [Fact]
    public void ValveMovedOnAPipeIntoATurnedHeaterKeepsItsLinesOnTheirPorts()
    {
        // With the heater turned, S4 runs over to it and comes down into its nozzle. A valve put
        // on the top run moves down: both lines stay on their ports and S4 still comes down.
        Flowsheet fs = Host.OpenBkp("pid.bkp");
        fs.SearchBlock("E1", Pfsobj.BLOCK).Modify(fs, (int)IconModify.RotateRight);
        InTempDir(dir => fs.ConvertToPID(false));
        var s4 = (PipingSegment)fs.SearchBlock("S4", Pfsobj.STREAM);
        // The valve is dropped at 595,350 on S4 and then moved 20 units down.
        var valve = (InlineComponent)fs.AddBlock(595, 350, "Valve.Gate", "", 0);
        s4.InsertInlineComponent(valve, false);
        valve.Move(fs, 0, 20, null);
        AssertLinesMeetPorts(fs, new[] { "S4" });
        double[] y = s4.GetLine(1).Points.Trim().Split(' ').Select(p => double.Parse(p.Split(',')[1], CultureInfo.InvariantCulture)).ToArray();
        // Y grows downwards, so a last point below its neighbour means S4 still comes down into
        // the nozzle.
        Assert.True(y[y.Length - 2] < y[y.Length - 1], s4.GetLine(1).Points);
    }

    [Fact]
    public void DeletedFeedTerminatorIsUndoneAndRedone()
    {
        Flowsheet fs = Convert("pid.bkp");
        // The feed terminator is the component at end 0 of S1.
        InlineComponent feed = ((PipingSegment)fs.SearchBlock("S1", Pfsobj.STREAM)).GetEndComponent(0);
        XmlElement before = Host.Copy(fs).DocumentElement;
        fs.AddToHistory(HistoryCode.Add, HistorySubcode.Delete, feed);
        fs.DeleteObject(feed);
        XmlElement deleted = Host.Copy(fs).DocumentElement;
        Undo(fs);
        AssertSame(before, Host.Copy(fs).DocumentElement);
        var modified = new List<string>();
        fs.Redo(ref modified);
        // Redo repeats the delete, so the copy must match the one taken right after it.
        AssertSame(deleted, Host.Copy(fs).DocumentElement);
    }

    [Fact]
    public void RefusedDiameterIsNotKeptAndTheSavedPIDReopens()
    {
        Flowsheet fs = Convert("pid.bkp");
        var s4 = (PipingSegment)fs.SearchBlock("S4", Pfsobj.STREAM);
        s4.Diameter = "80";
        // A value such as "100mm" throws, and the assert after it checks that the earlier value
        // "80" is kept and survives a reopen.
        Assert.Throws<FormatException>(() => s4.Diameter = "100mm");
        Assert.Equal("80", s4.Diameter);
        Assert.Equal("80", ((PipingSegment)Reopen(fs).SearchBlock("S4", Pfsobj.STREAM)).Diameter);
    }

    [Fact]
    public void PropertyBreakAndSignalLineAssociationAreSavedAndReopened()
    {
        XmlDocument doc = Host.Copy(Convert("pid.bkp"));
        XmlElement root = doc.DocumentElement;
        var system = (XmlElement)root.SelectSingleNode("PipingSystem");
        // Appending to InnerXml re-parses the system's whole content with the new PropertyBreak
        // added at the end.
        system.InnerXml += "<PropertyBreak ID=\"PB1\" Tag=\"PB1\" ComponentClass=\"PropertyBreak\"><Position x=\"10\" y=\"20\" angle=\"0\" /><Scale x=\"1\" y=\"1\" /></PropertyBreak>";
        var line = doc.CreateElement("SignalLine");
        line.InnerXml = "<Association Type=\"is a part of\" Tag=\"L1\" />";
        line.SetAttribute("ID", "SL1");
        line.SetAttribute("ComponentClass", "SignalLine");
        root.AppendChild(line);

        Flowsheet fs = Host.NewFlowsheet();
        // The edited XML is loaded into a fresh flowsheet and then reopened, so both elements must
        // survive a save as well as the first load.
        fs.LoadXml(root);
        Flowsheet fs2 = Reopen(fs);
        XmlElement saved = Host.Copy(fs2).DocumentElement;
        Assert.Equal("10", saved.SelectSingleNode("PipingSystem/PropertyBreak[@ID='PB1']/Position/@x").Value);
        Assert.Equal("L1", saved.SelectSingleNode("SignalLine[@ID='SL1']/Association/@Tag").Value);
        XmlElement iso = Iso(fs2);
        // In the ISO export the system element is PipingNetworkSystem, and the association tag is
        // written as TagName.
        Assert.NotNull(iso.SelectSingleNode("PipingNetworkSystem/PropertyBreak[@ID='PB1']"));
        Assert.Equal("L1", iso.SelectSingleNode("SignalLine[@ID='SL1']/Association/@TagName").Value);
    }
}
