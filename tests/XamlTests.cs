/*
 * Loads a sample flowsheet, writes it out as XAML in several variants (viewer canvas, queued
 * items, plain-WPF page, bare canvas, Sankey diagram), parses each output and checks it. Every
 * output goes through Gen, which parses the text and runs KeysResolve, so each test also checks
 * that resource keys are unique and resolvable. Positions are then compared in device pixels: the
 * helpers convert the flowsheet's world coordinates through fs.Env, which Sample sets up by
 * drawing before any output is written. CheckPlain holds the shared layout checks for the
 * plain-WPF variants.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Stream = pfslib.Stream;
using pfslib;
using Xunit;

public class XamlTests
{
    /// <summary>
    /// Used to read x:Key attributes.
    /// </summary>
    static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
    /// <summary>
    /// The viewer's control namespace; viewer output must map the "yy" prefix to it, and plain-WPF
    /// output must contain no element in it.
    /// </summary>
    static readonly XNamespace YY = "clr-namespace:PfsCtrl;assembly=PfsCtrl";

    /// <summary>Opens the sample as the host does and draws it, which sets the device coordinates.</summary>
    static Flowsheet Sample(string name = "sample.bkp")
    {
        var fs = Host.OpenBkp(name);
        fs.Draw0();
        return fs;
    }

    /// <summary>Writes one output and parses it: throws on malformed XML or an undeclared prefix.</summary>
    static XElement Gen(Action<StreamWriter> write)
    {
        // The writer is disposed before the buffer is read, so its pending text is flushed;
        // ToArray still works on a closed MemoryStream, and StreamWriter's default UTF-8 without a
        // byte-order mark decodes cleanly here.
        var ms = new MemoryStream();
        using (var sw = new StreamWriter(ms))
            write(sw);
        var root = XDocument.Parse(System.Text.Encoding.UTF8.GetString(ms.ToArray())).Root;
        KeysResolve(root);
        return root;
    }

    /// <summary>
    /// Keys are unique in each resource dictionary, and every {StaticResource K} must be defined as
    /// x:Key K earlier in the output, in the resources of the using element or of one of its
    /// ancestors (or in the dictionary it sits in).
    /// </summary>
    static void KeysResolve(XElement root)
    {
        // Kept in document order; it serves both for the dictionaries and as the pool searched for
        // key definitions.
        var all = root.DescendantsAndSelf().ToList();
        // Any element whose local name ends in ".Resources" counts as a dictionary, e.g.
        // Page.Resources or Canvas.Resources.
        foreach (var dict in all.Where(e => e.Name.LocalName.EndsWith(".Resources")))
        {
            // A child with no x:Key gives null, and Distinct merges the nulls, so two unkeyed
            // children in one dictionary also fail.
            var keys = dict.Elements().Select(d => (string)d.Attribute(X + "Key")).ToList();
            Assert.Equal(keys.Count, keys.Distinct().Count());
        }
        foreach (var e in all)
            foreach (var a in e.Attributes())
                foreach (Match m in Regex.Matches(a.Value, @"StaticResource (\w+)"))
                {
                    string key = m.Groups[1].Value;
                    var scope = e.AncestorsAndSelf().ToList();
                    // d.Parent.Parent is the element that owns the dictionary holding d: in Canvas
                    // > Canvas.Resources > Style x:Key, it is the Canvas. The definition must come
                    // earlier in document order and its owner must be e or one of e's ancestors.
                    bool found = all.Any(d => (string)d.Attribute(X + "Key") == key
                        && d.IsBefore(e) && scope.Contains(d.Parent.Parent));
                    Assert.True(found, "StaticResource " + key + " unresolved in <" + e.Name.LocalName + ">");
                }
    }

    static (int, int) Dvc(Flowsheet fs, float x, float y)
    {
        fs.Env.WcToDvc(x, y, out int ix, out int iy);
        return (ix, iy);
    }

    static (int, int) BlockDvc(Flowsheet fs, Block b)
    {
        // The double position is narrowed to float because WcToDvc takes floats.
        b.GetPosition(out double x, out double y);
        return Dvc(fs, (float)x, (float)y);
    }

    static (int, int) LabelDvc(Flowsheet fs, Block b)
    {
        // Streams report their label position directly in device pixels.
        if (b is Stream s)
        {
            s.GetLabelLocation(fs.Env, out int sx, out int sy);
            return (sx, sy);
        }
        // Other blocks keep a label offset in the private fields m_labx and m_laby, added to the
        // first point (m_bx[0], m_by[0]) in world coordinates and then converted; renaming either
        // field makes GetField return null and this helper throw.
        var f = BindingFlags.NonPublic | BindingFlags.Instance;
        var lx = (float[])typeof(Block).GetField("m_labx", f).GetValue(b);
        var ly = (float[])typeof(Block).GetField("m_laby", f).GetValue(b);
        return Dvc(fs, b.m_bx[0] + lx[0], b.m_by[0] + ly[0]);
    }

    static (int, int) Translate(XElement e)
    {
        // Takes the first TranslateTransform below e in document order, so an element's own
        // transform must come before any inside its children, such as its label's.
        var t = e.Descendants().First(d => d.Name.LocalName == "TranslateTransform");
        // The int casts throw if the output writes a non-integer, so positions must be whole
        // pixels.
        return ((int)t.Attribute("X"), (int)t.Attribute("Y"));
    }

    static string Points(Flowsheet fs, Stream s)
    {
        // Only the first route is compared, as exact text: vertices (10,20) and (30,40) give
        // "10,20 30,40 ", trailing space included.
        return string.Concat(s.m_Route[0].Select(v => { var (x, y) = Dvc(fs, v.m_X, v.m_Y); return x + "," + y + " "; }));
    }

    static void Near((int, int) expected, (int, int) actual)
    {
        // Labels may be off by up to 2 pixels on each axis: expected (100,50) accepts (102,48) but
        // not (103,50). Icons and routes are compared exactly.
        Assert.True(Math.Abs(expected.Item1 - actual.Item1) <= 2 && Math.Abs(expected.Item2 - actual.Item2) <= 2,
            "expected near " + expected + ", found " + actual);
    }

    /// <summary>The label canvas of an object: the one bound to LabelVisibility.</summary>
    static XElement Label(XElement obj)
    {
        // Single fails if the object has no such canvas or more than one.
        return obj.Descendants().Single(d => (string)d.Attribute("Visibility") == "{Binding XPath=LabelVisibility}");
    }

    /// <summary>
    /// Checks the drawing of a plain-WPF output (stand-alone page, bare canvas): each block of fs
    /// once, icon at its device position, label at its label position; each stream once with its
    /// route in device coordinates.
    /// </summary>
    static void CheckPlain(Flowsheet fs, XElement scope, string[] blocks, string[] streams, string[] terminals)
    {
        var canvases = scope.Descendants().Where(d => d.Name.LocalName == "Canvas").ToList();
        foreach (var name in blocks)
        {
            var b = fs.SearchBlock(name, Pfsobj.BLOCK);
            // Blocks are matched by a tooltip starting with "B1(", streams by one starting with
            // "S1 ("; the bracket also keeps "B1" from matching "B10(".
            var e = canvases.Single(c => ((string)c.Attribute("ToolTip") ?? "").StartsWith(name + "("));
            Assert.Equal(BlockDvc(fs, b), Translate(e));
            Near(LabelDvc(fs, b), Translate(Label(e)));
        }
        foreach (var name in terminals)
        {
            var at = BlockDvc(fs, fs.SearchBlock(name, Pfsobj.BLOCK));
            // Terminals are found by style and position rather than tooltip, and exactly one
            // canvas may match.
            Assert.Single(canvases, c => (string)c.Attribute("Style") == "{StaticResource Block}" && Translate(c) == at);
        }
        foreach (var name in streams)
        {
            var s = (Stream)fs.SearchBlock(name, Pfsobj.STREAM);
            var e = canvases.Single(c => ((string)c.Attribute("ToolTip") ?? "").StartsWith(name + " ("));
            // The route is the first Polyline that sets StrokeThickness; polylines without it are
            // passed over.
            var line = e.Descendants().First(d => d.Name.LocalName == "Polyline" && d.Attribute("StrokeThickness") != null);
            Assert.Equal(Points(fs, s), (string)line.Attribute("Points"));
            Near(LabelDvc(fs, s), Translate(Label(e)));
        }
    }

    static readonly string[] MainBlocks = { "B1", "B2", "H1" };
    static readonly string[] MainStreams = { "S1", "S2", "S3", "S4", "S5", "S6" };
    /// <summary>
    /// The same names appear in MainStreams; SearchBlock returns a different object for each
    /// because the kind passed (BLOCK or STREAM) decides the lookup.
    /// </summary>
    static readonly string[] Terminals = { "S1", "S2", "S5", "S6" };

    [Fact]
    public void ViewerCanvasQueueAndSimplePage()
    {
        var fs = Sample();
        var root = Gen(sw => fs.GenXaml(sw, false, false, null));
        Assert.Equal(YY.NamespaceName, root.GetNamespaceOfPrefix("yy").NamespaceName);
        // Grouped under keys such as "Block:B1" or "Stream:S3"; each later Single() asserts the
        // element was written exactly once.
        var ids = root.Descendants().Where(e => e.Name.Namespace == YY && e.Attribute("ID") != null)
            .GroupBy(e => e.Name.LocalName + ":" + (string)e.Attribute("ID")).ToDictionary(g => g.Key, g => g.ToList());
        foreach (var name in MainBlocks)
        {
            var b = fs.SearchBlock(name, Pfsobj.BLOCK);
            // H1 is written as a SubflowsheetBlock, the other blocks as Block.
            var e = ids[(name == "H1" ? "SubflowsheetBlock:" : "Block:") + name].Single();
            Assert.Equal(BlockDvc(fs, b), Translate(e));
            var label = e.Elements(YY + "Label").Single();
            Near(LabelDvc(fs, b), Translate(label));
        }
        foreach (var name in Terminals)
            Assert.Equal(BlockDvc(fs, fs.SearchBlock(name, Pfsobj.BLOCK)), Translate(ids["Terminal:" + name].Single()));
        foreach (var name in MainStreams)
        {
            var s = (Stream)fs.SearchBlock(name, Pfsobj.STREAM);
            var e = ids["Stream:" + name].Single();
            // Only direct children are searched here, unlike CheckPlain, so the route must sit
            // right under the yy:Stream element.
            var line = e.Elements().First(d => d.Name.LocalName == "Polyline" && d.Attribute("StrokeThickness") != null);
            Assert.Equal(Points(fs, s), (string)line.Attribute("Points"));
            Near(LabelDvc(fs, s), Translate(e.Elements(YY + "Label").Single()));
        }

        // Only what was queued since is written.
        var added = fs.AddBlock(400, 150, "FLASH2.V-DRUM1", "FLASH2", 0);
        // Drawing again gives the new block its device coordinates before it is queued and
        // written.
        fs.Draw0();
        fs.AddToQueue(added);
        var queued = Gen(sw => fs.GenXamlQueued(sw));
        // Single asserts that the queued output holds the added block and nothing else.
        var only = queued.Elements().Single();
        Assert.Equal(YY + "Block", only.Name);
        Assert.Equal(added.GetID(), (string)only.Attribute("ID"));
        Assert.Equal(BlockDvc(fs, added), Translate(only));
        Near(LabelDvc(fs, added), Translate(only.Element(YY + "Label")));

        // The simple page: plain WPF, its resources with it.
        var page = Gen(sw => fs.GenXaml(sw, true, false, null));
        Assert.Equal("Page", page.Name.LocalName);
        Assert.DoesNotContain(page.DescendantsAndSelf(), e => e.Name.Namespace == YY);
        // The added block must appear in the full page as well, looked up by its ID.
        CheckPlain(fs, page, MainBlocks.Concat(new[] { added.GetID() }).ToArray(), MainStreams, Terminals);
    }

    [Fact]
    public void StandAlonePageWithHierarchyLegendAndComposition()
    {
        var fs = Sample();
        var page = Gen(sw => fs.GenXamlFile(sw, true, true, false));
        var main = page.Descendants().Single(e => e.Name.LocalName == "UserControl" && (string)e.Attribute("Name") == "MAIN");
        var h1 = page.Descendants().Single(e => e.Name.LocalName == "UserControl" && (string)e.Attribute("Name") == "H1");
        CheckPlain(fs, main, MainBlocks, MainStreams, Terminals);
        // The subflowsheet is checked inside its own UserControl with its own blocks and streams,
        // and no terminals.
        CheckPlain(fs.Subflowsheet("H1"), h1, new[] { "B3" }, new[] { "S7", "S8", "S9" }, new string[0]);

        // Hierarchy tree with its triggers, the legend, the composition list and charts, zoom.
        var names = page.Descendants().Select(e => (string)e.Attribute("Name")).Where(n => n != null).ToList();
        Assert.Contains("TVMAIN", names);
        Assert.Contains("TVH1", names);
        Assert.Contains(page.Descendants(), e => e.Name.LocalName == "Trigger" && (string)e.Attribute("SourceName") == "TVH1");
        Assert.Contains(page.Descendants(), e => (string)e.Attribute("Style") == "{StaticResource Legend}");
        // Order matters: the last descendant's text of each ListBoxItem must give exactly these
        // three names in turn.
        Assert.Equal(new[] { "WATER", "METHANOL", "ETHANOL" },
            page.Descendants().Where(e => e.Name.LocalName == "ListBoxItem").Select(e => e.Descendants().Last().Value));
        Assert.Contains(page.Descendants(), e => (string)e.Attribute("Name") == "CompositionMAIN");
        // Mole and mass pie charts of each stream of MAIN, at the stream's label.
        foreach (var key in new[] { "Composition", "MassComposition" })
        {
            // Descendants("Chart") matches only elements with no namespace; the charts must follow
            // MainStreams order and sit exactly at each stream's label.
            var charts = main.Descendants().Single(e => (string)e.Attribute(X + "Key") == key).Descendants("Chart");
            Assert.Equal(MainStreams.Select(n => LabelDvc(fs, fs.SearchBlock(n, Pfsobj.STREAM))),
                charts.Select(c => ((int)c.Attribute("X"), (int)c.Attribute("Y"))));
        }
        Assert.Contains("ZoomScale", names);
        // The last child of the page root must carry the ScrollFrame style.
        Assert.Equal("{StaticResource ScrollFrame}", (string)page.Elements().Last().Attribute("Style"));
    }

    [Fact]
    public void PicturePageAndBareCanvas()
    {
        var fs = Sample();
        var picture = Gen(sw => fs.GenXamlFile(sw, true, true, true));
        // Unlike the page in the previous test, this variant defines no ScrollFrame resource.
        Assert.DoesNotContain(picture.Descendants(), e => (string)e.Attribute(X + "Key") == "ScrollFrame");
        var main = picture.Descendants().Single(e => e.Name.LocalName == "UserControl" && (string)e.Attribute("Name") == "MAIN");
        CheckPlain(fs, main, MainBlocks, MainStreams, Terminals);

        // Bare canvas with its own resources; every stream once, not also as a block.
        var canvas = Gen(sw => fs.GenXamlFile(sw, false, true, false));
        Assert.Equal("Canvas", canvas.Name.LocalName);
        CheckPlain(fs, canvas, MainBlocks, MainStreams, Terminals);

        // Without its own resources the canvas holds the viewer's controls: yy is declared.
        var viewer = Gen(sw => fs.GenXamlFile(sw, false, false, false));
        // Direct yy:Stream children only, each stream exactly once and in MainStreams order.
        Assert.Equal(MainStreams, viewer.Elements(YY + "Stream").Select(e => (string)e.Attribute("ID")));
    }

    [Fact]
    public void SankeyDiagram()
    {
        var fs = Sample();
        fs.SankeyFlowsheet = true;
        var viewer = Gen(sw => fs.GenSankeyXaml(sw, false));
        Assert.Equal(MainStreams, viewer.Elements(YY + "Stream").Select(e => (string)e.Attribute("ID")));

        // S3 runs from B1's centre to B2's centre; the largest flow is 20 wide, others in proportion.
        var s3 = viewer.Elements(YY + "Stream").Single(e => (string)e.Attribute("ID") == "S3").Elements().Last();
        var (x1, y1) = BlockDvc(fs, fs.SearchBlock("B1", Pfsobj.BLOCK));
        var (x2, y2) = BlockDvc(fs, fs.SearchBlock("B2", Pfsobj.BLOCK));
        // The path text is matched exactly, trailing space included, so it must be a single
        // straight segment.
        Assert.Equal("M " + x1 + "," + y1 + " L " + x2 + "," + y2 + " ", (string)s3.Attribute("Data"));
        Assert.Equal(20.0, (double)s3.Attribute("StrokeThickness"), 6);
        var s1 = viewer.Elements(YY + "Stream").Single(e => (string)e.Attribute("ID") == "S1").Elements().Last();
        // Precision 0 rounds both values: 20.0 * 1165 / 2503 is about 9.31, so the written
        // thickness must round to 9.
        Assert.Equal(20.0 * 1165 / 2503, (double)s1.Attribute("StrokeThickness"), 0);

        // One label per unit block, mixers left out, at the block's device position.
        var labels = viewer.Elements(YY + "Label").ToDictionary(e => e.Element(viewer.Name.Namespace + "TextBlock").Value, Translate);
        Assert.Equal(BlockDvc(fs, fs.SearchBlock("B2", Pfsobj.BLOCK)), labels["HEATER"]);
        Assert.Equal(BlockDvc(fs, fs.SearchBlock("H1", Pfsobj.BLOCK)), labels["HIERARCHY"]);
        Assert.False(labels.ContainsKey("MIXER"));

        var page = Gen(sw => fs.GenSankeyXaml(sw, true));
        Assert.Equal("Page", page.Name.LocalName);
        // Transparent paths are excluded; six is one per main stream.
        Assert.Equal(6, page.Descendants().Count(e => e.Name.LocalName == "Path" && (string)e.Attribute("Stroke") != "Transparent"));
    }

    [Fact]
    public void PageVariantsKeepTheirKeys()
    {
        // Small size takes the small stream resources; the legend still finds its line styles.
        var fs = Sample();
        // Must be set before the output is generated.
        fs.m_bSmallSize = true;
        var small = Gen(sw => fs.GenXamlFile(sw, true, true, false));
        Assert.Contains(small.Descendants(), e => (string)e.Attribute("Style") == "{StaticResource Stream}");

        // Heat and work streams, no hierarchy: the one flowsheet is shown at once.
        var second = Sample("second.bkp");
        var page = Gen(sw => second.GenXamlFile(sw, true, true, false));
        Assert.DoesNotContain(page.Descendants(), e => e.Name.LocalName == "TreeView");
        // With no tree to switch views, MAIN has to be visible from the start.
        Assert.Equal("Visible", (string)page.Descendants().Single(e => (string)e.Attribute("Name") == "MAIN").Attribute("Visibility"));
        var legend = page.Descendants().Single(e => (string)e.Attribute(X + "Key") == "Legend");
        var texts = legend.Descendants().Select(e => (string)e.Attribute("Text")).Where(t => t != null).ToList();
        Assert.Contains("Heat", texts);
        Assert.Contains("Work", texts);
        // These outputs are discarded; Gen's parse and key checks are the whole test for them.
        Gen(sw => second.GenXaml(sw, false, false, null));
        Gen(sw => second.GenXamlFile(sw, false, true, false));
    }
}
