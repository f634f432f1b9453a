/*
 * Opens the sample backup through Host or builds sheets by hand, saves them through SaveXml or
 * GetXml, and reopens the saved XML with Reopen. SameSheet then checks the reopened sheet against
 * the saved one, recursing into subflowsheets. It compares names and texts exactly and coordinates
 * within one pixel. Other tests walk sections and nested sheet names, and check the viewport
 * mapping, grid snap and a load made before the window has a size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using pfslib;
using Xunit;

/// <summary>
/// Saving and reopening the layout, the view rules the zoom test leaves open,
/// and sections and subflowsheets.
/// </summary>
public class LayoutTests
{
    /// <summary>
    /// Every element of the saved layout is in this namespace, so XPath only finds them through a
    /// prefix bound to it.
    /// </summary>
    const string Pfs = "http://localhost/pfs";

    /// <summary>
    /// Binds "p" to the layout namespace; an unprefixed step such as /Flowsheet would match nothing
    /// in a saved layout.
    /// </summary>
    static XmlNamespaceManager Ns(XmlDocument doc)
    {
        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("p", Pfs);
        return ns;
    }

    /// <summary>
    /// Reparses the text into a separate document, so loading or saving again cannot change the
    /// document being compared; Host notes that GetXml hands back one reused document.
    /// </summary>
    static XmlDocument Copy(XmlDocument doc)
    {
        var copy = new XmlDocument();
        copy.LoadXml(doc.OuterXml);
        return copy;
    }

    /// <summary>
    /// Reopens the way Host.OpenBkp does: default icons, a 1000 by 700 window, then Draw0 after the
    /// load and before anything is read back.
    /// </summary>
    static Flowsheet Reopen(XmlDocument doc)
    {
        var fs = Host.NewFlowsheet();
        fs.LoadXml(doc.DocumentElement);
        fs.Draw0();
        return fs;
    }

    /// <summary>
    /// Only direct children are taken, so blocks of subflowsheets are not mixed in; SameSheet
    /// reaches them by recursion. A repeated name makes ToDictionary throw, so each name must be
    /// unique in its sheet.
    /// </summary>
    static Dictionary<string, XmlElement> Children(XmlElement sheet, string name)
    {
        var list = sheet.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == name).ToList();
        var map = list.ToDictionary(e => e.GetAttribute("name"));
        Assert.Equal(list.Count, map.Count);
        return map;
    }

    /// <summary>
    /// Gives null when no child matches. With index set, only a child whose index attribute equals
    /// it counts, as with a stream's Location "0".
    /// </summary>
    static XmlElement Child(XmlElement e, string name, string index = null)
    {
        return e.ChildNodes.OfType<XmlElement>().FirstOrDefault(c => c.LocalName == name && (index == null || c.GetAttribute("index") == index));
    }

    // Device coordinates are whole pixels and the reopened sheet is fitted again, so a point may
    // land one pixel over.
    static void Near(string a, string b, string what)
    {
        // For example "120" against "121" passes, while "120" against "122" fails.
        Assert.True(Math.Abs(double.Parse(a) - double.Parse(b)) <= 1, what + ": " + a + " / " + b);
    }

    static void SamePoint(XmlElement a, XmlElement b, string what)
    {
        // Absent on both sides passes; absent on one side fails.
        Assert.True((a == null) == (b == null), what);
        if (a == null)
            return;
        Near(a.GetAttribute("x"), b.GetAttribute("x"), what);
        Near(a.GetAttribute("y"), b.GetAttribute("y"), what);
    }

    /// <summary>Blocks, streams and subflowsheets of two saved sheets, to the pixel.</summary>
    static void SameSheet(XmlElement a, XmlElement b, string sheet)
    {
        // Owner and sections must match as exact text, or be absent from both.
        Assert.Equal(Child(a, "OwnerBlock")?.InnerText, Child(b, "OwnerBlock")?.InnerText);
        Assert.Equal(Child(a, "Sections")?.OuterXml, Child(b, "Sections")?.OuterXml);

        var blocks = Children(a, "Block");
        var blocks2 = Children(b, "Block");
        // Names are compared sorted, so the element order in the file may change.
        Assert.Equal(blocks.Keys.OrderBy(k => k), blocks2.Keys.OrderBy(k => k));
        foreach (var name in blocks.Keys)
        {
            XmlElement x = blocks[name], y = blocks2[name];
            string what = sheet + " block " + name;
            Assert.Equal(x.GetAttribute("modelname"), y.GetAttribute("modelname"));
            Assert.Equal(x.GetAttribute("iconname"), y.GetAttribute("iconname"));
            Assert.Equal(Child(x, "terminal")?.InnerText, Child(y, "terminal")?.InnerText);
            // IconSize and Section are read with no null check, so every block in a must have
            // both, and they must match exactly.
            Assert.Equal(Child(x, "IconSize").OuterXml, Child(y, "IconSize").OuterXml);
            Assert.Equal(Child(x, "Section").OuterXml, Child(y, "Section").OuterXml);
            SamePoint(Child(x, "Location"), Child(y, "Location"), what);
            SamePoint(Child(x, "LabelAt"), Child(y, "LabelAt"), what + " label");
        }

        var streams = Children(a, "Stream");
        var streams2 = Children(b, "Stream");
        Assert.Equal(streams.Keys.OrderBy(k => k), streams2.Keys.OrderBy(k => k));
        foreach (var name in streams.Keys)
        {
            XmlElement x = streams[name], y = streams2[name];
            string what = sheet + " stream " + name;
            // GetAttribute gives "" for a missing attribute, so a stream with no terminal
            // attribute on either side matches.
            Assert.Equal(x.GetAttribute("terminal"), y.GetAttribute("terminal"));
            Assert.Equal(Child(x, "SourceBlock")?.OuterXml, Child(y, "SourceBlock")?.OuterXml);
            Assert.Equal(Child(x, "SinkBlock")?.OuterXml, Child(y, "SinkBlock")?.OuterXml);
            SamePoint(Child(x, "Location", "0"), Child(y, "Location", "0"), what);
            SamePoint(Child(x, "LabelAt", "0"), Child(y, "LabelAt", "0"), what + " label");
            // Splitting on spaces and commas gives one number per coordinate, so "10,20 30,40"
            // becomes four numbers. At least four means at least two points.
            string[] p = Child(x, "StreamRoute", "0").GetAttribute("points").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            string[] q = Child(y, "StreamRoute", "0").GetAttribute("points").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            Assert.True(p.Length >= 4 && p.Length == q.Length, what + " route " + string.Join(" ", p) + " / " + string.Join(" ", q));
            for (int i = 0; i < p.Length; i++)
                Near(p[i], q[i], what + " route");
        }

        // Either both sheets have subflowsheets or neither does. The names are compared without
        // sorting.
        var subs = Child(a, "Subflowsheets");
        var subs2 = Child(b, "Subflowsheets");
        Assert.Equal(subs == null, subs2 == null);
        if (subs == null)
            return;
        var sheets = Children(subs, "Flowsheet");
        var sheets2 = Children(subs2, "Flowsheet");
        Assert.Equal(sheets.Keys, sheets2.Keys);
        foreach (var name in sheets.Keys)
            SameSheet(sheets[name], sheets2[name], name);
    }

    [Fact]
    public void SavedBackupLayoutReopensToThePixel()
    {
        Flowsheet fs = Host.OpenBkp("sample.bkp");
        // A turned, scaled block with its label moved, as the user leaves it.
        Block b2 = fs.SearchBlock("B2", Pfsobj.BLOCK);
        // B2 is turned, scaled and given a moved label, so the save has to carry all three.
        b2.Modify(fs, (int)IconModify.RotateRight);
        b2.SetScale(fs, 1.5);
        b2.GetPosition(out double x, out double y);
        // The label goes half a unit right of the block's position and one unit down in y.
        b2.MoveLabel(fs, (float)x + 0.5f, (float)y - 1f, 0);
        fs.Draw0();

        // Goes through a temporary file, so this checks what SaveXml writes, not only GetXml.
        XmlDocument saved = Host.Saved(fs);
        var ns = Ns(saved);
        Assert.Equal("2", saved.DocumentElement.GetAttribute("version"));
        // The scale is written as the text "1.5".
        Assert.Equal("1.5", ((XmlElement)saved.SelectSingleNode("/p:Flowsheet/p:Block[@name='B2']/p:IconSize", ns)).GetAttribute("scale"));
        Assert.NotNull(saved.SelectSingleNode("/p:Flowsheet/p:Subflowsheets/p:Flowsheet[@name='H1']/p:Block[@name='B3']", ns));

        // The reopened sheet's GetXml is compared with the file SaveXml wrote.
        Flowsheet again = Reopen(Copy(saved));
        XmlDocument resaved = again.GetXml();
        SameSheet(saved.DocumentElement, resaved.DocumentElement, "main");
        Assert.Equal("H1", again.Subflowsheet("H1").OwnerName);

        // The reopened layout reopens the same way again.
        SameSheet(Copy(resaved).DocumentElement, Reopen(Copy(resaved)).GetXml().DocumentElement, "main");
    }

    [Fact]
    public void OneBlockAndStreamGoThroughGenXml()
    {
        Flowsheet fs = Host.OpenBkp("sample.bkp");
        // B1 gets its own copy of its icon, with one port more than the library's.
        Block b1 = fs.SearchBlock("B1", Pfsobj.BLOCK);
        // A deep clone, so the library's icon keeps its own ports. The extra port copies B1's
        // first Port element under the name EXTRA, at Y 20.
        var icon = (XmlElement)b1.Icon.XmlNode.CloneNode(true);
        var port = (XmlElement)icon.ChildNodes.OfType<XmlElement>().First(e => e.LocalName == "Port").CloneNode(true);
        port.SetAttribute("name", "EXTRA");
        port.SetAttribute("Y", "20");
        icon.AppendChild(port);
        // After CloneIcon, B1 draws from its own icon instead of the library's.
        b1.CloneIcon(icon);
        fs.Draw0();

        var doc = new XmlDocument();
        // All three nodes are made in one document that they are never appended to; each is only
        // read back below.
        XmlNode n1 = fs.GenXml(b1, doc);
        XmlNode n2 = fs.GenXml(fs.SearchBlock("B2", Pfsobj.BLOCK), doc);
        XmlNode n3 = fs.GenXml((pfslib.Stream)fs.SearchObject("S3", Pfsobj.STREAM), doc);

        // Device coordinates are read through the viewport, so the target shows the same view.
        var fs2 = Host.NewFlowsheet();
        fs.Env.GetViewport(out float l, out float t, out float r, out float b, out float s);
        fs2.Env.SetViewport(l, t, r, b, s);
        // Both blocks are loaded before the stream that names them. ConnectPorts comes after all
        // three loads and before Draw0.
        Block c1 = fs2.LoadBlockXml(n1, true);
        Block c2 = fs2.LoadBlockXml(n2, true);
        pfslib.Stream c3 = fs2.LoadStreamXml(n3, true);
        fs2.ConnectPorts();
        fs2.Draw0();

        // The library's two ports come first and EXTRA last, which shows that the cloned icon
        // travelled inside the block's XML.
        Assert.Equal(new[] { "F(IN)", "P(OUT)", "EXTRA" }, c1.Ports.Select(p => p.IconPortName));
        Assert.Equal(3, c1.Icon.NumberOfPorts);
        var doc2 = new XmlDocument();
        // Each block's regenerated XML must match the first in these four parts exactly, with no
        // pixel tolerance.
        foreach (var pair in new[] { Tuple.Create(n1, fs2.GenXml(c1, doc2)), Tuple.Create(n2, fs2.GenXml(c2, doc2)) })
        {
            foreach (string part in new[] { "Location", "LabelAt", "IconSize", "Icon" })
                Assert.Equal(Child((XmlElement)pair.Item1, part)?.OuterXml, Child((XmlElement)pair.Item2, part)?.OuterXml);
        }
        var s2 = (XmlElement)fs2.GenXml(c3, doc2);
        foreach (string part in new[] { "SourceBlock", "SinkBlock", "Location", "LabelAt" })
            Assert.Equal(Child((XmlElement)n3, part).OuterXml, Child(s2, part).OuterXml);
        // Unlike SameSheet, the route must match to the last digit here.
        Assert.Equal(Child((XmlElement)n3, "StreamRoute").GetAttribute("points"), Child(s2, "StreamRoute").GetAttribute("points"));
    }

    /// <summary>
    /// The sample has two sections; asking for the name past the last one gives "". With only two
    /// sections, the next section in either direction from PREP is SEP.
    /// </summary>
    static void WalkSample(Flowsheet fs)
    {
        Assert.Equal(2, fs.SectionsCount);
        Assert.Equal(new[] { "PREP", "SEP", "" }, new[] { fs.SectionName(0), fs.SectionName(1), fs.SectionName(2) });
        fs.ViewSection("SEP");
        Assert.Equal("PREP", fs.NextSection(true));
        fs.ViewSection("PREP");
        Assert.Equal("SEP", fs.NextSection(false));
        Assert.Equal("SEP", fs.NextSection(true));

        Assert.Equal(1, fs.SubflowsheetsCount(false));
        Assert.Equal("H1", fs.SubflowsheetName(0, true));
        Flowsheet h1 = fs.Subflowsheet("H1");
        // H1 is found both by its short name and by its full name, and "(PARENT)" leads from H1
        // back to the main sheet.
        Assert.Same(h1, fs.SearchFlowsheet("H1"));
        Assert.Same(h1, fs.SearchFlowsheetFullName("H1"));
        Assert.Same(fs, h1.SearchFlowsheet("(PARENT)"));
        Assert.Equal("H1", fs.NextFlowsheet(true, "H1"));
        Assert.Equal("H1", h1.OwnerName);
        Assert.Equal("FLASH", h1.SectionName(0));
        Assert.NotNull(h1.SearchBlock("B3", Pfsobj.BLOCK));
        // B3 lives only in H1, so a search on the main sheet does not reach it.
        Assert.Null(fs.SearchBlock("B3", Pfsobj.BLOCK));
        var names = new List<string>();
        fs.GetFlowsheetNames(ref names);
        Assert.Equal("H1", names.Last());
        Assert.Equal(2, names.Count);
    }

    [Fact]
    public void RouteOfMoreThanFiftyPointsReopens()
    {
        // A stream drawn as a staircase of 64 points from B1 down to B2.
        var fs = Host.NewFlowsheet();
        Port from = fs.AddBlock(100, 200, "HEATER.BLOCK", null, 0, "B1").SearchPort("P(OUT)");
        Port to = fs.AddBlock(900, 500, "HEATER.BLOCK", null, 0, "B2").SearchPort("F(IN)");
        from.GetLocation(out float fx, out float fy, false);
        to.GetLocation(out float tx, out float ty, false);
        fs.Env.WcToDvc(fx, fy, out int x0, out int y0);
        fs.Env.WcToDvc(tx, ty, out int x1, out int y1);
        var pts = new System.Drawing.Point[64];
        // Integer division makes a staircase. i=0 gives (x0, y0), i=1 moves x by a 32nd of the
        // span, i=2 moves y by a 31st. i=62 reaches (x0 + 31*(x1-x0)/32, y1), and point 63 closes
        // the route at (x1, y1).
        for (int i = 0; i < 63; i++)
            pts[i] = new System.Drawing.Point(x0 + (i + 1) / 2 * (x1 - x0) / 32, y0 + i / 2 * (y1 - y0) / 31);
        pts[63] = new System.Drawing.Point(x1, y1);
        var s = fs.CreateStream(new[] { from, to }, pts, null, null);
        fs.ZoomView(3);
        fs.Draw0();

        XmlDocument saved = Host.Saved(fs);
        string points = Child(Children(saved.DocumentElement, "Stream")[s.GetID()], "StreamRoute", "0").GetAttribute("points");
        // All 64 points are written, and the reopened sheet writes the same text.
        Assert.Equal(64, points.Trim().Split(' ').Length);
        XmlElement again = Children(Reopen(saved).GetXml().DocumentElement, "Stream")[s.GetID()];
        Assert.Equal(points, Child(again, "StreamRoute", "0").GetAttribute("points"));
    }

    [Fact]
    public void BackupSectionsAndSubflowsheetWalkTheSameAfterReopening()
    {
        Flowsheet fs = Host.OpenBkp("sample.bkp");
        WalkSample(fs);
        WalkSample(Reopen(Copy(fs.GetXml())));
    }

    [Fact]
    public void ViewSectionHidesTheOtherSections()
    {
        Flowsheet fs = Host.OpenBkp("sample.bkp");
        fs.ZoomView(3);
        // The fitted width with every section shown, used as the reference for the narrower fit
        // below.
        fs.Env.GetViewport(out float xl, out _, out float xr, out _, out _);

        fs.Env.ViewAllSections = false;
        fs.ViewSection("PREP");
        Assert.True(fs.SearchBlock("B1", Pfsobj.BLOCK).IsVisible(fs.Env));
        Assert.False(fs.SearchBlock("H1", Pfsobj.BLOCK).IsVisible(fs.Env));
        Assert.True(fs.SearchObject("S1", Pfsobj.STREAM).IsVisible(fs.Env));
        Assert.False(fs.SearchObject("S5", Pfsobj.STREAM).IsVisible(fs.Env));
        // The fit takes in the shown section only.
        fs.ZoomView(3);
        fs.Env.GetViewport(out float pl, out _, out float pr, out _, out _);
        // Fitting to PREP alone must span less than 80% of the full fitted width.
        Assert.True(pr - pl < (xr - xl) * 0.8, pl + ".." + pr);

        fs.ViewSection("SEP");
        Assert.False(fs.SearchBlock("B1", Pfsobj.BLOCK).IsVisible(fs.Env));
        Assert.True(fs.SearchBlock("H1", Pfsobj.BLOCK).IsVisible(fs.Env));

        fs.Env.ViewAllSections = true;
        // Turning ViewAllSections back on shows B1 again without another ViewSection.
        Assert.True(fs.SearchBlock("B1", Pfsobj.BLOCK).IsVisible(fs.Env));
    }

    [Fact]
    public void NestedSheetsByDottedNames()
    {
        Flowsheet fs = Host.NewFlowsheet();
        var a = new Flowsheet();
        var b = new Flowsheet();
        var c = new Flowsheet();
        // AddSheet places a sheet by its dotted path; SetOwner is a separate call that gives the
        // sheet its owner and short name.
        fs.AddSheet(a, "A");
        a.SetOwner("A", fs);
        fs.AddSheet(b, "A.B");
        b.SetOwner("B", a);
        fs.AddSheet(c, "C");
        c.SetOwner("C", fs);
        // A dotted name under a sheet that does not exist adds nothing.
        fs.AddSheet(new Flowsheet(), "Z.Y");

        // false counts only the top level (A and C); true also counts A.B. Past the last index,
        // SubflowsheetName gives "".
        Assert.Equal(2, fs.SubflowsheetsCount(false));
        Assert.Equal(3, fs.SubflowsheetsCount(true));
        Assert.Equal(new[] { "A", "A.B", "C", "" }, Enumerable.Range(0, 4).Select(i => fs.SubflowsheetName(i, true)));
        Assert.Equal("C", fs.SubflowsheetName(1, false));
        // Subflowsheet takes full dotted names only, while SearchFlowsheet also finds a short name
        // at any depth.
        Assert.Same(b, fs.Subflowsheet("A.B"));
        Assert.Null(fs.Subflowsheet("A.X"));
        Assert.Null(fs.Subflowsheet("B"));
        Assert.Same(b, fs.SearchFlowsheet("B"));
        Assert.Same(b, fs.SearchFlowsheetFullName("A.B"));
        Assert.Null(fs.SearchFlowsheetFullName("B"));
        Assert.Equal("A.B", b.FullName);
        Assert.Equal("A.B", b.OwnerName);
        // Next and previous wrap at both ends and give full names.
        Assert.Equal("C", fs.NextFlowsheet(true, "A"));
        Assert.Equal("A", fs.NextFlowsheet(true, "C"));
        Assert.Equal("C", fs.NextFlowsheet(false, "A"));
        Assert.Equal("A.B", a.NextFlowsheet(true, "B"));
        // A name that is not found gives "", not an exception.
        Assert.Equal("", fs.NextFlowsheet(true, "X"));
        var names = new List<string>();
        fs.GetFlowsheetNames(ref names);
        // After its first entry, names lists short names depth first: A, then its child B, then C.
        Assert.Equal(new[] { "A", "B", "C" }, names.Skip(1));

        // Saved and reopened, the nesting, full names and owners stay.
        Flowsheet fs2 = Reopen(Copy(fs.GetXml()));
        Assert.Equal(3, fs2.SubflowsheetsCount(true));
        Assert.Equal("A.B", fs2.Subflowsheet("A.B").FullName);
        Assert.Equal("A.B", fs2.Subflowsheet("A.B").OwnerName);

        // Clear drops the subflowsheets at every level.
        fs.Clear();
        Assert.Equal(0, fs.SubflowsheetsCount(true));
        Assert.Null(fs.Subflowsheet("A"));
    }

    [Fact]
    public void ViewportMapsCornersAndZoomScale()
    {
        var fs = Host.NewFlowsheet(width: 800, height: 400);
        // The view spans 20 units across 800 pixels and 10 units down 400 pixels, which is 40
        // pixels a unit on both axes. World y 10 is at pixel row 0.
        fs.Env.SetViewport(0, 10, 20, 0, 0.025f);
        fs.Env.GetViewport(out float xl, out float yt, out float xr, out float yb, out float scale);
        Assert.Equal(new[] { 0f, 10f, 20f, 0f, 0.025f }, new[] { xl, yt, xr, yb, scale });
        fs.Env.WcToDvc(0f, 10f, out int x0, out int y0);
        fs.Env.WcToDvc(20f, 0f, out int x1, out int y1);
        Assert.Equal(new[] { 0, 0, 800, 400 }, new[] { x0, y0, x1, y1 });

        // The ratio to the window along the axis that limits the fit.
        Assert.Equal(1f, fs.ZoomScale(0, 10, 10, 0), 4);
        Assert.Equal(2f, fs.ZoomScale(0, 40, 10, 0), 4);
        Assert.Equal(2f, fs.ZoomScale(0, 10, 20, 0), 4);
    }

    [Fact]
    public void SnapPutsNewBlocksOnTheGrid()
    {
        var fs = Host.NewFlowsheet(width: 800, height: 400);
        // Here too it is 40 pixels a unit: pixel 510 is -10 + 510/40 = 2.75. With a grid of 0.5,
        // 2.75 is 5.5 steps and rounds to 6, giving 3.0; 6.75 is 13.5 steps, giving 7.0; -2.75
        // gives -3.0.
        fs.Env.SetViewport(-10, 10, 10, 0, 0.025f);
        fs.Env.Grid = 0.5;
        fs.Env.SnapOn = true;
        // Pixel (510, 130) is world (2.75, 6.75) and pixel (290, 130) is (-2.75, 6.75): halves
        // round away from zero.
        fs.AddBlock(510, 130, "HEATER.BLOCK", null, 0, "B1").GetPosition(out double x, out double y);
        Assert.Equal(3.0, x, 5);
        Assert.Equal(7.0, y, 5);
        fs.AddBlock(290, 130, "HEATER.BLOCK", null, 0, "B2").GetPosition(out x, out y);
        Assert.Equal(-3.0, x, 5);

        fs.Env.SnapOn = false;
        fs.AddBlock(510, 130, "HEATER.BLOCK", null, 0, "B3").GetPosition(out x, out y);
        Assert.Equal(2.75, x, 5);
        Assert.Equal(6.75, y, 5);

        // The extents change once for the new blocks, then stay.
        Assert.True(fs.CalcSize());
        Assert.False(fs.CalcSize());
    }

    [Fact]
    public void ZeroSizeLoadIsPlacedWhenResized()
    {
        // The load runs while the window has no size; the sum is checked, so both sides must be
        // zero.
        var fs = Host.NewFlowsheet(width: 0, height: 0);
        string path = Host.Data("sample.bkp");
        fs.LoadPFD(new PfsStreamReader(path), new BkpParser().Open(path), "bkp");
        fs.GetSize(out int w, out int h);
        Assert.Equal(0, w + h);

        // Sized and fitted, the drawing is placed as if it had been loaded at that size.
        fs.Resize(1000, 700);
        fs.ZoomView(3);
        Flowsheet sized = Host.OpenBkp("sample.bkp");
        fs.Env.GetViewport(out float l, out float t, out float r, out float b, out float s);
        sized.Env.GetViewport(out float l2, out float t2, out float r2, out float b2, out float s2);
        float[] want = { l2, t2, r2, b2, s2 }, got = { l, t, r, b, s };
        for (int i = 0; i < want.Length; i++)
            Assert.Equal(want[i], got[i], 4);
    }
}
