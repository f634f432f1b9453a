/*
 * Renders flowsheets to SVG and checks the markup: sample.bkp, a second-kind XML file loaded with
 * its own icon set, and a drawing XML. Svg writes the SVG into memory and parses it, and Ns binds
 * the SVG namespace for XPath. AssertDrawn checks the block and stream groups under one scope, and
 * AssertSelfContained checks ids, links and script functions across the whole document. Passing
 * true to GenSvg gives a static page with no script; passing false gives the interactive page with
 * hidden subflowsheet layers, panels, palettes and a script.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using pfslib;
using Xunit;

public class SvgTests
{
    const string SvgNs = "http://www.w3.org/2000/svg";

    /// <summary>
    /// AssertDrawn looks for each of these as a block group with a "Block: " desc. Stream groups
    /// use the "S:" prefix, so a stream name listed here can still have a unique id.
    /// </summary>
    static readonly string[] TopBlocks = { "B1", "B2", "H1", "S1", "S2", "S5", "S6" };
    static readonly string[] TopStreams = { "S1", "S2", "S3", "S4", "S5", "S6" };
    /// <summary>
    /// These are looked for only inside the H1 layer, not on the top sheet.
    /// </summary>
    static readonly string[] SubBlocks = { "B3", "S7", "S8", "S9" };
    static readonly string[] SubStreams = { "S7", "S8", "S9" };

    static Flowsheet Sample()
    {
        return Host.OpenBkp("sample.bkp");
    }

    /// <summary>
    /// The writer is disposed before ToArray so its buffered text reaches the MemoryStream. ToArray
    /// still works after the stream is closed.
    /// </summary>
    static XmlDocument Svg(Flowsheet fs, bool bStandAlone)
    {
        var ms = new MemoryStream();
        using (var sw = new StreamWriter(ms))
            fs.GenSvg(sw, bStandAlone);
        var doc = new XmlDocument();
        doc.LoadXml(System.Text.Encoding.UTF8.GetString(ms.ToArray()));
        return doc;
    }

    /// <summary>
    /// XPath has no default namespace, so every SVG element name needs the "s" prefix to match.
    /// </summary>
    static XmlNamespaceManager Ns(XmlDocument doc)
    {
        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("s", SvgNs);
        return ns;
    }

    /// <summary>
    /// Each block is a group with its desc and its icon placed away from the origin; each stream a
    /// group with a route in device coordinates. Looked for under scope only.
    /// </summary>
    static void AssertDrawn(XmlNode scope, XmlNamespaceManager ns, string[] blocks, string[] streams)
    {
        foreach (string b in blocks)
        {
            // The ".//" path searches below scope only, so an element drawn only in another layer
            // fails here.
            var g = scope.SelectSingleNode(".//s:g[@id='" + b + "']", ns);
            Assert.True(g != null, "block " + b + " not drawn");
            Assert.Equal("Block: " + b, g.SelectSingleNode("s:desc", ns).InnerText);
            var icon = (XmlElement)g.SelectSingleNode("s:g[@id='" + b + ":icon']", ns);
            // An icon transform that starts with translate(0 0) means the icon was never moved to
            // the block's position.
            Assert.True(icon != null && !icon.GetAttribute("transform").StartsWith("translate(0 0)"), "block " + b + " icon");
        }
        foreach (string s in streams)
        {
            var g = scope.SelectSingleNode(".//s:g[@id='S:" + s + "']", ns);
            Assert.True(g != null, "stream " + s + " not drawn");
            Assert.Equal("Stream: " + s, g.SelectSingleNode("s:g/s:desc", ns).InnerText);
            string d = ((XmlElement)g.SelectSingleNode("s:g/s:path", ns)).GetAttribute("d");
            // The route is a move followed by at least one line segment, with integer coordinates,
            // each followed by a space. The next check rejects a route whose numbers are all zero.
            Assert.Matches(@"^M \d+ \d+ (L \d+ \d+ )+$", d);
            Assert.Contains(Regex.Matches(d, @"\d+").Cast<Match>(), m => m.Value != "0");
        }
    }

    /// <summary>
    /// Every id is unique, every local reference (xlink:href, getElementById with a literal) finds
    /// its element, every function named in an on* attribute or called bare in a script (outside
    /// comment lines and strings) is defined by a script of the document, and no XAML markup is left in it.
    /// </summary>
    static void AssertSelfContained(XmlDocument doc)
    {
        var ids = new HashSet<string>();
        var handlers = new HashSet<string>();
        var scripts = "";
        foreach (XmlElement e in doc.SelectNodes("//*"))
        {
            // The lowercase-first name pattern rejects capitalised element names, such as XAML
            // ones.
            Assert.Equal(SvgNs, e.NamespaceURI);
            Assert.Matches("^[a-z][A-Za-z]*$", e.LocalName);
            if (e.HasAttribute("id"))
                Assert.True(ids.Add(e.GetAttribute("id")), "id " + e.GetAttribute("id") + " twice");
            foreach (XmlAttribute a in e.Attributes)
            {
                // The lookbehind skips member calls, so in onclick="pick(evt.target.go())" only
                // "pick" is collected.
                if (a.LocalName.StartsWith("on"))
                    foreach (Match m in Regex.Matches(a.Value, @"(?<![\w$.])([A-Za-z_$][\w$]*)\s*\("))
                        handlers.Add(m.Groups[1].Value);
            }
            if (e.LocalName == "script")
                scripts += Regex.Replace(e.InnerText, @"^\s*//.*$", "", RegexOptions.Multiline) + "\n";
        }
        // This matches href in any namespace, but the value is read from the xlink namespace. A
        // plain href would read as empty and fail the "#" check.
        foreach (XmlElement e in doc.SelectNodes("//*[@*[local-name()='href']]"))
        {
            string href = e.GetAttribute("href", "http://www.w3.org/1999/xlink");
            Assert.True(href.StartsWith("#") && ids.Contains(href.Substring(1)), "href " + href);
        }
        // Only literal string arguments are checked; computed ids are not seen.
        foreach (Match m in Regex.Matches(scripts, @"getElementById\(""([^""]+)""\)"))
            Assert.True(ids.Contains(m.Groups[1].Value), "script looks for id " + m.Groups[1].Value);

        // Only "function name(" declarations count as defined, so functions assigned to variables
        // are not found.
        var defined = new HashSet<string>(Regex.Matches(scripts, @"function\s+([A-Za-z_$][\w$]*)\s*\(").Cast<Match>().Select(m => m.Groups[1].Value));
        var called = new HashSet<string>(handlers);
        // These keywords are followed by "(" and would otherwise match the call pattern.
        var keywords = new HashSet<string> { "if", "for", "while", "function", "return", "switch", "catch" };
        // String literals are emptied first, so text like "show(" inside quotes is not taken as a
        // call.
        foreach (Match m in Regex.Matches(Regex.Replace(scripts, @"""[^""\n]*""", "\"\""), @"(?<![\w$.])([A-Za-z_$][\w$]*)\s*\("))
        {
            if (!keywords.Contains(m.Groups[1].Value))
                called.Add(m.Groups[1].Value);
        }
        foreach (string f in called)
            Assert.True(defined.Contains(f), "function " + f + " is not defined");
    }

    [Fact]
    public void StaticSvg_DrawsTheTopFlowsheetWithoutScript()
    {
        var doc = Svg(Sample(), true);
        var ns = Ns(doc);
        AssertDrawn(doc.DocumentElement, ns, TopBlocks, TopStreams);
        AssertSelfContained(doc);
        // The icon definitions of the page, one per icon used.
        Assert.NotNull(doc.SelectSingleNode("//s:defs/s:g[@id='icon_MIXER.TRIANGLE']", ns));
        // Static: no script, no handler, no layers.
        Assert.Empty(doc.SelectNodes("//s:script | //@*[starts-with(local-name(), 'on')]", ns).Cast<XmlNode>());
        // Subflowsheet layers are the groups whose id starts with "subflowsheet:".
        Assert.Null(doc.SelectSingleNode("//s:g[starts-with(@id, 'subflowsheet:')]", ns));
    }

    [Fact]
    public void InteractiveSvg_SplicesItsPartsAndWritesSubflowsheetLayers()
    {
        var doc = Svg(Sample(), false);
        var ns = Ns(doc);
        AssertSelfContained(doc);

        var flowsheet = doc.SelectSingleNode("/s:svg/s:g[@id='flowsheet']", ns);
        var layer = (XmlElement)flowsheet.SelectSingleNode("s:g[@id='subflowsheet:H1']", ns);
        Assert.Equal("hidden", layer.GetAttribute("visibility"));
        AssertDrawn(flowsheet, ns, TopBlocks, TopStreams);
        AssertDrawn(layer, ns, SubBlocks, SubStreams);
        // The layer must not repeat the top sheet's B1 or S3.
        Assert.Null(layer.SelectSingleNode(".//s:g[@id='B1' or @id='S:S3']", ns));

        // The drag line and block panel pan and zoom with the drawing; the stream and command
        // panels, the palette of this kind and the shared script stay fixed.
        foreach (string id in new[] { "dragline", "blockpanel", "motionpad" })
            Assert.NotNull(flowsheet.SelectSingleNode("s:*[@id='" + id + "']", ns));
        foreach (string id in new[] { "streampanel", "commandpanel", "iconpalette" })
            Assert.NotNull(doc.SelectSingleNode("/s:svg/s:g[@id='" + id + "']", ns));
        Assert.NotNull(doc.SelectSingleNode("//s:g[@id='palette:MIXER']", ns));
        Assert.Null(doc.SelectSingleNode("//s:g[@id='palette:Mixer']", ns));
        // The shared script is expected as the root's last child.
        Assert.Contains("function init(", doc.DocumentElement.LastChild.InnerText);
    }

    [Fact]
    public void InteractiveSvg_OfTheSecondKindTakesItsPalette()
    {
        var fs = Host.NewFlowsheet("pfslib.HysysIcons.xml");
        fs.HysysFlowsheet = true;
        var xml = new XmlDocument();
        xml.Load(Host.Data("second-kind.xml"));
        fs.LoadHysysXml(xml, Host.Data("second-kind.xml"), false);
        fs.Draw0();
        var doc = Svg(fs, false);
        var ns = Ns(doc);
        AssertSelfContained(doc);
        // The interactive page records which kind of flowsheet it is in a hysys element.
        Assert.Equal("True", doc.SelectSingleNode("//s:hysys", ns).InnerText);
        Assert.NotNull(doc.SelectSingleNode("//s:g[@id='subflowsheet:TPL1']/s:g[@id='V-100']", ns));
        // The palette id keeps the case of the icon set's type name, so Mixer and MIXER tell the
        // two kinds apart.
        Assert.NotNull(doc.SelectSingleNode("//s:g[@id='palette:Mixer']", ns));
        Assert.Null(doc.SelectSingleNode("//s:g[@id='palette:MIXER']", ns));
    }

    [Fact]
    public void StaticSvg_OfADrawingXmlDrawsNestedEquipmentInItsBlock()
    {
        var fs = ImportTests.LoadDrawing("drawing.xml");
        fs.ZoomView(4);
        var doc = Svg(fs, true);
        var ns = Ns(doc);
        AssertSelfContained(doc);
        AssertDrawn(doc.DocumentElement, ns, new[] { "V-101", "P-101", "E-101" }, new[] { "S1", "S2", "S3", "S4", "S5" });
        // The nested equipment M-101 is drawn as an icon inside P-101's group.
        Assert.NotNull(doc.SelectSingleNode("//s:g[@id='P-101']/s:g[@id='M-101:icon']", ns));
    }

    [Fact]
    public void Results_ColourStreamsAndShowPieCharts()
    {
        var fs = Sample();

        // Results views off: the static drawing has no data boxes or charts.
        var plain = Svg(fs, true);
        var ns = Ns(plain);
        // This runs before ViewComposition is turned on, so the static page has no data or pie
        // groups yet.
        Assert.Null(plain.SelectSingleNode("//s:g[contains(@id, ':global:') or contains(@id, ':piechart:')]", ns));

        fs.ViewComposition = true;
        var stat = Svg(fs, true);
        var inter = Svg(fs, false);
        AssertSelfContained(stat);

        foreach (string s in TopStreams)
        {
            var meta = inter.SelectSingleNode("//s:g[@id='S:" + s + "']/s:g/s:metadata", ns);
            var g = stat.SelectSingleNode("//s:g[@id='S:" + s + "']/s:g", ns);

            // Phase colour from the vapour fraction the interactive metadata carries.
            double vf = double.Parse(meta.SelectSingleNode("s:globaldata/s:vaporfrac", ns).InnerText, System.Globalization.CultureInfo.InvariantCulture);
            // The vapour fraction picks the phase colour: 1 gives dark red, 0 gives dark blue, and
            // anything between, such as 0.4, gives green.
            string colour = vf == 1 ? "#880000" : vf == 0 ? "#000088" : "#008800";
            Assert.Contains("stroke:" + colour + ";", ((XmlElement)g).GetAttribute("style"));

            // Pie chart: slices in one colour per component present in the stream.
            var fractions = meta.SelectSingleNode("s:masscomposition", ns).InnerText.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            var pie = g.SelectSingleNode("s:g[@id='S:" + s + ":piechart:']", ns);
            // The pie is compared by distinct slice fills. For a mass composition of "0.9 0 0.1",
            // two components are present, so two colours are expected.
            int present = fractions.Count(f => double.Parse(f, System.Globalization.CultureInfo.InvariantCulture) > 0);
            Assert.Equal(present, pie.SelectNodes("s:path | s:ellipse", ns).Cast<XmlElement>().Select(e => e.GetAttribute("fill")).Distinct().Count());
        }
    }
}
