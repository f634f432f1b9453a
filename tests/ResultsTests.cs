using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using pfslib;
using Xunit;
using Stream = pfslib.Stream;

/// <summary>
/// Results on the drawing, read from data/solids.bkp: a heater B1 (S1 slurry feed at
/// 25 C, S2 at 120 C) feeding subflowsheet H1, whose flash B2 also takes S7, 400 C steam of
/// 5014 kg/hr, the hottest and largest stream, seen only inside H1. Stream class MIXCIPSD: S1,
/// S2 and S10 carry carbon in the CIPSD substream, S1 and S10 (H1.S6) have PSD results.
/// </summary>
public class ResultsTests
{
    static string Gen(Action<StreamWriter> write)
    {
        var ms = new MemoryStream();
        using (var w = new StreamWriter(ms))
            write(w);
        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
    }

    static XElement Parse(Action<StreamWriter> write)
    {
        return XDocument.Parse(Gen(write)).Root;
    }

    static Stream S(Flowsheet fs, string name)
    {
        return (Stream)fs.SearchBlock(name, Pfsobj.STREAM);
    }

    /// <summary>The element of a stream in the stand-alone page or viewer XAML, by its tooltip.</summary>
    static XElement StreamXaml(XElement root, string id)
    {
        return root.Descendants().First(e => ((string)e.Attribute("ToolTip") ?? "").StartsWith(id + " ("));
    }

    /// <summary>The stroke and thickness of a stream's drawn line (not the solid or overlay lines).</summary>
    static string Line(XElement stream)
    {
        var line = stream.Descendants().First(e => e.Name.LocalName == "Polyline" && e.Attribute("Stroke") != null);
        return line.Attribute("Stroke").Value + " " + line.Attribute("StrokeThickness").Value;
    }

    /// <summary>The dash pattern of a flowing stream's animated line.</summary>
    static string Dash(XElement stream)
    {
        return (string)stream.Descendants().First(e => (string)e.Attribute("Style") == "{DynamicResource StreamNoAnim}").Attribute("StrokeDashArray");
    }

    static IEnumerable<string> Texts(XElement e, string localName)
    {
        return e.Descendants().Where(d => d.Name.LocalName == localName).Select(d => d.Value.Trim());
    }

    [Fact]
    public void ResultsOnTheDrawingInXamlAndSvg()
    {
        Flowsheet fs = Host.OpenBkp("solids.bkp");
        // The host reads the results again from the parser's XML and recalculates.
        fs.ExtractResults(new BkpParser().Open(Host.Data("solids.bkp")));
        fs.CalcResult(0);
        fs.CalcResult1();
        fs.CalcResult2(0);
        fs.ViewComposition = true;
        fs.ViewGlobalData = true;
        fs.GlobalDataFlag = 1 | 2;   // temperature and pressure

        XElement page = Parse(sw => fs.GenXamlFile(sw, true, true, false));
        // Composition list names each component once; the legend names the largest stream (inside
        // H1) and the smallest one.
        Assert.Equal(new[] { "WATER", "NITROGEN", "CARBON-GRAPHITE" }, page.Descendants().Where(e => e.Name.LocalName == "ListBoxItem").Select(i => i.Descendants().Last().Value));
        var legend = page.Descendants().Where(e => e.Name.LocalName == "TextBlock" && e.Attribute("Text") != null)
            .Select(e => e.Attribute("Text").Value).ToList();
        Assert.Contains("Max. 5014 kg/hr\n(S7)", legend);
        Assert.Contains("Min. 2002 kg/hr\n(S1)", legend);

        XElement s1 = StreamXaml(page, "S1");
        Assert.Equal(new[] { "25.00", "3.000" }, Texts(s1, "TextBox"));
        // Mass pie: 90 % water (270 + 54 degrees) then 10 % carbon, in their colours in the list.
        var pie = s1.Descendants().Where(e => e.Name.LocalName == "Path" && e.Attribute("Fill") != null && e.Attribute("Fill").Value.StartsWith("#")).Select(e => e.Attribute("Fill").Value);
        Assert.Equal(new[] { "#ff00ff00", "#ff00ff00", "#ffff0000" }, pie);
        var listed = page.Descendants().Where(e => e.Name.LocalName == "ListBoxItem").Select(i => (string)i.Descendants().First(e => e.Attribute("Background") != null).Attribute("Background")).ToList();
        Assert.Equal(new[] { listed[0], listed[2] }, pie.Distinct());
        // PSD curve: interval midpoints 10..90 of 90 across 25, fractions 0.10 0.25 0.35 0.20 0.10 of 25 up.
        var psd = s1.Descendants().Single(e => e.Name.LocalName == "Polyline" && (string)e.Attribute("Stroke") == "Green");
        Assert.Equal("2.78,-2.5 8.33,-6.25 13.89,-8.75 19.44,-5 25,-2.5", Round(psd.Attribute("Points").Value));
        // H1's control in the page has them too: S6 (130 C, 2.7 bar), its pie and its PSD curve.
        XElement s6 = StreamXaml(page.Descendants().Single(e => e.Name.LocalName == "UserControl" && (string)e.Attribute("Name") == "H1"), "S6");
        Assert.Equal(new[] { "130.00", "2.700" }, Texts(s6, "TextBox"));
        Assert.Equal(3, s6.Descendants().Count(e => e.Name.LocalName == "Path" && ((string)e.Attribute("Fill") ?? "").StartsWith("#")));
        Assert.Equal("2.78,-7.5 8.33,-8.75 13.89,-5 19.44,-2.5 25,-1.25", Round(s6.Descendants().Single(e => e.Name.LocalName == "Polyline" && (string)e.Attribute("Stroke") == "Green").Attribute("Points").Value));

        XElement svg = Parse(sw => fs.GenSvg(sw, true));
        XNamespace n = "http://www.w3.org/2000/svg";
        var groups = svg.Descendants(n + "g").Where(g => ((string)g.Attribute("id") ?? "").StartsWith("S:S1:")).Select(g => g.Attribute("id").Value);
        Assert.Equal(new[] { "S:S1:global:", "S:S1:piechart:", "S:S1:psdchart:" }, groups.Where(id => id.EndsWith(":")));
        Assert.Equal(new[] { "25.00", "3.000" }, svg.Descendants(n + "g").Single(g => (string)g.Attribute("id") == "S:S1:global:").Descendants(n + "text").Select(t => t.Value));
        Assert.Equal("400", svg.Descendants(n + "maxtemp").Single().Value);
    }

    static string Round(string points)
    {
        return string.Join(" ", points.Trim().Split(' ').Select(p => string.Join(",", p.Split(',').Select(v =>
            Math.Round(double.Parse(v, System.Globalization.CultureInfo.InvariantCulture), 2).ToString(System.Globalization.CultureInfo.InvariantCulture)))));
    }

    [Fact]
    public void PropertyLevelsAndColoursUseTheRangesRolledUpFromTheSubflowsheet()
    {
        Flowsheet fs = Host.OpenBkp("solids.bkp");
        Flowsheet h1 = fs.Subflowsheet("H1");
        // Main sheet: 25..400 C once CalcResult1 took H1's 400; 2.7..10 bar. 0 means no data.
        Assert.Equal(new[] { 0, 75, 270, -1 }, new[] { 25.0, 130, 400, 0 }.Select(t => fs.PropertyLevel(1, t)));
        Assert.Equal(new[] { 0, 11, 270 }, new[] { 2.7, 3.0, 10 }.Select(p => fs.PropertyLevel(2, p)));
        // H1 keeps its own range, 120..400 C.
        Assert.Equal(0, h1.PropertyLevel(1, 120));

        foreach (string id in new[] { "S1", "S2", "S3", "S10" })
            S(fs, id).ShownProperty = 1;
        foreach (string id in new[] { "S4", "S5", "S6", "S7" })
            S(h1, id).ShownProperty = 1;
        XElement main = Parse(sw => fs.GenXaml(sw, false, false, null));
        // Coldest pale and thin; 130 C at 56 of 200 steps toward red on the rolled range.
        Assert.Equal("#FFFFC8C8 1", Line(StreamXaml(main, "S1")));
        Assert.Equal("#FFFF9090 1.84", Line(StreamXaml(main, "S3")));
        XElement sub = Parse(sw => h1.GenXaml(sw, false, false, null));
        Assert.Equal("#FFFF0000 4", Line(StreamXaml(sub, "S7")));
        Assert.Equal("#FFFFC8C8 1", Line(StreamXaml(sub, "S4")));

        S(h1, "S7").ShownProperty = 2;
        S(h1, "S5").ShownProperty = 2;
        sub = Parse(sw => h1.GenXaml(sw, false, false, null));
        Assert.Equal("#FF0000FF 4", Line(StreamXaml(sub, "S7")));
        Assert.Equal("#FFC8C8FF 1", Line(StreamXaml(sub, "S5")));
    }

    [Fact]
    public void FlowSpeedsFollowTheOverallMaximumAndComponentsSetConcentrations()
    {
        Flowsheet fs = Host.OpenBkp("solids.bkp");
        // CalcResult2 scales the main sheet by H1's S7 (5014): S3 4815 gets 20, not the top 21.
        XElement main = Parse(sw => fs.GenXaml(sw, false, false, null));
        Assert.Equal("20 1", Dash(StreamXaml(main, "S3")));
        Assert.Equal("8 1", Dash(StreamXaml(main, "S1")));
        Assert.Equal(21, S(fs.Subflowsheet("H1"), "S7").m_flowspeed);

        // Water: S1 holds 100 of 116.65 kmol/hr (86 %), S3 266.5 of 267.0 (99.8 %).
        fs.SetComponent(1);
        Assert.Equal(1, fs.CurrentComponent);
        Assert.Equal(4, S(fs, "S1").m_flowconc);
        Assert.Equal(3, S(fs, "S3").m_flowconc);
        main = Parse(sw => fs.GenXaml(sw, false, false, null));
        Assert.Equal("S1 (1802 kg/hr)", StreamXaml(main, "S1").Attribute("ToolTip").Value);

        // Carbon: none in the vapour S3, which then has no speed and no pie.
        fs.SetComponent(3);
        Assert.Equal(11, S(fs, "S1").m_flowconc);
        Assert.Equal(0, S(fs, "S3").m_flowspeed);
        Assert.Equal(12, S(fs, "S3").m_flowconc);
    }

    [Fact]
    public void SolidStreamsGetPsdChartsAlsoInsideTheSubflowsheet()
    {
        Flowsheet fs = Host.OpenBkp("solids.bkp");
        Flowsheet h1 = fs.Subflowsheet("H1");
        fs.ViewComposition = true;
        fs.ViewGlobalData = true;
        fs.GlobalDataFlag = 4;   // mass flow

        XElement main = Parse(sw => fs.GenXaml(sw, false, false, null));
        var psdStreams = main.Descendants().Where(e => e.Name.LocalName == "PSDchart")
            .Select(e => e.Parent.Attribute("ID").Value);
        // S2 is solid without PSD results; S3's solid fraction is 0, so it is not solid.
        Assert.Equal(new[] { "S1", "S10" }, psdStreams);
        Assert.Null(StreamXaml(main, "S3").Descendants().FirstOrDefault(e => ((string)e.Attribute("Style") ?? "").Contains("SolidStream")));
        Assert.NotNull(StreamXaml(main, "S2").Descendants().FirstOrDefault(e => ((string)e.Attribute("Style") ?? "").Contains("SolidStream")));
        // The saved layout keeps the PSD results of S1, S10 and H1's S6; S2 has none to write.
        Assert.Equal(new[] { "S1", "S10", "S6" }, Host.Copy(fs).GetElementsByTagName("psd").Cast<System.Xml.XmlElement>().Select(e => ((System.Xml.XmlElement)e.ParentNode).GetAttribute("name")));

        // The subflowsheet's viewer XAML and static SVG take the intervals and components from
        // the main sheet.
        XElement sub = Parse(sw => h1.GenXaml(sw, false, false, null));
        var curve = sub.Descendants().Single(e => e.Name.LocalName == "Polyline" && (string)e.Attribute("Stroke") == "Green");
        Assert.Equal("2.78,-7.5 8.33,-8.75 13.89,-5 19.44,-2.5 25,-1.25", Round(curve.Attribute("Points").Value));
        XElement svg = Parse(sw => h1.GenSvg(sw, true));
        XNamespace n = "http://www.w3.org/2000/svg";
        var ids = svg.Descendants(n + "g").Select(g => (string)g.Attribute("id")).Where(id => id != null && id.StartsWith("S:S6:") && id.EndsWith(":"));
        Assert.Equal(new[] { "S:S6:global:", "S:S6:piechart:", "S:S6:psdchart:" }, ids);
        Assert.Equal("2200", svg.Descendants(n + "g").Single(g => (string)g.Attribute("id") == "S:S6:global:").Descendants(n + "text").Single().Value);
    }
}
