/*
 * Drives flowsheet edits the way a host does, then checks the results on copies of GetXml taken
 * with Host.Copy. The edits covered are placing, connecting, moving, turning, scaling, labelling,
 * deleting, rerouting, regenerating and icon-library changes. The helpers find elements by local
 * name, parse StreamRoute points into device pairs, and turn port world locations into device
 * pixels so they can be compared with route ends. Units and AssertClear rebuild each unit block's
 * device rectangle from its icon field, modifier and scale, then test every route against those
 * rectangles. Canon sorts blocks and streams so two states compare as strings. Undo and Redo also
 * delete any objects the history reports.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml;
using pfslib;
using Xunit;
using Stream = pfslib.Stream;

/// <summary>
/// Editing with undo and redo, and icon-library edits with undo, driven
/// as the host drives them and checked on GetXml.
/// </summary>
public class EditTests
{
    /// <summary>
    /// Used only by the icon-library XPath in IconLibraryEditsUndoAndRedo; the other helpers match
    /// on LocalName and ignore the namespace.
    /// </summary>
    const string Ns = "http://localhost/pfs";


    /// <summary>
    /// Looks only at direct children of the root, so nested items are never returned. Gives null
    /// when nothing matches, which the tests use to prove an object is absent.
    /// </summary>
    static XmlElement Item(XmlDocument doc, string kind, string name)
    {
        return doc.DocumentElement.ChildNodes.OfType<XmlElement>()
            .FirstOrDefault(e => e.LocalName == kind && e.GetAttribute("name") == name);
    }

    static XmlElement Child(XmlElement e, string name)
    {
        return e.ChildNodes.OfType<XmlElement>().FirstOrDefault(c => c.LocalName == name);
    }

    /// <summary>
    /// Parses "x,y x,y ..." into device pairs; for example "10,20 40,20" gives [[10,20],[40,20]].
    /// The split is on single spaces after Trim, so pairs must be separated by exactly one space.
    /// </summary>
    static int[][] Route(XmlElement stream)
    {
        return Child(stream, "StreamRoute").GetAttribute("points").Trim().Split(' ')
            .Select(p => p.Split(',').Select(int.Parse).ToArray()).ToArray();
    }

    /// <summary>
    /// The false argument is passed exactly as here in every call. The result is in the same device
    /// pixels that routes are written in, so it can be compared directly with a route's first or
    /// last point.
    /// </summary>
    static int[] Dvc(Flowsheet fs, Port port)
    {
        port.GetLocation(out float x, out float y, false);
        fs.Env.WcToDvc(x, y, out int ix, out int iy);
        return new[] { ix, iy };
    }

    /// <summary>GetXml with the top-level blocks and streams in name order: a restored object comes back at the end of the list.</summary>
    static string Canon(Flowsheet fs)
    {
        var root = Host.Copy(fs).DocumentElement;
        var items = root.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "Block" || e.LocalName == "Stream").ToList();
        foreach (var e in items)
            root.RemoveChild(e);
        // Keys look like "Block:B2" and "Stream:S3", so all blocks sort before all streams, each
        // group by name as a string. Block:B10 therefore comes before Block:B2. Every other child
        // keeps its place ahead of them.
        foreach (var e in items.OrderBy(e => e.LocalName + ":" + e.GetAttribute("name")))
            root.AppendChild(e);
        return root.OuterXml;
    }

    /// <summary>The icon modifier's turn of an icon-local point (Block.ConvCoord).</summary>
    static void Turn(int mod, ref float x, ref float y)
    {
        // t holds the original x because cases 3, 4, 6 and 7 overwrite x before y is set. For
        // example, mod 3 turns (2,1) into (-1,2). Mod 0, or any value above 7, leaves the point
        // unchanged.
        float t = x;
        switch (mod)
        {
            case 1: x = -x; break;
            case 2: y = -y; break;
            case 3: x = -y; y = t; break;
            case 4: x = y; y = -t; break;
            case 5: x = -x; y = -y; break;
            case 6: x = -y; y = -t; break;
            case 7: x = y; y = t; break;
        }
    }

    /// <summary>Device rectangles of the top-level unit blocks (terminals left out), from their icon ranges.</summary>
    static List<(string name, float xl, float yt, float xr, float yb)> Units(Flowsheet fs, XmlDocument doc)
    {
        var list = new List<(string, float, float, float, float)>();
        // A block counts as a terminal when it has a "terminal" child element.
        foreach (var b in doc.DocumentElement.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "Block" && Child(e, "terminal") == null))
        {
            var icon = fs.IconLib.SelectIcon(b.GetAttribute("modelname"), b.GetAttribute("iconname"));
            var block = fs.SearchBlock(b.GetAttribute("name"), Pfsobj.BLOCK);
            // getField returns its values in the order xl, xr, yt, yb, which differs from the
            // order of the tuple.
            icon.getField(out float xl, out float xr, out float yt, out float yb);
            block.GetPosition(out double bx, out double by);
            // Both corners are turned, then Math.Min and Math.Max sort them again, because a turn
            // can swap or mirror which corner is which.
            float x1 = xl, y1 = yt, x2 = xr, y2 = yb;
            Turn(block.Modifier, ref x1, ref y1);
            Turn(block.Modifier, ref x2, ref y2);
            float s = block.Scale;
            // Icon offsets are multiplied by the block scale before the block position is added.
            // The device top-left comes from the smallest x and the largest world y.
            fs.Env.WcToDvc((float)bx + Math.Min(x1, x2) * s, (float)by + Math.Max(y1, y2) * s, out int l, out int t);
            fs.Env.WcToDvc((float)bx + Math.Max(x1, x2) * s, (float)by + Math.Min(y1, y2) * s, out int r, out int bt);
            list.Add((b.GetAttribute("name"), l, t, r, bt));
        }
        return list;
    }

    /// <summary>Every top-level route is orthogonal and keeps out of every unit block's inside.</summary>
    static void AssertClear(Flowsheet fs)
    {
        var doc = Host.Copy(fs);
        var units = Units(fs, doc);
        foreach (var s in doc.DocumentElement.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "Stream" && Child(e, "StreamRoute") != null))
        {
            var p = Route(s);
            for (int i = 1; i < p.Length; i++)
            {
                // A segment is orthogonal when its two points share x or y.
                Assert.True(p[i - 1][0] == p[i][0] || p[i - 1][1] == p[i][1], s.GetAttribute("name") + " has a slanted segment");
                int x0 = Math.Min(p[i - 1][0], p[i][0]), x1 = Math.Max(p[i - 1][0], p[i][0]);
                int y0 = Math.Min(p[i - 1][1], p[i][1]), y1 = Math.Max(p[i - 1][1], p[i][1]);
                foreach (var u in units)
                    Assert.False(x1 > u.xl + 2 && x0 < u.xr - 2 && y1 > u.yt + 2 && y0 < u.yb - 2,
                        s.GetAttribute("name") + " runs through " + u.name);
            }
        }
    }

    /// <summary>
    /// CompareOrdinal &gt; 0 checks each unordered pair once. The strict comparisons mean blocks
    /// that only touch edges do not count as overlapping, and no margin is allowed.
    /// </summary>
    static void AssertNoOverlap(Flowsheet fs)
    {
        var units = Units(fs, Host.Copy(fs));
        foreach (var a in units)
            foreach (var b in units.Where(u => string.CompareOrdinal(u.name, a.name) > 0))
                Assert.False(a.xl < b.xr && b.xl < a.xr && a.yt < b.yb && b.yt < a.yb, a.name + " overlaps " + b.name);
    }

    static Stream Connect(Flowsheet fs, Block from, string outlet, Block to, string inlet)
    {
        // No route points are given. SetTerminalConnection runs after creation, and
        // PlaceBlockAndDrawStream shows a PROD terminal taking the stream's name after this call.
        var s = fs.CreateStream(new[] { from.SearchPort(outlet), to.SearchPort(inlet) }, null, null, null);
        fs.SetTerminalConnection(s);
        return s;
    }

    /// <summary>The host's part after Undo and Redo: objects reported deleted leave the flowsheet.</summary>
    static void Apply(Flowsheet fs, List<string> modified)
    {
        foreach (string m in modified)
        {
            Pfsobj obj = null;
            // Entries look like "DB name" or "DS name", and Substring(3) strips the
            // three-character prefix. Other entries are ignored, and a name no longer found gives
            // null and is skipped.
            if (m.StartsWith("DB "))
                obj = fs.SearchBlock(m.Substring(3), Pfsobj.BLOCK);
            else if (m.StartsWith("DS "))
                obj = fs.SearchBlock(m.Substring(3), Pfsobj.STREAM);
            if (obj != null)
                fs.DeleteObject(obj);
        }
    }

    static void Undo(Flowsheet fs)
    {
        var modified = new List<string>();
        // The history fills modified through ref; tests call these wrappers so the flowsheet ends
        // up as a host would leave it.
        fs.Undo(ref modified);
        Apply(fs, modified);
    }

    static void Redo(Flowsheet fs)
    {
        var modified = new List<string>();
        fs.Redo(ref modified);
        Apply(fs, modified);
    }

    [Fact]
    public void PlaceBlockAndDrawStream()
    {
        var fs = Host.OpenBkp("sample.bkp");
        // This snapshot is taken before anything is added, so new names can be shown not to
        // collide with loaded ones.
        var loaded = Host.Copy(fs);
        // The icon is named as "MODEL.ICON"; the last argument is the modifier, which
        // PortsTurnWithTheModifier varies from 0 to 7.
        var pump = fs.AddBlock(500, 550, "PUMP.ICON1", null, 0);
        var prod = fs.AddBlock(800, 550, "PROD.MATERIAL", null, 0);
        var s = Connect(fs, pump, "P(OUT)", prod, "IN");
        // New names follow the sequences past the loaded ones; the product terminal takes its
        // stream's name.
        Assert.Matches("^B[0-9]+$", pump.GetID());
        Assert.Null(Item(loaded, "Block", pump.GetID()));
        Assert.Matches("^S[0-9]+$", s.GetID());
        Assert.Null(Item(loaded, "Stream", s.GetID()));
        Assert.Equal(s.GetID(), prod.GetID());
        // After s is created, the next generated name has already moved past it.
        Assert.NotEqual(s.GetID(), fs.NewStreamName());

        var doc = Host.Copy(fs);
        var b = Item(doc, "Block", pump.GetID());
        Assert.Equal("PUMP", b.GetAttribute("modelname"));
        Assert.Equal("ICON1", b.GetAttribute("iconname"));
        var xs = Item(doc, "Stream", s.GetID());
        Assert.Equal("2", xs.GetAttribute("terminal"));
        Assert.Equal(pump.GetID(), Child(xs, "SourceBlock").GetAttribute("name"));
        Assert.Equal("P(OUT)", Child(xs, "SourceBlock").GetAttribute("port"));
        Assert.Equal(s.GetID(), Child(xs, "SinkBlock").GetAttribute("name"));
        var r = Route(xs);
        // Both route ends sit exactly on the device locations of the ports they join.
        Assert.Equal(Dvc(fs, pump.SearchPort("P(OUT)")), r[0]);
        Assert.Equal(Dvc(fs, prod.SearchPort("IN")), r[r.Length - 1]);

        // Drawn through corners: the route turns at them and ends on the port.
        var h1 = fs.AddBlock(200, 600, "HEATER.BLOCK", null, 0);
        var h2 = fs.AddBlock(700, 650, "HEATER.BLOCK", null, 0);
        int[] p0 = Dvc(fs, h1.SearchPort("P(OUT)")), p1 = Dvc(fs, h2.SearchPort("F(IN)"));
        // The corners are given in device pixels; the shared x of 400 makes two right-angle turns.
        var pts = new[] { new Point(p0[0], p0[1]), new Point(400, p0[1]), new Point(400, p1[1]), new Point(p1[0], p1[1]) };
        var s2 = fs.CreateStream(new[] { h1.SearchPort("P(OUT)"), h2.SearchPort("F(IN)") }, pts, null, null);
        var r2 = Route(Item(Host.Copy(fs), "Stream", s2.GetID()));
        // The route is stored exactly as drawn, with no points added or dropped.
        Assert.Equal(new[] { p0, new[] { 400, p0[1] }, new[] { 400, p1[1] }, p1 }, r2);
    }

    [Fact]
    public void LoadedStreamsFollowTheirPorts()
    {
        var fs = Host.OpenBkp("sample.bkp");
        var before = Host.Copy(fs);
        // The offset acts in device units here, as the +30 on S2's device end point shows.
        fs.SearchBlock("B1", Pfsobj.BLOCK).Move(fs, 0, 30, null);
        var after = Host.Copy(fs);
        // S2 and S1 meet B1's ranged inlet at different heights; S2 keeps its own place on it.
        int[] s2a = Route(Item(before, "Stream", "S2")).Last(), s2b = Route(Item(after, "Stream", "S2")).Last();
        Assert.Equal(s2a[1] + 30, s2b[1]);
        Assert.NotEqual(Route(Item(after, "Stream", "S1")).Last()[1], s2b[1]);
        Assert.Equal(Route(Item(before, "Stream", "S3"))[0][1] + 30, Route(Item(after, "Stream", "S3"))[0][1]);
        // The other end of S3 stays on B2.
        Assert.Equal(Route(Item(before, "Stream", "S3")).Last(), Route(Item(after, "Stream", "S3")).Last());
        AssertClear(fs);
    }

    [Fact]
    public void PortsTurnWithTheModifier()
    {
        var fs = Host.NewFlowsheet();
        var icon = fs.IconLib.SelectIcon("PUMP", "ICON1");
        // Each modifier gets a fresh block at the same point. Each port must equal the block
        // position plus the icon-local port turned by Turn, to four decimals.
        for (int mod = 0; mod < 8; mod++)
        {
            var block = fs.AddBlock(500, 350, "PUMP.ICON1", null, mod);
            block.GetPosition(out double bx, out double by);
            for (int i = 0; i < icon.NumberOfPorts; i++)
            {
                icon.GetPort(i).GetLocation(out float x, out float y);
                Turn(mod, ref x, ref y);
                block.SearchPort(icon.GetPort(i).PortName).GetLocation(out float px, out float py, false);
                Assert.Equal(bx + x, px, 4);
                Assert.Equal(by + y, py, 4);
            }
        }

        // Modify codes: right, left, flip x, flip y, 180 degrees; the streams stay on the ports.
        fs = Host.OpenBkp("sample.bkp");
        var b2 = fs.SearchBlock("B2", Pfsobj.BLOCK);
        var mods = new List<int>();
        // The codes act on B2 one after another, so each result builds on the last. The resulting
        // modifiers are collected and compared as a whole after the loop.
        for (int code = 0; code <= 4; code++)
        {
            b2.Modify(fs, code);
            mods.Add(b2.Modifier);
            var doc = Host.Copy(fs);
            // After every turn, S3 must still end on F(IN) and S4 must still start on P(OUT).
            Assert.Equal(Dvc(fs, b2.SearchPort("F(IN)")), Route(Item(doc, "Stream", "S3")).Last());
            Assert.Equal(Dvc(fs, b2.SearchPort("P(OUT)")), Route(Item(doc, "Stream", "S4"))[0]);
            Assert.Equal(b2.Modifier.ToString(), Child(Item(doc, "Block", "B2"), "IconSize").GetAttribute("modifier"));
        }
        Assert.Equal(new[] { 4, 0, 1, 5, 0 }, mods);
    }

    [Fact]
    public void ScaleAndMoveLabelsAndSegments()
    {
        var fs = Host.OpenBkp("sample.bkp");
        var b2 = fs.SearchBlock("B2", Pfsobj.BLOCK);
        var s3 = (Stream)fs.SearchBlock("S3", Pfsobj.STREAM);
        b2.SetScale(fs, 1.5);
        var doc = Host.Copy(fs);
        // The scale is written as "1.5", with no trailing zeros.
        Assert.Equal("1.5", Child(Item(doc, "Block", "B2"), "IconSize").GetAttribute("scale"));
        Assert.Equal(Dvc(fs, b2.SearchPort("F(IN)")), Route(Item(doc, "Stream", "S3")).Last());

        b2.GetPosition(out double bx, out double by);
        b2.MoveLabel(fs, (float)bx + 0.5f, (float)by - 0.6f, 0);
        fs.Env.WcToDvc((float)bx + 0.5f, (float)by - 0.6f, out int lx, out int ly);
        var lab = Child(Item(Host.Copy(fs), "Block", "B2"), "LabelAt");
        // LabelAt holds the device pixels of the world point that was given.
        Assert.Equal(new[] { lx, ly }, new[] { int.Parse(lab.GetAttribute("x")), int.Parse(lab.GetAttribute("y")) });

        // A stream's label and attachment go to the point of the stream nearest the one given.
        var v = s3.m_Route[0];
        // q lies three quarters of the way along the first segment of the first route vector,
        // keeping that segment's y. The label is then asked for 0.05 above it.
        float qx = (v[0].m_X + 3 * v[1].m_X) / 4, qy = v[0].m_Y;
        s3.MoveLabel(fs, qx, qy + 0.05f, 0);
        fs.Env.WcToDvc(qx, qy, out int sx, out int sy);
        lab = Child(Item(Host.Copy(fs), "Stream", "S3"), "LabelAt");
        // Snapping to the nearest stream point is allowed a rounding error of one pixel.
        Assert.InRange(int.Parse(lab.GetAttribute("x")) - sx, -1, 1);
        Assert.InRange(int.Parse(lab.GetAttribute("y")) - sy, -1, 1);
        s3.MoveAttachment(fs, qx, qy);
        s3.GetAttachmentLocation(fs, out int ax, out int ay);
        Assert.Equal(new[] { sx, sy }, new[] { ax, ay });

        // S5 runs right, up and right: its vertical middle segment moves sideways only.
        var s5 = (Stream)fs.SearchBlock("S5", Pfsobj.STREAM);
        var r0 = Route(Item(Host.Copy(fs), "Stream", "S5"));
        // Only vectors 2 and 1 are passed, so only the middle points shift by 20 in x; the end
        // points stay put.
        var vectors = new List<Vector> { s5.GetVector(2), s5.GetVector(1) };
        var moved = new List<string>();
        s5.Move(fs, 20, 0, ref vectors, ref moved);
        var r1 = Route(Item(Host.Copy(fs), "Stream", "S5"));
        Assert.Equal(new[] { r0[1][0] + 20, r0[1][1] }, r1[1]);
        Assert.Equal(new[] { r0[2][0] + 20, r0[2][1] }, r1[2]);
        Assert.Equal(r0.First(), r1.First());
        Assert.Equal(r0.Last(), r1.Last());
        Assert.Contains("S5", moved);
    }

    [Fact]
    public void DeleteAndRestore()
    {
        var fs = Host.OpenBkp("sample.bkp");
        string loaded = Canon(fs);
        var s3 = (Stream)fs.SearchBlock("S3", Pfsobj.STREAM);
        // Both calls are made, Delete on the stream and then DeleteObject on the sheet, the same
        // pair the history test uses.
        s3.Delete();
        fs.DeleteObject(s3);
        Assert.Null(fs.SearchBlock("S3", Pfsobj.STREAM));
        Assert.Null(Item(Host.Copy(fs), "Stream", "S3"));
        // A deleted name is not given again.
        Assert.NotEqual("S3", fs.NewStreamName());
        fs.RestoreObject(s3);
        Assert.Same(s3, fs.SearchBlock("S3", Pfsobj.STREAM));
        // Canon is needed because the restored stream comes back at the end of the list.
        Assert.Equal(loaded, Canon(fs));
    }

    [Fact]
    public void UndoAllBackToTheLoadedStateAndRedoAll()
    {
        var fs = Host.OpenBkp("sample.bkp");
        var events = new List<string>();
        // Each event is logged as "Event Value" so whole sequences can be compared.
        fs.FlowsheetEvent += (o, e) => events.Add(e.Event + " " + e.Value);
        string loaded = Canon(fs);
        var b2 = fs.SearchBlock("B2", Pfsobj.BLOCK);
        var s4 = (Stream)fs.SearchBlock("S4", Pfsobj.STREAM);

        // Place, connect, move, rotate, delete: one history step each.
        var pump = fs.AddBlock(500, 550, "PUMP.ICON1", null, 0);
        // AddBlock records no history itself, so the test adds the step. Move and Modify record
        // their own steps, as the events below show.
        fs.AddToHistory(HistoryCode.Add, HistorySubcode.Add, pump);
        // The group makes adding prod and adding the stream one step named "Add Stream".
        fs.AddToHistory(HistoryCode.Group, HistorySubcode.GroupBegin, null, "Add Stream");
        var prod = fs.AddBlock(800, 550, "PROD.MATERIAL", null, 0);
        var s = Connect(fs, pump, "P(OUT)", prod, "IN");
        s.Reroute(fs, -1, true);
        fs.AddToHistory(HistoryCode.Add, HistorySubcode.Add, s);
        fs.AddToHistory(HistoryCode.Group, HistorySubcode.GroupEnd);
        pump.Move(fs, 0, 40, null);
        pump.Modify(fs, (int)IconModify.RotateRight);
        b2.Move(fs, 0, -30, null);
        fs.AddToHistory(HistoryCode.Group, HistorySubcode.GroupBegin, null, "Delete");
        // A stream's step also keeps its terminal.
        foreach (Stream st in new[] { s, s4 })
        {
            // The Delete entry is recorded while the stream is still present; prod is later
            // deleted inside the same group without an entry of its own.
            fs.AddToHistory(HistoryCode.Add, HistorySubcode.Delete, st);
            st.Delete();
            fs.DeleteObject(st);
        }
        fs.DeleteObject(prod);
        fs.AddToHistory(HistoryCode.Group, HistorySubcode.GroupEnd);
        string final = Canon(fs);
        Assert.Null(Item(Host.Copy(fs), "Stream", "S4"));

        fs.HistorySize(out int size, out int redo);
        // The six steps are: add pump, the Add Stream group, move pump, rotate pump, move B2, and
        // the Delete group.
        Assert.Equal(6, size);
        string id = pump.GetID();
        Assert.Equal(new[] { "History UndoSet", "AddHistory Add " + id, "AddHistory Add Stream", "AddHistory Move " + id,
            "AddHistory Rotate Right " + id, "AddHistory Move B2", "AddHistory Delete" }, events);

        events.Clear();
        for (int i = 0; i < 6; i++)
            Undo(fs);
        Assert.Equal(loaded, Canon(fs));
        fs.HistorySize(out size, out redo);
        Assert.Equal(new[] { 0, 6 }, new[] { size, redo });
        // Undo runs newest first, so the first undo event is the Delete group and the sixth is the
        // pump's Add.
        Assert.Equal("Undo Delete", events[0]);
        Assert.Equal("Undo Add " + id, events[5]);

        for (int i = 0; i < 6; i++)
            Redo(fs);
        Assert.Equal(final, Canon(fs));
        Assert.Equal("Redo Delete", events.Last());
        // S3 still follows B2, which is back where the last move put it.
        var doc = Host.Copy(fs);
        // After redoing, B2 is back at its moved position and S3 still ends on its inlet.
        Assert.Equal(Dvc(fs, b2.SearchPort("F(IN)")), Route(Item(doc, "Stream", "S3")).Last());
    }

    [Fact]
    public void EachStepUndoesToTheStateBefore()
    {
        var fs = Host.OpenBkp("sample.bkp");
        var b2 = fs.SearchBlock("B2", Pfsobj.BLOCK);
        var s5 = (Stream)fs.SearchBlock("S5", Pfsobj.STREAM);
        var steps = new List<Action>
        {
            () => b2.Move(fs, 0, 25, null),
            () => b2.Modify(fs, (int)IconModify.FlipX),
            () => b2.SetScale(fs, 2),
            () => b2.MoveLabel(fs, 3f, -1f, 0),
            () => { var v = new List<Vector> { s5.GetVector(2), s5.GetVector(1) }; var m = new List<string>(); s5.Move(fs, 15, 0, ref v, ref m); },
            () => s5.MoveLabel(fs, s5.m_Route[0][0].m_X + 0.3f, s5.m_Route[0][0].m_Y, 0),
            () => { var m = new List<string>(); s5.Move(fs, 900, 250, 2, 3, 0, ref m); },
        };
        // The steps run on the same sheet, so each starts from the state the previous redo left.
        // Every step must change Canon, undo back to the state before it exactly, and redo to the
        // state after it.
        foreach (var step in steps)
        {
            string before = Canon(fs);
            step();
            string after = Canon(fs);
            Assert.NotEqual(before, after);
            Undo(fs);
            Assert.Equal(before, Canon(fs));
            Redo(fs);
            Assert.Equal(after, Canon(fs));
        }
    }

    [Fact]
    public void HistoryGroupsAndEvents()
    {
        var fs = Host.OpenBkp("sample.bkp");
        var events = new List<string>();
        fs.FlowsheetEvent += (o, e) => events.Add(e.Event + " " + e.Value);
        // An empty group leaves no step.
        fs.AddToHistory(HistoryCode.Group, HistorySubcode.GroupBegin, null, "Nothing");
        fs.AddToHistory(HistoryCode.Group, HistorySubcode.GroupEnd);
        fs.HistorySize(out int size, out int redo);
        Assert.Equal(0, size);
        Assert.Contains("UndoRemove Nothing", events);

        // Groups inside a group (Move and Modify open their own) make one step, named at the end.
        string loaded = Canon(fs);
        // Move and Modify open groups of their own inside this one; together they fold into one
        // step, and the name given at GroupEnd replaces "Two".
        fs.AddToHistory(HistoryCode.Group, HistorySubcode.GroupBegin, null, "Two");
        fs.SearchBlock("B1", Pfsobj.BLOCK).Move(fs, 0, 30, null);
        fs.SearchBlock("B2", Pfsobj.BLOCK).Modify(fs, (int)IconModify.Rotate180);
        fs.AddToHistory(HistoryCode.Group, HistorySubcode.GroupEnd, null, "Move and turn");
        fs.HistorySize(out size, out redo);
        Assert.Equal(1, size);
        Assert.Equal("AddHistory Move and turn", events.Last());
        Undo(fs);
        Assert.Equal(loaded, Canon(fs));
        Assert.Equal("Undo Move and turn", events.Last());

        // A new step clears what could be redone.
        events.Clear();
        // SetScale records a step of its own, which clears the redo entry left by the undo above.
        fs.SearchBlock("B2", Pfsobj.BLOCK).SetScale(fs, 2);
        fs.HistorySize(out size, out redo);
        Assert.Equal(new[] { 1, 0 }, new[] { size, redo });
        Assert.Equal("History RedoClear", events[0]);
        Undo(fs);
        // The second Undo finds an empty history, so it leaves size 0 and redo 1.
        Undo(fs);
        fs.HistorySize(out size, out redo);
        Assert.Equal(new[] { 0, 1 }, new[] { size, redo });
        Assert.Equal(loaded, Canon(fs));
    }

    [Fact]
    public void RerouteGoesAroundBlocks()
    {
        var fs = Host.NewFlowsheet();
        // All three heaters share y = 300, with c between a and b, so a straight route would cross
        // c.
        var a = fs.AddBlock(200, 300, "HEATER.BLOCK", null, 0);
        var c = fs.AddBlock(400, 300, "HEATER.BLOCK", null, 0);
        var b = fs.AddBlock(600, 300, "HEATER.BLOCK", null, 0);
        var s = Connect(fs, a, "P(OUT)", b, "F(IN)");
        fs.ZoomView(4);
        s.Reroute(fs, -1, true);
        AssertClear(fs);
        // More than two points means the route bends to get past c.
        Assert.True(Route(Item(Host.Copy(fs), "Stream", s.GetID())).Length > 2);

        // Moved into the new route's way, the middle block is gone round again, on the mesh
        // Draw0 maps, and by RerouteStreams.
        var r = Route(Item(Host.Copy(fs), "Stream", s.GetID()));
        c.GetPosition(out double cx, out double cy);
        fs.Env.WcToDvc((float)cx, (float)cy, out int dcx, out int dcy);
        // The offset puts c's centre on the device y of the route's third point, so c now blocks
        // the detour.
        c.Move(fs, 0, r[2][1] - dcy, null);
        // Draw0 runs before Reroute(false); each reroute is then checked with AssertClear.
        fs.Draw0();
        s.Reroute(fs, -1, false);
        AssertClear(fs);
        fs.RerouteStreams(true);
        AssertClear(fs);
    }

    /// <summary>Blocks all placed at one point, joined by links (from, outlet, to, inlet).</summary>
    static Flowsheet Build(string[] icons, params (int, string, int, string)[] links)
    {
        var fs = Host.NewFlowsheet();
        // Every block starts at (300,300); links name blocks by their index in icons.
        var blocks = icons.Select(icon => fs.AddBlock(300, 300, icon, null, 0)).ToArray();
        foreach (var l in links)
            Connect(fs, blocks[l.Item1], l.Item2, blocks[l.Item3], l.Item4);
        return fs;
    }

    [Fact]
    public void RegenerateKeepsUnitsApartAndRoutesClear()
    {
        const string F = "F(IN)", P = "P(OUT)", V = "V(OUT)", L = "L(OUT)";
        // A splitter feeds three heaters, two of them through pumps, all meeting in a mixer; a
        // flash drum's vapour and liquid go through heaters into two drums whose vapours and
        // liquids meet in two mixers.
        var sheets = new[]
        {
            Build(new[] { "FEED.MATERIAL", "FSPLIT.TRIANGLE", "HEATER.BLOCK", "HEATER.BLOCK", "HEATER.BLOCK", "PUMP.ICON1", "PUMP.ICON1", "MIXER.TRIANGLE", "PROD.MATERIAL" },
                (0, "OUT", 1, F), (1, P, 2, F), (1, P, 3, F), (1, P, 4, F), (2, P, 5, F), (3, P, 6, F), (5, P, 7, F), (6, P, 7, F), (4, P, 7, F), (7, P, 8, "IN")),
            Build(new[] { "FEED.MATERIAL", "FLASH2.V-DRUM1", "HEATER.BLOCK", "HEATER.BLOCK", "FLASH2.V-DRUM1", "FLASH2.V-DRUM1", "MIXER.TRIANGLE", "MIXER.TRIANGLE", "PROD.MATERIAL", "PROD.MATERIAL" },
                (0, "OUT", 1, F), (1, V, 2, F), (1, L, 3, F), (2, P, 4, F), (3, P, 5, F), (4, V, 6, F), (5, V, 6, F), (4, L, 7, F), (5, L, 7, F), (6, P, 8, "IN"), (7, P, 9, "IN")),
        };
        foreach (var fs in sheets)
        {
            // Regenerate is followed by Draw0, as the host does, before overlap and routes are
            // checked.
            fs.Regenerate(true);
            // The host draws the new layout.
            fs.Draw0();
            AssertNoOverlap(fs);
            AssertClear(fs);
        }

        // The loaded sample keeps its units apart too.
        var sample = Host.OpenBkp("sample.bkp");
        sample.Regenerate(true);
        sample.Draw0();
        AssertNoOverlap(sample);
        AssertClear(sample);
    }

    [Fact]
    public void IconLibraryEditsUndoAndRedo()
    {
        var fs = Host.NewFlowsheet();
        var lib = fs.IconLib;
        var nsm = new XmlNamespaceManager(lib.IconDoc.NameTable);
        nsm.AddNamespace("p", Ns);
        // Finds a HEATER icon node by name in the library's own XmlDocument.
        XmlElement Node(string name) => (XmlElement)lib.IconDoc.SelectSingleNode("//p:Model[@name='HEATER']/p:Icon[@name='" + name + "']", nsm);

        // Rename: the library is told before the node changes.
        var node = Node("BLOCK");
        // The step is recorded first, then the library is updated, then the node's attributes
        // change.
        fs.AddToHistory(HistoryCode.IconLib, HistorySubcode.Rename, new ForeignObj(node));
        lib.UpdateLibrary(node, "HOT", false);
        node.SetAttribute("displayName", "HOT");
        node.SetAttribute("name", "HOT");
        Assert.Equal("HEATER.HOT", lib.SearchIcon(node).Name);
        Undo(fs);
        Assert.Equal("BLOCK", node.GetAttribute("displayName"));
        Assert.Equal("HEATER.BLOCK", lib.SearchIcon(node).Name);
        Assert.Equal("BLOCK", lib.SelectIcon("HEATER", "BLOCK").DisplayName);
        Redo(fs);
        Assert.Equal("HOT", node.GetAttribute("name"));
        Assert.Equal("HOT", lib.SelectIcon("HEATER", "HOT").DisplayName);
        // This final Undo brings the node back to BLOCK, which the later steps look up.
        Undo(fs);

        // Change the icon (one port less), then go back to the library's original.
        fs.AddToHistory(HistoryCode.IconLib, HistorySubcode.Change, new ForeignObj(node));
        // Removing P(OUT) leaves HEATER.BLOCK with one port once the library is updated with a
        // null name.
        node.RemoveChild(node.SelectSingleNode("p:Port[@name='P(OUT)']", nsm));
        lib.UpdateLibrary(node, null, false);
        Assert.Equal(1, lib.SelectIcon("HEATER", "BLOCK").NumberOfPorts);
        Undo(fs);
        Assert.Equal(2, lib.SelectIcon("HEATER", "BLOCK").NumberOfPorts);
        Redo(fs);
        Assert.Equal(1, lib.SelectIcon("HEATER", "BLOCK").NumberOfPorts);

        fs.AddToHistory(HistoryCode.IconLib, HistorySubcode.UseDefault, new ForeignObj(node));
        lib.UseDefault(node);
        Assert.Equal(2, lib.SelectIcon("HEATER", "BLOCK").NumberOfPorts);
        // UseDefault puts a different element in place of the node; undoing it puts the same node
        // back.
        Assert.NotSame(node, Node("BLOCK"));
        Undo(fs);
        Assert.Same(node, Node("BLOCK"));
        Assert.Equal(1, lib.SelectIcon("HEATER", "BLOCK").NumberOfPorts);
        Redo(fs);
        Assert.Equal(2, lib.SelectIcon("HEATER", "BLOCK").NumberOfPorts);

        // Delete the node: the icon goes, and comes back in its place.
        node = Node("BLOCK");
        // The sibling is remembered so the undo can be shown to reinsert the node in its old
        // place.
        var next = node.NextSibling;
        fs.AddToHistory(HistoryCode.IconLib, HistorySubcode.Delete, new ForeignObj(node));
        // The library is told with true before the node leaves the document.
        lib.UpdateLibrary(node, null, true);
        node.ParentNode.RemoveChild(node);
        Assert.Null(Node("BLOCK"));
        Undo(fs);
        Assert.Same(next, Node("BLOCK").NextSibling);
        Assert.Equal("HEATER.BLOCK", lib.SearchIcon(Node("BLOCK")).Name);
        Redo(fs);
        Assert.Null(Node("BLOCK"));
    }
}
