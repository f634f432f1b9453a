/*
 * Loads backup files through Host.OpenBkp and checks the XML that Flowsheet.GetXml produces, using
 * XPath queries under the "p" prefix. The first test reads the main sheet's unit blocks, terminal
 * blocks, sections, components, stream ports and routes, and stream results. It then opens
 * subflowsheet H1 and checks the ports and results there. The second test opens a subflowsheet
 * spread over two sections. It checks that streams crossing between the sections are joined to
 * their ports, and that the loaded viewport equals the one a fresh ZoomView(3) gives.
 */
using System.Linq;
using System.Xml;
using pfslib;
using Xunit;

public class BkpTests
{
    /// <summary>
    /// Binds the prefix "p" to the flowsheet namespace so XPath can reach the elements. In XPath
    /// 1.0 an unprefixed name matches only elements with no namespace, which is why every query
    /// here uses "p:".
    /// </summary>
    static XmlNamespaceManager Ns(XmlDocument doc)
    {
        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("p", "http://localhost/pfs");
        return ns;
    }

    [Fact]
    public void BackupFileGivesBlocksStreamsTerminalsSubflowsheetAndResults()
    {
        Flowsheet fs = Host.OpenBkp("sample.bkp");
        XmlDocument doc = fs.GetXml();
        var ns = Ns(doc);

        // ToDictionary throws on a repeated key, so this line also requires every top-level block
        // name to be unique.
        var blocks = doc.SelectNodes("/p:Flowsheet/p:Block", ns).Cast<XmlElement>().ToDictionary(b => b.GetAttribute("name"));
        Assert.Equal("MIXER", blocks["B1"].GetAttribute("modelname"));
        Assert.Equal("TRIANGLE", blocks["B1"].GetAttribute("iconname"));
        Assert.Equal("HIERARCHY", blocks["H1"].GetAttribute("modelname"));
        // The subflowsheet's flash stays out of the main sheet.
        Assert.False(blocks.ContainsKey("B3"));
        // Terminals come out as Block elements whose modelname is FEED or PROD, so they are looked
        // up in the same dictionary as the units.
        Assert.Equal("FEED", blocks["S1"].GetAttribute("modelname"));
        Assert.Equal("PROD", blocks["S6"].GetAttribute("modelname"));
        // Assert.Equal on sequences compares item by item, so sections and components must appear
        // in exactly this order.
        Assert.Equal(new[] { "PREP", "SEP" }, doc.SelectNodes("/p:Flowsheet/p:Sections/p:SectionName/@name", ns).Cast<XmlNode>().Select(n => n.Value));
        Assert.Equal(new[] { "WATER", "METHANOL", "ETHANOL" }, doc.SelectNodes("/p:Flowsheet/p:Components/p:Component", ns).Cast<XmlNode>().Select(n => n.InnerText));

        // Port lines join the stream to the named ports, so the route ends leave the block sides.
        var s3 = (XmlElement)doc.SelectSingleNode("/p:Flowsheet/p:Stream[@name='S3']", ns);
        Assert.Equal("P(OUT)", ((XmlElement)s3.SelectSingleNode("p:SourceBlock[@name='B1']", ns)).GetAttribute("port"));
        Assert.Equal("F(IN)", ((XmlElement)s3.SelectSingleNode("p:SinkBlock[@name='B2']", ns)).GetAttribute("port"));
        // The attribute is compared as one string, so both route ends' entries and their order are
        // fixed.
        Assert.Equal("r,l", ((XmlElement)s3.SelectSingleNode("p:StreamRoute", ns)).GetAttribute("portattrib"));

        var s1 = doc.SelectSingleNode("/p:Flowsheet/p:Stream[@name='S1']", ns);
        // Results are compared as formatted text, so the count of decimals (two for temperature,
        // three for pressure) is part of what is checked.
        Assert.Equal("25.00", s1.SelectSingleNode("p:globaldata/p:temperature", ns).InnerText);
        Assert.Equal("2.000", s1.SelectSingleNode("p:globaldata/p:pressure", ns).InnerText);
        Assert.Equal("60.00", s1.SelectSingleNode("p:globaldata/p:molarflow", ns).InnerText);
        // Trim drops whitespace around the list, leaving the fractions space-separated in
        // component order: WATER 0.9, METHANOL 0.1.
        Assert.Equal("0.9 0.1", s1.SelectSingleNode("p:molecomposition", ns).InnerText.Trim());
        Assert.Equal("3", doc.SelectSingleNode("/p:Flowsheet/p:Stream[@name='S4']/p:Phase", ns).InnerText);

        Assert.Equal(1, fs.SubflowsheetsCount(true));
        // The subflowsheet has a document of its own, with its own streams S7 and S8 and block B3.
        XmlDocument sub = fs.Subflowsheet("H1").GetXml();
        var s8 = (XmlElement)sub.SelectSingleNode("/p:Flowsheet/p:Stream[@name='S8']/p:SourceBlock", ns);
        Assert.Equal("B3", s8.GetAttribute("name"));
        Assert.Equal("V(OUT)", s8.GetAttribute("port"));
        // "//" finds S7 at any depth, unlike the rooted paths used above.
        Assert.Equal("1.800", sub.SelectSingleNode("//p:Stream[@name='S7']/p:globaldata/p:pressure", ns).InnerText);
    }

    [Fact]
    public void SubflowsheetOfTwoSectionsIsJoinedAndFittedWhole()
    {
        // COL holds T1 in section TOP and, lowest, B1 in section BOT; L runs from T1 to B1.
        Flowsheet col = Host.OpenBkp("twosections.bkp").Subflowsheet("COL");
        XmlDocument doc = col.GetXml();
        var ns = Ns(doc);
        // L ends at B1 in section BOT, although its source T1 sits in section TOP.
        Assert.Equal("F(IN)", ((XmlElement)doc.SelectSingleNode("/p:Flowsheet/p:Stream[@name='L']/p:SinkBlock[@name='B1']", ns)).GetAttribute("port"));
        Assert.Equal("P(OUT)", ((XmlElement)doc.SelectSingleNode("/p:Flowsheet/p:Stream[@name='W']/p:SourceBlock[@name='B1']", ns)).GetAttribute("port"));

        // The view is fitted to both sections, as a new fit gives.
        float xl, yt, xr, yb, scale;
        // The viewport is read straight after loading, before anything refits it.
        col.Env.GetViewport(out xl, out yt, out xr, out yb, out scale);
        var loaded = new[] { xl, yt, xr, yb, scale };
        col.ZoomView(3);
        col.Env.GetViewport(out xl, out yt, out xr, out yb, out scale);
        // Float arrays are compared exactly, so the loaded fit must match the refit to the last
        // bit.
        Assert.Equal(new[] { xl, yt, xr, yb, scale }, loaded);
    }
}
