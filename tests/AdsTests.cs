/*
 * Tests, with xUnit, that a pfslib Flowsheet shows the host's case database, follows its changes
 * and writes the drawing back into it. A test builds a case through the wrapper calls (BuildCase,
 * or inline for the second-kind and P&ID cases) or opens a backup through Host, then loads it with
 * LoadAPlusFlowsheetFromAds or OpenAdsFile. After that it does one of three things: edits the
 * database and checks the events the flowsheet raises, edits the drawing and checks what SaveAds
 * and SaveAdsFile leave in the database, or checks fields and models read from the database.
 * Drawing turns a sheet into sorted text lines, so two views compare as strings. Sheet, DbStream
 * and DbBlock read the database afresh on each call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using AspenTech.Adb.Acs;
using AspenTech.Adb.Dictionary;
using AspenTech.Adb.Interfaces;
using pfslib;
using Xunit;
using PfsStream = pfslib.Stream;

/// <summary>
/// The host's case database (the stand-in in stubs/). Each test builds a small case
/// through the database's own calls, as the host fills it, in a temp folder removed afterwards.
/// </summary>
public class AdsTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder, and Dispose
    /// removes it after that test.
    /// </summary>
    readonly string m_dir;

    public AdsTests()
    {
        // A GUID in N format is 32 hex digits with no dashes; it keeps runs that share the temp
        // path from sharing a folder.
        m_dir = Path.Combine(Path.GetTempPath(), "AdsTests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(m_dir);
    }

    public void Dispose()
    {
        // The delete is recursive because the tests leave .ads and .xml files in the folder.
        Directory.Delete(m_dir, true);
    }

    string TempFile(string name)
    {
        return Path.Combine(m_dir, name);
    }

    /// <summary>
    /// The IAdbTop constructor creates the record, which the X and Y setters need before they can
    /// write.
    /// </summary>
    static AcsCoordinate Point(IAdbTop db, double x, double y)
    {
        var c = new AcsCoordinate(db);
        c.X = x;
        c.Y = y;
        return c;
    }

    /// <summary>
    /// Gives a block its drawing record: position (x, y), label position (0, -0.6), and the named
    /// icon at a scale of 1 on both axes. The PfsBlock is filled first and attached to the block
    /// last.
    /// </summary>
    static void Place(IAdbTop db, AcsBlock block, string model, string icon, double x, double y)
    {
        var pfs = new AcsPfsBlock(db);
        pfs.Position = Point(db, x, y);
        pfs.LabelPosition = Point(db, 0, -0.6);
        var i = new AcsIcon(db);
        i.ModelName = model;
        i.IconName = icon;
        i.ScaleX = 1;
        i.ScaleY = 1;
        pfs.Icon = i;
        block.PfsBlock = pfs;
    }

    /// <summary>
    /// The stream goes into the sheet before its values are written, so AddStream's ID is set when
    /// the sheet's Append runs. It gets one substream keyed "0" holding t, p and flow. route holds
    /// flat x,y pairs: {-2, 0, -0.4, 0} gives the points (-2, 0) and (-0.4, 0). With null, the
    /// stream gets no drawing record.
    /// </summary>
    static AcsStream AddStream(IAdbTop db, AcsFlowsheet sheet, string id, double t, double p, double flow, double[] route)
    {
        var s = new AcsAPMaterialStream(db);
        sheet.AddStream(s, id);
        s.VaporFraction = 0;
        var sub = new AcsSubstream(db);
        sub.Temperature = t;
        sub.Pressure = p;
        sub.MassFlow = flow;
        s.Substreams.Append("0", sub);
        if (route != null)
        {
            var pfs = new AcsPfsStream(db);
            pfs.Position = Point(db, 0, 0);
            pfs.LabelPosition = Point(db, 0, 0);
            var r = new AcsRoute(db);
            // route must hold an even count, since each pass reads both route[i] and route[i + 1].
            for (int i = 0; i < route.Length; i += 2)
                r.Points.Append(null, Point(db, route[i], route[i + 1]));
            pfs.Route = r;
            s.PfsStream = pfs;
        }
        return s;
    }

    /// <summary>
    /// A first-kind case: feed S1 into mixer B1, S2 from B1 into heater B2 (smart icon, TEMP 350,
    /// PRES 2.5), product S3; components H2O and MEOH, S2 with mass fractions. With layout, the
    /// drawing records the host keeps with the case; the file is written.
    /// </summary>
    static IAdbTop BuildCase(string path, bool layout = true)
    {
        IAdbTop db = AcsFactory.Manager().CreateDatabase(path);
        var top = new AcsTopRecord(db);
        var sheet = new AcsFlowsheet(db);
        top.Flowsheet = sheet;
        var comps = new AcsComponents(db);
        top.ComponentList = comps;
        foreach (string id in new[] { "H2O", "MEOH" })
        {
            var c = new AcsComponent(db);
            c.ID = id;
            comps.AddComponent(id, c);
        }
        // Blocks, streams and connections are created in separate passes. Drawing sorts its lines,
        // so creation order does not show in CaseDrawing.
        var b1 = new AcsAPMixer(db);
        sheet.AddBlock(b1, "B1");
        var b2 = new AcsAPHeater(db);
        sheet.AddBlock(b2, "B2");
        // SmartIconFieldsTakeTheDatabaseValues expects these two values as B2's smart icon fields.
        b2.Record.SetValue("TEMP", 350.0);
        b2.Record.SetValue("PRES", 2.5);
        if (layout)
        {
            Place(db, b1, "MIXER", "TRIANGLE", 0, 0);
            Place(db, b2, "HEATER", "SMART", 3, 0);
        }
        // All routes run along y = 0. S1 runs from -2 to -0.4, left of B1 at 0. S2 runs from 0.4
        // to 2.6, between B1 and B2 at 3. S3 runs from 3.4 to 5, right of B2. These are the points
        // CaseDrawing expects.
        var s1 = AddStream(db, sheet, "S1", 300, 1, 10, layout ? new[] { -2, 0, -0.4, 0 } : null);
        var s2 = AddStream(db, sheet, "S2", 310, 1, 10, layout ? new[] { 0.4, 0, 2.6, 0 } : null);
        var s3 = AddStream(db, sheet, "S3", 350, 2.5, 10, layout ? new[] { 3.4, 0, 5, 0 } : null);
        // The fractions are keyed by component wrapper: H2O gets 0.7 and MEOH gets 0.3. Appending
        // stores each wrapper's record as the key.
        var sub = s2.Substreams.ValueAtLocation(0);
        sub.AddComponentMassFrac(comps.Components.ValueAtLocation(0), 0.7);
        sub.AddComponentMassFrac(comps.Components.ValueAtLocation(1), 0.3);
        // The connections come after all streams exist. Afterwards S1 ends at B1, S2 runs from B1
        // to B2, and S3 starts at B2, with the port names the view shows.
        b1.ConnectInlet("F(IN)", s1);
        b1.ConnectOutlet("P(OUT)", s2);
        b2.ConnectInlet("F(IN)", s2);
        b2.ConnectOutlet("P(OUT)", s3);
        // The same purge follows the last database write in
        // SubflowsheetLayoutFromTheXmlBesideTheCase and SecondKindCase, before any flowsheet reads
        // the case.
        db.PurgeCache();
        return db;
    }

    /// <summary>
    /// Each call builds a new top wrapper, so a lookup sees the database as it is now rather than
    /// through a wrapper held from earlier.
    /// </summary>
    static AcsFlowsheet Sheet(IAdbTop db)
    {
        return new AcsTopRecord(db).Flowsheet;
    }

    /// <summary>
    /// The id must exist in the case. FindID gives -1 for a missing id, and that -1 would be used
    /// as the location.
    /// </summary>
    static AcsStream DbStream(IAdbTop db, string id)
    {
        var streams = Sheet(db).Streams;
        return streams.ValueAtLocation(streams.FindID(id));
    }

    static AcsBlock DbBlock(IAdbTop db, string id)
    {
        var blocks = Sheet(db).Blocks;
        return blocks.ValueAtLocation(blocks.FindID(id));
    }

    /// <summary>
    /// Subscribes when called and returns the live list, so events raised later are appended to it.
    /// Each entry is the event name and its value, such as "DeleteStream S3".
    /// </summary>
    static List<string> Events(Flowsheet fs)
    {
        var events = new List<string>();
        fs.FlowsheetEvent += (o, e) => events.Add(e.Event + " " + e.Value);
        return events;
    }

    // Adding 0.0 turns a rounded -0 into 0.
    static string R(double v, int digits = 3)
    {
        // R(2.0004) gives "2" and R(1.23456, 2) gives "1.23". The invariant culture keeps the
        // decimal separator a dot on any machine.
        return (Math.Round(v, digits) + 0.0).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The drawing of one sheet in world units, one sorted line per object: blocks with icon,
    /// position and modifier, streams with their end blocks and route, terminals by name only
    /// (the database keeps no terminals: they are placed again at the open stream ends).
    /// </summary>
    static string Drawing(Flowsheet fs, int digits = 3)
    {
        // The pfs namespace is bound to the prefix p so that the XPath queries below match the
        // document's elements.
        var ns = new XmlNamespaceManager(new NameTable());
        ns.AddNamespace("p", "http://localhost/pfs");
        XmlElement root = fs.GetXml().DocumentElement;
        var lines = new List<string>();
        foreach (XmlElement e in root.SelectNodes("p:Block", ns))
        {
            // Each Block element is looked up by its name attribute. A nonzero m_nTerminal marks a
            // terminal. A block line takes the first entries of m_bx and m_by as its position.
            Block b = fs.SearchBlock(e.GetAttribute("name"), Pfsobj.BLOCK);
            if (b.m_nTerminal != 0)
                lines.Add("T " + b.GetID());
            else
                lines.Add("B " + b.GetID() + " " + b.m_ModelName + "." + b.m_IconName + " " + R(b.m_bx[0], digits) + "," + R(b.m_by[0], digits) + " " + b.Modifier);
        }
        foreach (XmlElement e in root.SelectNodes("p:Stream", ns))
        {
            var s = (PfsStream)fs.SearchBlock(e.GetAttribute("name"), Pfsobj.STREAM);
            // A stream line names the blocks on its ports 0 and 1, with ?. giving an empty name
            // for an end without a port. The points of its first route follow. In CaseDrawing,
            // "S1->B1" shows port 0 as the source end, here the terminal S1.
            lines.Add("S " + s.GetID() + " " + s.m_pPort[0]?.Port?.Block.GetID() + "->" + s.m_pPort[1]?.Port?.Block.GetID() + " "
                + string.Join(" ", s.m_Route[0].Select(v => R(v.m_X, digits) + "," + R(v.m_Y, digits))));
        }
        // The ordinal sort puts B lines before S and T lines and makes the text independent of
        // element order in the XML.
        lines.Sort(StringComparer.Ordinal);
        return string.Join("\n", lines);
    }

    /// <summary>
    /// BuildCase's case as Drawing prints it. The terminals S1 and S3 stand at the open ends of the
    /// feed and the product and are named after their streams.
    /// </summary>
    const string CaseDrawing =
        "B B1 MIXER.TRIANGLE 0,0 0\nB B2 HEATER.SMART 3,0 0\n"
        + "S S1 S1->B1 -2,0 -0.4,0\nS S2 B1->B2 0.4,0 2.6,0\nS S3 B2->S3 3.4,0 5,0\nT S1\nT S3";

    [Fact]
    public void ShowsTheDatabaseFlowsheetAndFollowsItsChanges()
    {
        IAdbTop db = BuildCase(TempFile("case.ads"));
        var fs = new Flowsheet();
        fs.Resize(1000, 700);
        // Subscribed before the load, but the list is cleared once logging starts, so load-time
        // events are not counted.
        var events = Events(fs);
        fs.LoadAPlusFlowsheetFromAds(db);
        Assert.Equal(CaseDrawing, Drawing(fs));

        // This path lies in the temp root rather than m_dir, so the test reads the file and
        // deletes it itself after logging is switched off.
        string log = Path.GetTempPath() + "AdsLog.xml";
        fs.AdsLog(true);
        events.Clear();
        AcsFlowsheet sheet = Sheet(db);
        // Database-side edits, expected to raise the events below in this order. Pump B3 is added
        // with no drawing record. Stream S4 is joined to B3 as its source, which is expected to
        // delete terminal S4f. S2's flow is changed, then S3 and B1 are removed.
        var b3 = new AcsAPPump(db);
        sheet.AddBlock(b3, "B3");
        AcsStream s4 = AddStream(db, sheet, "S4", 300, 1, 5, null);
        b3.ConnectOutlet("P(OUT)", s4);
        DbStream(db, "S2").Substreams.ValueAtLocation(0).MassFlow = 20;
        sheet.RemoveStream(DbStream(db, "S3"));
        // RemoveBlock clears S1's Destination and S2's Source before deleting B1, which is why
        // DisconnectSink S1 and DisconnectSource S2 come before DeleteBlock B1.
        sheet.RemoveBlock(DbBlock(db, "B1"));
        fs.AdsLog(false);

        Assert.Equal(new[] { "CreateBlock B3", "CreateStream S4", "UpdateStream S4", "DeleteTerminal S4f",
            "UpdateStreamProperty S2", "UpdateStreamValue S2", "DeleteStream S3",
            "DisconnectSink S1", "DisconnectSource S2", "DeleteBlock B1" }, events);
        // B3 has no drawing record in the database, yet the view is expected to give it the
        // PUMP.ICON1 icon and join S4 to it.
        Assert.Equal("PUMP.ICON1", fs.SearchBlock("B3", Pfsobj.BLOCK).m_ModelName + "." + fs.SearchBlock("B3", Pfsobj.BLOCK).m_IconName);
        Assert.Equal("B3", ((PfsStream)fs.SearchBlock("S4", Pfsobj.STREAM)).m_pPort[0].Port.Block.GetID());

        var doc = new XmlDocument();
        doc.Load(log);
        File.Delete(log);
        // The log groups changes by object kind and ID: the Blocks addition on flowsheet MAIN,
        // S2's MassFlow of 20, and B1's delete.
        Assert.NotNull(doc.SelectSingleNode("/Root/Flowsheet[@ID='MAIN']/SingleChange/Change[@type='ADDED' and @variable='Blocks']"));
        Assert.NotNull(doc.SelectSingleNode("/Root/Stream[@ID='S2']/SingleChange/Change[@variable='MassFlow']/NewValue/Value[.='20']"));
        Assert.NotNull(doc.SelectSingleNode("/Root/Block[@ID='B1']/SingleChange/Change[@type='ACS_CT_DELETE']"));
    }

    /// <summary>
    /// A value the stream already shows (its own save coming back) fires nothing; a new mass
    /// fraction changes the component's flow.
    /// </summary>
    [Fact]
    public void StreamValueChangesOnlyWhenTheValueDiffers()
    {
        IAdbTop db = BuildCase(TempFile("case.ads"));
        var fs = new Flowsheet();
        fs.Resize(1000, 700);
        fs.LoadAPlusFlowsheetFromAds(db);
        var events = Events(fs);
        AcsSubstream sub = DbStream(db, "S2").Substreams.ValueAtLocation(0);
        // 10 and 310 are the values BuildCase gave S2's substream, so writing them again is
        // expected to raise nothing.
        sub.MassFlow = 10;
        sub.Temperature = 310;
        Assert.Empty(events);

        var comps = new AcsTopRecord(db).ComponentList.Components;
        // SetValueAt finds MEOH's existing entry and replaces 0.3 with 0.4. The changed value is
        // expected to raise exactly one event.
        sub.MassFractions.SetValueAt(comps.ValueAtLocation(1), 0.4);
        Assert.Equal(new[] { "UpdateStreamValue S2" }, events);
        fs.CurrentComponent = 2;
        // The tooltip expects 4.000, which is MEOH's new fraction 0.4 times S2's mass flow of 10.
        Assert.Equal("S2 (4.000 )", ((PfsStream)fs.SearchBlock("S2", Pfsobj.STREAM)).ToolTipText(fs.Env, 0));
    }

    [Fact]
    public void SaveAdsWritesTheLayoutIntoTheDatabase()
    {
        IAdbTop db = BuildCase(TempFile("case.ads"));
        var fs = Host.NewFlowsheet();
        fs.LoadAPlusFlowsheetFromAds(db);
        fs.Draw0();
        Block b2 = fs.SearchBlock("B2", Pfsobj.BLOCK);
        // Drawing-side edits to B2: moved by 1 in y, rotated right, scaled to 1.5, and its label
        // moved. Only SaveAds writes them into the database.
        b2.Move(fs, 0.0, 1.0, true);
        b2.Modify(fs, (int)IconModify.RotateRight);
        b2.SetScale(fs, 1.5);
        b2.MoveLabel(fs, 3.5f, 2f, 0);
        fs.SaveAds();

        AcsPfsBlock pfs = DbBlock(db, "B2").PfsBlock;
        // B2 was placed at (3, 0), so the move by 1 in y gives an expected position of (3, 1).
        Assert.Equal(new[] { 3.0, 1.0, 0.5, 1.0 }, new[] { pfs.Position.X, pfs.Position.Y, pfs.LabelPosition.X, pfs.LabelPosition.Y }.Select(v => Math.Round(v, 3)));
        Assert.Equal(4, pfs.Icon.Modifier);
        Assert.Equal(1.5, pfs.Icon.ScaleX, 3);
        var s2 = (PfsStream)fs.SearchBlock("S2", Pfsobj.STREAM);
        var points = DbStream(db, "S2").PfsStream.Route.Points;
        // After rounding both to three places, the database route must match the drawing's route
        // point for point.
        Assert.Equal(s2.m_Route[0].Select(v => R(v.m_X) + "," + R(v.m_Y)),
            Enumerable.Range(0, points.Length).Select(i => R(points.ValueAtLocation(i).X) + "," + R(points.ValueAtLocation(i).Y)));

        // What was written is what a new view of the database shows.
        var fs2 = Host.NewFlowsheet();
        fs2.LoadAPlusFlowsheetFromAds(db);
        Assert.Equal(Drawing(fs), Drawing(fs2));
        // The scale must come back from the database as a float equal to 1.5.
        Assert.Equal(1.5f, fs2.SearchBlock("B2", Pfsobj.BLOCK).Scale);
    }

    /// <summary>Deletes, connections and annotations reach the database when they happen.</summary>
    [Fact]
    public void EditsAreWrittenWhenTheyHappen()
    {
        IAdbTop db = BuildCase(TempFile("case.ads"));
        var fs = Host.NewFlowsheet();
        fs.LoadAPlusFlowsheetFromAds(db);
        fs.Draw0();

        // This delete removes S3 from the database at once, with no SaveAds.
        fs.DeleteObject(fs.SearchBlock("S3", Pfsobj.STREAM));
        Assert.Equal(-1, Sheet(db).Streams.FindID("S3"));

        var s2 = (PfsStream)fs.SearchBlock("S2", Pfsobj.STREAM);
        Block b2 = fs.SearchBlock("B2", Pfsobj.BLOCK);
        // Port 1 is S2's sink end, so disconnecting it clears the stream's Destination.
        s2.m_pPort[1].Disconnect(fs);
        Assert.Null(DbStream(db, "S2").Destination.Record);
        // Reconnecting writes a new connection record naming both the block and the port.
        s2.Reconnect(1, b2, b2.SearchPort("F(IN)"));
        AcsConnection end = DbStream(db, "S2").Destination;
        Assert.Equal("B2 F(IN)", end.Block.ID + " " + end.PortName);

        // The annotation enters the database as soon as it is placed, keyed by its drawing id.
        // SaveAds then writes its drawing record, whose x must match the block's.
        Block note = fs.AddBlock(300, 200, "Annotation.Note", null, 0);
        Assert.Equal(1, Sheet(db).Annotations.Length);
        Assert.Equal(0, Sheet(db).Annotations.FindID(note.GetID()));
        fs.SaveAds();
        AcsAnnotation a = Sheet(db).Annotations.ValueAtLocation(0);
        Assert.Equal(note.GetID(), a.ID);
        Assert.Equal(note.m_bx[0], a.PfsBlock.Position.X, 3);

        // Deleting B1 in the drawing also clears S1's Destination in the database.
        fs.DeleteObject(fs.SearchBlock("B1", Pfsobj.BLOCK));
        Assert.Equal(-1, Sheet(db).Blocks.FindID("B1"));
        Assert.Null(DbStream(db, "S1").Destination.Record);
    }

    /// <summary>
    /// A database feed joined in the drawing to a new block is joined in the database by SaveAds,
    /// without that write coming back as a change from the database.
    /// </summary>
    [Fact]
    public void SaveAdsJoinsANewBlockWithoutEcho()
    {
        IAdbTop db = BuildCase(TempFile("case.ads"));
        var fs = Host.NewFlowsheet();
        fs.LoadAPlusFlowsheetFromAds(db);
        fs.Draw0();
        // AddBlock receives the device x and y that WcToDvc gives for world point (-3, 1), left of
        // S1's start at -2.
        fs.Env.WcToDvc(-3.0f, 1.0f, out int x, out int y);
        Block pump = fs.AddBlock(x, y, "PUMP.ICON1", null, 0);
        var s1 = (PfsStream)fs.SearchBlock("S1", Pfsobj.STREAM);
        // Deleting terminal S1 frees the stream's source end for the pump.
        fs.DeleteObject(fs.SearchBlock("S1", Pfsobj.BLOCK));
        s1.Reconnect(0, pump, pump.SearchPort("P(OUT)"));
        s1.Reroute(fs, -1, true, false);
        // The route is captured before SaveAds, and the last assert checks that SaveAds leaves it
        // unchanged.
        string route = string.Join(" ", s1.m_Route[0].Select(v => R(v.m_X) + "," + R(v.m_Y)));

        // Subscribed just before SaveAds, so any event that follows would be the database echoing
        // the flowsheet's own write.
        var events = Events(fs);
        fs.SaveAds();
        AcsConnection source = DbStream(db, "S1").Source;
        Assert.Equal(pump.GetID() + " P(OUT)", source.Block.ID + " " + source.PortName);
        Assert.Empty(events);
        Assert.Equal(route, string.Join(" ", s1.m_Route[0].Select(v => R(v.m_X) + "," + R(v.m_Y))));
    }

    [Fact]
    public void SaveAdsFileAndOpenAdsFileGiveBackTheDrawing()
    {
        string path = TempFile("case.ads");
        BuildCase(path);
        var fs = Host.NewFlowsheet();
        fs.OpenAdsFile(path);
        fs.Draw0();
        Assert.Equal(CaseDrawing, Drawing(fs));
        // Changed from the database side (a new block, a new flow), and in the drawing.
        IAdbTop db = fs.AdbTop;
        Sheet(db).AddBlock(new AcsAPPump(db), "B3");
        DbStream(db, "S2").Substreams.ValueAtLocation(0).MassFlow = 20;
        fs.SearchBlock("B2", Pfsobj.BLOCK).Move(fs, 0.0, 1.0, true);
        // SaveAds writes the moved B2 into the database, and SaveAdsFile then writes the whole
        // case to a second file.
        fs.SaveAds();
        string saved = TempFile("saved.ads");
        fs.SaveAdsFile(saved);

        var fs2 = Host.NewFlowsheet();
        fs2.OpenAdsFile(saved);
        fs2.Draw0();
        Assert.Equal(Drawing(fs), Drawing(fs2));
        Assert.Contains("B B3 PUMP.ICON1", Drawing(fs2));
        // 20.00 is S2's new mass flow, set from the database side before the save.
        Assert.Equal("S2 (Total 20.00 )", ((PfsStream)fs2.SearchBlock("S2", Pfsobj.STREAM)).ToolTipText(fs2.Env, 0));
    }

    /// <summary>A backup file saved to a new database opens again with its subflowsheet.</summary>
    [Fact]
    public void BackupFileSavedToANewDatabase()
    {
        Flowsheet fs = Host.OpenBkp("sample.bkp");
        string path = TempFile("sample.ads");
        fs.SaveAdsFile(path);

        var fs2 = Host.NewFlowsheet();
        fs2.OpenAdsFile(path);
        fs2.Draw0();
        Assert.Equal(Drawing(fs), Drawing(fs2));
        // The subflowsheet H1 must match too, so SaveAdsFile writes the subflowsheet's drawing as
        // well as the main sheet's.
        Assert.Equal(Drawing(fs.Subflowsheet("H1")), Drawing(fs2.Subflowsheet("H1")));
        Assert.Contains("B B3 FLASH2.V-DRUM1", Drawing(fs2.Subflowsheet("H1")));
    }

    /// <summary>
    /// A first-kind case without drawing records takes its layout from the XML file beside it.
    /// </summary>
    [Fact]
    public void CaseWithoutLayoutReadsTheXmlBesideIt()
    {
        var fs = Host.NewFlowsheet();
        // drawn.ads has drawing records. Its view is saved as bare.xml, beside the bare.ads that
        // BuildCaseFile writes next without layout.
        fs.OpenAdsFile(BuildCaseFile("drawn.ads", true));
        fs.Draw0();
        fs.SaveXml(TempFile("bare.xml"));

        var fs2 = Host.NewFlowsheet();
        fs2.OpenAdsFile(BuildCaseFile("bare.ads", false));
        fs2.Draw0();
        // The layout XML keeps device pixels, so positions come back to about a hundredth.
        Assert.Equal(Drawing(fs, 2), Drawing(fs2, 2));
    }

    /// <summary>A case with a subflowsheet and no drawing records takes its layout from the XML too.</summary>
    [Fact]
    public void SubflowsheetLayoutFromTheXmlBesideTheCase()
    {
        Flowsheet fs = Host.OpenBkp("sample.bkp");
        string path = TempFile("bare.ads");
        fs.SaveAdsFile(path);
        // The XML is saved as bare.xml, beside bare.ads, for the reopened case to find.
        fs.SaveXml(TempFile("bare.xml"));
        // Without the blocks' drawing records the case counts as one without layout.
        DbBlock(fs.AdbTop, "B1").Record.SetValue("PfsBlock", null);
        // B3 in H1's first subflowsheet loses its drawing record too.
        var subBlocks = DbBlock(fs.AdbTop, "H1").SubFlowsheets.ValueAtLocation(0).Blocks;
        subBlocks.ValueAtLocation(subBlocks.FindID("B3")).Record.SetValue("PfsBlock", null);
        // Purged after the edits and before the file is opened again.
        fs.AdbTop.PurgeCache();

        var fs2 = Host.NewFlowsheet();
        fs2.OpenAdsFile(path);
        fs2.Draw0();
        Assert.Equal(Drawing(fs.Subflowsheet("H1"), 2), Drawing(fs2.Subflowsheet("H1"), 2));
    }

    /// <summary>
    /// Builds the case into this test's folder and returns its path. The open database is not kept.
    /// </summary>
    string BuildCaseFile(string name, bool layout)
    {
        string path = TempFile(name);
        BuildCase(path, layout);
        return path;
    }

    /// <summary>
    /// A second-kind case: the first open takes the layout from the plant view and writes it into
    /// the database, keeping the database's stream values; saved and opened again, the layout comes
    /// from the database.
    /// </summary>
    [Fact]
    public void SecondKindCase()
    {
        string path = TempFile("second.ads");
        IAdbTop db = AcsFactory.Manager().CreateDatabase(path);
        var top = new AcsTopRecord(db);
        var sheet = new AcsFlowsheet(db);
        top.Flowsheet = sheet;
        var ahcase = new AcsAhCase(db);
        // The case is set through the record because AcsTopRecord.Case has no setter.
        top.Record.SetValue("Case", ahcase.Record);
        // Display units are keyed by the int of Const.DefUnit: C for temperature, kPa for pressure
        // and kg/h for mass flow. The tooltips below expect kg/h.
        foreach (var unit in new[] { (Const.DefUnit.Temperature, "C"), (Const.DefUnit.Pressure, "kPa"), (Const.DefUnit.MassFlow, "kg/h") })
        {
            var u = new AcsUnitConversion(db);
            u.Record.SetValue("DisplayName", unit.Item2);
            ahcase.DefaultDisplayUnits.Append((int)unit.Item1, u);
        }
        var flash = new AcsFlash(db);
        sheet.AddBlock(flash, "V-100");
        var streams = new List<AcsStream>();
        // Stream 1 is the feed, 2 the vapor (VaporFraction 1) and 3 the liquid, so the flows
        // balance: 1000 = 400 + 600.
        foreach (var (id, flow) in new[] { ("1", 1000.0), ("2", 400.0), ("3", 600.0) })
        {
            var s = new AcsStream(db);
            sheet.AddStream(s, id);
            s.Temperature = 80;
            s.Pressure = 300;
            s.MassFlow = flow;
            s.VaporFraction = id == "2" ? 1 : 0;
            streams.Add(s);
        }
        flash.ConnectInlet("Feeds", streams[0]);
        flash.ConnectOutlet("Vapour", streams[1]);
        flash.ConnectOutlet("Liquid", streams[2]);
        // Read from Host's data files. With no drawing records, the first open is expected to take
        // the layout from this text.
        top.Record.SetValue("PlantViewXML", File.ReadAllText(Host.Data("plantview.xml")));
        db.PurgeCache();

        var fs = Host.NewFlowsheet("pfslib.HysysIcons.xml");
        fs.OpenAdsFile(path);
        fs.Draw0();
        const string drawing = "B V-100 FlashTank.Separator 2,4 0\n"
            + "S 1 1->V-100 0.4,4 1.75,4\nS 2 V-100->2 2,4.5 2,4.8 3,4.8\nS 3 V-100->3 2,3.5 2,3.2 3,3.2\nT 1\nT 2\nT 3";
        Assert.Equal(drawing, Drawing(fs));
        // At first open the tooltip shows 1000 without decimals. After the save and reopen, stream
        // 3 shows 600.00.
        Assert.Equal("1 (Total 1000 kg/h)", ((PfsStream)fs.SearchBlock("1", Pfsobj.STREAM)).ToolTipText(fs.Env, 0));

        string saved = TempFile("second2.ads");
        fs.SaveAds();
        fs.SaveAdsFile(saved);
        // Opens the saved file as a separate database to check that SaveAds wrote the flash's
        // drawing record and kept stream 1's flow of 1000.
        IAdbTop file = AcsFactory.Manager().OpenDatabase(saved);
        Assert.NotNull(DbBlock(file, "V-100").PfsBlock.Record);
        Assert.Equal(1000.0, DbStream(file, "1").MassFlow);
        var fs2 = Host.NewFlowsheet("pfslib.HysysIcons.xml");
        fs2.OpenAdsFile(saved);
        fs2.Draw0();
        Assert.Equal(drawing, Drawing(fs2));
        Assert.Equal("3 (Total 600.00 kg/h)", ((PfsStream)fs2.SearchBlock("3", Pfsobj.STREAM)).ToolTipText(fs2.Env, 0));
    }

    /// <summary>
    /// A case whose flowsheet record is a P&amp;ID opens the P&amp;ID view, and stays one when saved
    /// under another name.
    /// </summary>
    [Fact]
    public void PidKindCase()
    {
        string path = TempFile("pid.ads");
        IAdbTop db = AcsFactory.Manager().CreateDatabase(path);
        // The wrapper is put over a record made as AdbPID, where the AcsFlowsheet(IAdbTop)
        // constructor would make an AdbFlowsheet.
        new AcsTopRecord(db).Flowsheet = new AcsFlowsheet { Top = db, Record = db.CreateRecord(typeof(AdbPID).GUID) };
        db.PurgeCache();

        var fs = Host.NewFlowsheet();
        var events = Events(fs);
        fs.OpenAdsFile(path);
        Assert.NotNull(fs.PID);
        // The flowsheet is expected to raise PIDOpened with the value 1 while opening.
        Assert.Contains("PIDOpened 1", events);

        string saved = TempFile("pid2.ads");
        fs.SaveAdsFile(saved);
        var fs2 = Host.NewFlowsheet();
        fs2.OpenAdsFile(saved);
        Assert.NotNull(fs2.PID);
    }

    [Fact]
    public void ExtractAdsListsEachRecordKindsVariables()
    {
        Flowsheet fs = Host.OpenBkp("sample.bkp");
        fs.SaveAdsFile(TempFile("sample.ads"));
        var doc = new XmlDocument();
        doc.LoadXml("<Models/>");
        fs.ExtractAds(doc);

        var models = doc.DocumentElement.SelectNodes("Model").Cast<XmlElement>().ToList();
        // Five models are expected, in this order, and the first model's guid attribute is its
        // record type's GUID.
        Assert.Equal(new[] { "AdbApMixer", "AdbApHeater", "AdbApHierarchy", "AdbApMaterialStream", "AdbApFlash2" },
            models.Select(m => m.GetAttribute("name")));
        Assert.Equal(typeof(AdbApMixer).GUID.ToString(), models[0].GetAttribute("guid"));
        // Values only (r, c, i): no records or arrays such as PfsBlock or Substreams.
        Assert.Equal("ID c,TEMP r,PRES r",
            string.Join(",", models[1].SelectNodes("Variable").Cast<XmlElement>().Select(v => v.GetAttribute("id") + " " + v.GetAttribute("type"))));
        // The stream model's variables are its ID and the four reals. The substreams array is left
        // out.
        Assert.Equal("ID,Temperature,Pressure,MassFlow,VaporFraction",
            string.Join(",", models[3].SelectNodes("Variable").Cast<XmlElement>().Select(v => v.GetAttribute("id"))));
        Assert.All(models.SelectMany(m => m.SelectNodes("Variable").Cast<XmlElement>()), v => Assert.True(Guid.TryParse(v.GetAttribute("guid"), out _)));
    }

    [Fact]
    public void SmartIconFieldsTakeTheDatabaseValues()
    {
        IAdbTop db = BuildCase(TempFile("case.ads"));
        // Overwrites BuildCase's 350 with 373.14999, which the field is expected to show as
        // 373.15. PRES shows as 2.5.
        DbBlock(db, "B2").Record.SetValue("TEMP", 373.14999);
        var fs = Host.NewFlowsheet();
        fs.LoadAPlusFlowsheetFromAds(db);

        var blocks = new List<Block>();
        fs.ScanSmartIcons(ref blocks);
        // Only B2 carries a smart icon, so the scan finds only B2.
        Assert.Equal(new[] { "B2" }, blocks.Select(b => b.GetID()));
        // Cloned so the mapping fills a copy rather than the icon's own XML.
        XmlNode context = blocks[0].Icon.XmlNode.SelectSingleNode("*[local-name()='Context']").CloneNode(true);
        blocks[0].MapAdsContext(context);
        Assert.Equal(new[] { "373.15", "2.5" }, context.SelectNodes("*").Cast<XmlNode>().Select(n => n.InnerText));
    }

    /// <summary>
    /// A stream's fields come from the stream, else from its first substream; a name the
    /// database does not hold, or a block without a database record, leaves the field as it was.
    /// </summary>
    [Fact]
    public void ContextLookupFallsBackAndLeavesUnknownFields()
    {
        IAdbTop db = BuildCase(TempFile("case.ads"));
        var fs = Host.NewFlowsheet();
        fs.LoadAPlusFlowsheetFromAds(db);
        var doc = new XmlDocument();
        // The stream itself holds VaporFraction (0 from AddStream). Temperature is held only by
        // its first substream (310). NONE is held by neither, so that field keeps x.
        doc.LoadXml("<Context><Field adsmap='STREAM.VaporFraction'/><Field adsmap='STREAM.Temperature'/><Field adsmap='STREAM.NONE'>x</Field></Context>");
        fs.SearchBlock("S2", Pfsobj.STREAM).MapAdsContext(doc.DocumentElement);
        Assert.Equal(new[] { "0", "310", "x" }, doc.DocumentElement.SelectNodes("*").Cast<XmlNode>().Select(n => n.InnerText));

        // A block added in the drawing has no database record, so both of its smart fields stay
        // empty.
        Block smart = fs.AddBlock(100, 100, "HEATER.SMART", null, 0);
        XmlNode context = smart.Icon.XmlNode.SelectSingleNode("*[local-name()='Context']").CloneNode(true);
        smart.MapAdsContext(context);
        Assert.Equal(new[] { "", "" }, context.SelectNodes("*").Cast<XmlNode>().Select(n => n.InnerText));
    }
}
