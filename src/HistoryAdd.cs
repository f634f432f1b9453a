/*
 * Records add, insert, delete and related edits so they can be undone and redone. Commit snapshots
 * the primary object into m_supplement according to its class. Append, called for further objects
 * merged into the same entry, stores secondary objects in m_obj1 to m_obj3 and their snapshots in
 * m_supplement1 and m_supplement2. Undo and Redo branch first on m_class and then on m_subcode,
 * and they mirror each other: what one removes, the other restores. Both report every touched
 * object by adding a short prefixed code, such as "DS " plus a stream ID, to the modified list.
 */
using System;
using System.Collections.Generic;

namespace pfslib
{
    public class HistoryAdd : HistoryItem
    {
        /// <summary>
        /// Kept separately from the base description and used only in the Insert caption.
        /// </summary>
        String m_description;
        /// <summary>
        /// m_supplement holds the primary snapshot. m_supplement1 and m_supplement2 hold snapshots
        /// of the secondary objects from Append, and the Insert undo and redo paths replace them
        /// with fresh backups.
        /// </summary>
        HistoryObj m_supplement, m_supplement1, m_supplement2;
        /// <summary>
        /// Secondary objects gathered by Append: m_obj1 is an inserted piping segment, m_obj2 an
        /// inserted block or deleted stream, and m_obj3 a further centre line or edge.
        /// </summary>
        BaseObj m_obj1, m_obj2, m_obj3;

        public HistoryAdd(BaseObj obj, HistorySubcode subcode, String description)
            : base(obj)
        {
            m_subcode = subcode;
            m_description = description;
        }

        /// <summary>
        /// Builds a caption of verb plus text. Insert uses this class's own description, while the
        /// other subcodes use the base one. Ungroup is shown as Delete, and any subcode not listed
        /// falls back to "Add".
        /// </summary>
        public override String Description
        {
            get
            {
                String sctext = "Add", text = base.m_description;
                switch (m_subcode)
                {
                    case HistorySubcode.Add: sctext = "Add"; break;
                    case HistorySubcode.Insert: sctext = "Insert"; text = m_description; break;
                    case HistorySubcode.Delete: sctext = "Delete"; break;
                    case HistorySubcode.Ungroup: sctext = "Delete"; break;
                    case HistorySubcode.ClearDisplayName: sctext = "Delete Number"; break;
                }
                return sctext + " " + text;
            }
        }

        /// <summary>
        /// Runs base.Commit first and then branches on m_class. A Block snapshot gets a different
        /// first constructor argument for Add than for other subcodes. Classes other than Block,
        /// Stream and DrawingGroup get no supplement.
        /// </summary>
        public override void Commit(BaseObj obj, HistorySubcode subcode)
        {
            base.Commit(obj, subcode);
            if (m_class == HistoryClass.Block)
            {
                Block block = (Block)obj;
                HistoryBlock supplement = new HistoryBlock(subcode == HistorySubcode.Add ? 2 : 1, block is PIDBlock);
                supplement.Save(block);
                m_supplement = supplement;
                return;
            }
            if (m_class == HistoryClass.Stream)
            {
                if (obj is PipingSegment)
                {
                    PipingSegment segment = (PipingSegment)obj;
                    HistoryPipingSegment supplement = new HistoryPipingSegment();
                    supplement.Save(segment);
                    m_supplement = supplement;
                }
                else
                {
                    Stream stream = (Stream)obj;
                    HistoryStream supplement = new HistoryStream();
                    supplement.Save(stream);
                    m_supplement = supplement;
                }
                return;
            }
            if (m_class == HistoryClass.DrawingGroup)
            {
                DrawingGroup group = (DrawingGroup)obj;
                HistoryGroupElement supplement = new HistoryGroupElement();
                supplement.SaveMembers(group);
                m_supplement = supplement;
                return;
            }
        }

        /// <summary>
        /// Only Insert and Delete entries store anything; appends to other subcodes are ignored.
        /// Under Delete, the CenterLine and PipingSegment tests run before the general Edge test,
        /// so those types never reach the Edge branch.
        /// </summary>
        public override void Append(BaseObj obj, HistorySubcode subcode, String description)
        {
            if (m_subcode == HistorySubcode.Insert)
            {
                if (obj is PipingSegment)
                {
                    m_obj1 = obj;
                    PipingSegment segment = (PipingSegment)obj;
                    HistoryPipingSegment supplement = new HistoryPipingSegment();
                    supplement.Save(segment);
                    m_supplement1 = supplement;
                }
                else
                {
                    m_obj2 = obj;
                    Block block = (Block)obj;
                    HistoryBlock supplement = new HistoryBlock(3, block is PIDBlock);
                    supplement.Save(block);
                    if (obj is InlineComponent)
                    {
                        InlineComponent inline = (InlineComponent)obj;
                        CenterLine stream;
                        CenterLine stream2;
                        // Only the second of the two centre lines returned is kept.
                        inline.Owner.GetLines(inline, out stream, out stream2);
                        m_obj3 = stream2;
                    }
                    m_supplement2 = supplement;
                }
            }
            else if (m_subcode == HistorySubcode.Delete && obj is CenterLine)
            {
                m_obj2 = obj;
                CenterLine stream = (CenterLine)obj;
                HistoryStream supplement = new HistoryStream();
                supplement.Save(stream);
                m_supplement2 = supplement;
            }
            else if (m_subcode == HistorySubcode.Delete && obj is PipingSegment)
            {
                m_obj2 = obj;
            }
            else if (m_subcode == HistorySubcode.Delete && obj is Edge)
            {
                if (m_obj2 != null)
                {
                    m_obj3 = obj;
                }
                else
                {
                    m_obj2 = obj;
                    Stream stream = (Stream)obj;
                    HistoryStream supplement = new HistoryStream();
                    supplement.Save(stream);
                    m_supplement2 = supplement;
                }
            }
        }

        public override void Undo(Flowsheet flowsheet, ref List<String> modified)
        {
            if (m_class == HistoryClass.Block)
            {
                Block block = (Block)m_obj;
                HistoryBlock supplement = (HistoryBlock)m_supplement;
                // Undoing an Add reports the block as removed and removes the streams its snapshot
                // recorded.
                if (m_subcode == HistorySubcode.Add)
                {
                    AddToModified(ref modified, "DB " + block.GetID());
                    supplement.RemoveStreams(flowsheet, block, null, ref modified);
                }
                else if (m_subcode == HistorySubcode.Delete)
                {
                    if (block is PIDBlock)
                    {
                        if (block is InlineComponent)
                        {
                            InlineComponent inline = (InlineComponent)block;
                            // For an inline component, the current state is taken first with
                            // SaveInlineComponent, and then the saved state is restored.
                            supplement.SaveInlineComponent(flowsheet, inline);
                            supplement.Restore(flowsheet, inline, ref modified);
                            AddToModified(ref modified, "S " + inline.Owner.Name);
                        }
                    }
                    else
                    {
                        // The block is restored before its snapshot is reapplied. Any stream
                        // deleted with it (m_obj2) is then restored and both of its ports are
                        // reconnected from the backup.
                        RestoreObject(flowsheet, ref modified, block);
                        supplement.Restore(flowsheet, block, ref modified);

                        if (m_obj2 != null && m_obj2 is Edge)
                        {
                            Stream stream = (Stream)m_obj2;
                            HistoryStream backup = (HistoryStream)m_supplement2;
                            backup.Restore(flowsheet, stream);
                            RestoreObject(flowsheet, ref modified, stream);
                            stream.m_pPort[0].Reconnect(flowsheet, backup.m_SourceBlock, backup.m_SourcePort, false);
                            stream.m_pPort[1].Reconnect(flowsheet, backup.m_SinkBlock, backup.m_SinkPort, false);

                            // When a second edge was captured and the block belongs to a pipeline
                            // or loop, RestoreMembers adds the restored stream back to that group.
                            // This happens only after the stream has been restored and
                            // reconnected, because RestoreMembers moves annotations and split
                            // streams onto it.
                            if (m_obj3 != null && m_obj3 is Edge)
                            {
                                if (block.Pipeline != null)
                                {
                                    Stream instream = (Stream)m_obj3;
                                    block.Pipeline.RestoreMembers(flowsheet, block, instream, stream);
                                }
                                if (block.Loop != null)
                                {
                                    Stream instream = (Stream)m_obj3;
                                    block.Loop.RestoreMembers(flowsheet, block, instream, stream);
                                }
                            }
                        }
                    }
                }
                else if (m_subcode == HistorySubcode.ClearDisplayName)
                {
                    // Undo sets the display name back to the loop's ID; Redo clears it again.
                    block.m_DisplayName = block.Loop.GetID();
                    AddToModified(ref modified, "B " + block.GetID());
                }
                // Adding or removing a Reducer recalculates the PID size in both directions.
                if (block is Reducer)
                {
                    flowsheet.PID.CalcSize(true);
                }
                return;
            }

            if (m_class == HistoryClass.Stream)
            {
                if (m_subcode == HistorySubcode.Add)
                {
                    if (m_obj is PipingSegment)
                    {
                        RemoveSegment(flowsheet, ref modified);
                    }
                    else
                    {
                        RemoveStream(flowsheet, ref modified);
                    }
                }
                else if (m_subcode == HistorySubcode.Delete)
                {
                    if (m_obj is PipingSegment)
                    {
                        RestoreSegment(flowsheet, ref modified);
                    }
                    else
                    {
                        RestoreStream(flowsheet, ref modified, 0);
                    }
                }
                else if (m_subcode == HistorySubcode.Insert)
                {
                    Stream stream = (Stream)m_obj;
                    AddToModified(ref modified, "S " + stream.GetID());
                    // The local reference keeps the old snapshot, which the non-centre-line branch
                    // below reads for terminals and the sink. The field is then replaced with a
                    // fresh backup from UpdateBackup.
                    HistoryStream supplement = (HistoryStream)m_supplement;
                    m_supplement = UpdateBackup(flowsheet, stream, m_supplement);
                    Block block = (Block)m_obj2;
                    if (stream is CenterLine)
                    {
                        if (block is InlineComponent)
                        {
                            InlineComponent inline = (InlineComponent)block;
                            m_supplement1 = UpdateBackup(flowsheet, inline.Owner, m_supplement1);
                            // For a Reducer, the outlet stream's sink is reconnected through the
                            // owner line. Redo makes the same call with the last two arguments
                            // swapped.
                            if (inline is Reducer)
                            {
                                String id = inline.OutletStreams[0].Name;
                                PIDStream outStream = (PIDStream)flowsheet.SearchBlock(id, Pfsobj.STREAM);
                                outStream.Sink.Reconnect(0, outStream, inline.Owner);
                                AddToModified(ref modified, "DS " + id);
                            }
                            AddToModified(ref modified, "S " + inline.Owner.Name);
                        }
                    }
                    else
                    {
                        HistoryBlock suppBlock = (HistoryBlock)m_supplement2;
                        AddToModified(ref modified, "DB " + block.GetID());
                        suppBlock.RemoveStreams(flowsheet, block, stream, ref modified);
                        // The second terminal is preferred when it exists. The sink port is then
                        // reconnected to the sink block and port saved in the old snapshot.
                        if (supplement.m_terminal2 != null)
                        {
                            RestoreObject(flowsheet, ref modified, supplement.m_terminal2);
                        }
                        else if (supplement.m_terminal != null)
                        {
                            RestoreObject(flowsheet, ref modified, supplement.m_terminal);
                        }
                        stream.m_pPort[1].Reconnect(flowsheet, supplement.m_SinkBlock, supplement.m_SinkPort, true);
                    }
                }
                return;
            }

            if (m_class == HistoryClass.DrawingElement || m_class == HistoryClass.Text)
            {
                if (m_subcode == HistorySubcode.Add)
                {
                    if (m_class == HistoryClass.DrawingElement)
                    {
                        DrawingElement drawing = (DrawingElement)m_obj;
                        AddToModified(ref modified, "DE " + drawing.Index);
                        flowsheet.Drawing.RemoveElement(drawing);
                    }
                    else if (m_class == HistoryClass.Text)
                    {
                        Text text = (Text)m_obj;
                        AddToModified(ref modified, "DT " + text.Index);
                        flowsheet.Drawing.RemoveText(text);
                    }
                }
                else if (m_subcode == HistorySubcode.AddLabel)
                {
                    // A label attached to an owner is undone by removing it from the owner's texts
                    // and refreshing that owner's annotation XML.
                    Text text = (Text)m_obj;
                    text.Owner.Texts.Remove(text);
                    text.Owner.UpdateKBaseXml("annotations");
                    AddToModified(ref modified, "S " + text.Owner.GetID());
                }
                else if (m_subcode == HistorySubcode.Delete)
                {
                    if (m_class == HistoryClass.DrawingElement)
                    {
                        DrawingElement drawing = (DrawingElement)m_obj;
                        AddToModified(ref modified, "AE " + drawing.Index);
                        flowsheet.Drawing.RestoreElement(drawing);
                    }
                    else if (m_class == HistoryClass.Text)
                    {
                        Text text = (Text)m_obj;
                        // A deleted text comes back as a label on its owner if it had one, or as
                        // free drawing text otherwise.
                        if (text.Owner != null)
                        {
                            text.Owner.Texts.Add(text);
                            text.Owner.UpdateKBaseXml("annotations");
                            AddToModified(ref modified, "S " + text.Owner.GetID());
                        }
                        else
                        {
                            AddToModified(ref modified, "AT " + text.Index);
                            flowsheet.Drawing.RestoreText(text);
                        }
                    }
                }
                return;
            }

            if (m_class == 6)
            {
                // Undoing a group Add only reports the group, with a P prefix for a Pipeline and L
                // otherwise, for example "DG P" plus the ID. Undoing a Delete restores the group
                // and also removes it from the flowsheet's deleted list.
                GroupObj group = (GroupObj)m_obj;
                if (m_subcode == HistorySubcode.Add)
                {
                    if (group is Pipeline)
                    {
                        AddToModified(ref modified, "DG P" + group.GetID());
                    }
                    else
                    {
                        AddToModified(ref modified, "DG L" + group.GetID());
                    }
                }
                else if (m_subcode == HistorySubcode.Delete)
                {
                    flowsheet.RestoreObject(group);
                    flowsheet.m_deleted.Remove(group);
                }
                return;
            }

            if (m_class == HistoryClass.DrawingGroup)
            {
                DrawingGroup group = (DrawingGroup)m_obj;
                // The code reported for Group here is the one Redo reports for other subcodes, and
                // the reverse, so each direction cancels the other.
                if (m_subcode == HistorySubcode.Group)
                {
                    AddToModified(ref modified, "UG " + group.Index.ToString());
                }
                else if (m_subcode == HistorySubcode.Delete)
                {
                    AddToModified(ref modified, "AE " + group.Index.ToString());
                    flowsheet.Drawing.RestoreElement(group);
                }
                else
                {
                    AddToModified(ref modified, "RG " + group.Index.ToString());
                }
                return;
            }
        }

        public override void Redo(Flowsheet flowsheet, ref List<String> modified)
        {
            if (m_class == HistoryClass.Block)
            {
                Block block = (Block)m_obj;
                HistoryBlock supplement = (HistoryBlock)m_supplement;
                if (m_subcode == HistorySubcode.Add)
                {
                    // Redoing an Add restores the block and then the streams its snapshot
                    // recorded.
                    RestoreObject(flowsheet, ref modified, block);
                    supplement.RestoreStreams(flowsheet, block, null, ref modified);
                }
                else if (m_subcode == HistorySubcode.Delete)
                {
                    if (block is PIDBlock)
                    {
                        if (block is InlineComponent)
                        {
                            InlineComponent inline = (InlineComponent)block;
                            supplement.RestoreInlineComponent(flowsheet, inline, ref modified);
                            AddToModified(ref modified, "S " + inline.Owner.Name);
                        }
                    }
                    else
                    {
                        // The block is reported as removed and its connections are rebuilt from
                        // the snapshot. If a stream was deleted with it, that stream is reported
                        // too, and the stream returned by GetStream on the block's snapshot is
                        // reconnected at its sink to the backed-up sink block and port.
                        AddToModified(ref modified, "DB " + block.GetID());
                        supplement.RestoreConnection(flowsheet, block, ref modified);

                        if (m_obj2 != null && m_obj2 is Edge)
                        {
                            Stream stream = (Stream)m_obj2;
                            HistoryStream backup = (HistoryStream)m_supplement2;
                            AddToModified(ref modified, "DS " + stream.GetID());
                            Stream outstream = supplement.GetStream(flowsheet);
                            if (outstream != null)
                            {
                                outstream.m_pPort[1].Reconnect(flowsheet, backup.m_SinkBlock, backup.m_SinkPort, false);
                            }
                        }
                    }
                }
                else if (m_subcode == HistorySubcode.ClearDisplayName)
                {
                    block.ClearDisplayName();
                    AddToModified(ref modified, "B " + block.GetID());
                }
                if (block is Reducer)
                {
                    flowsheet.PID.CalcSize(true);
                }
                return;
            }

            if (m_class == HistoryClass.Stream)
            {
                if (m_subcode == HistorySubcode.Add)
                {
                    if (m_obj is PipingSegment)
                    {
                        RestoreSegment(flowsheet, ref modified);
                    }
                    else
                    {
                        RestoreStream(flowsheet, ref modified, 0);
                    }
                }
                else if (m_subcode == HistorySubcode.Delete)
                {
                    if (m_obj is PipingSegment)
                    {
                        RemoveSegment(flowsheet, ref modified);
                    }
                    else
                    {
                        RemoveStream(flowsheet, ref modified);
                    }
                }
                else if (m_subcode == HistorySubcode.Insert)
                {
                    Stream stream = (Stream)m_obj;
                    AddToModified(ref modified, "S " + stream.GetID());
                    // As in Undo, the old snapshot stays in a local variable while the field takes
                    // a fresh backup. The sink reconnection below uses the old one.
                    HistoryStream backup = (HistoryStream)m_supplement;
                    m_supplement = UpdateBackup(flowsheet, stream, m_supplement);
                    Block block = (Block)m_obj2;
                    HistoryBlock supp = (HistoryBlock)m_supplement2;
                    if (stream is CenterLine)
                    {
                        if (block is InlineComponent)
                        {
                            InlineComponent inline = (InlineComponent)block;
                            m_supplement1 = UpdateBackup(flowsheet, inline.Owner, m_supplement1);
                            if (inline is Reducer)
                            {
                                String id = inline.OutletStreams[0].Name;
                                // Redo finds the reducer's outlet stream among deleted objects,
                                // whereas Undo searches live blocks.
                                PIDStream outStream = (PIDStream)flowsheet.SearchDeleted(id, Pfsobj.STREAM);
                                outStream.Sink.Reconnect(0, inline.Owner, outStream);
                                AddToModified(ref modified, "AS " + id);
                            }
                            AddToModified(ref modified, "S " + inline.Owner.Name);
                        }
                    }
                    else
                    {
                        // The block is restored before its streams, and only then is the inserted
                        // stream's sink reconnected.
                        RestoreObject(flowsheet, ref modified, block);
                        supp.RestoreStreams(flowsheet, block, stream, ref modified);
                        stream.m_pPort[1].Reconnect(flowsheet, backup.m_SinkBlock, backup.m_SinkPort, true);
                    }
                }
                return;
            }

            if (m_class == HistoryClass.DrawingElement || m_class == HistoryClass.Text)
            {
                if (m_subcode == HistorySubcode.Add)
                {
                    if (m_class == HistoryClass.DrawingElement)
                    {
                        DrawingElement drawing = (DrawingElement)m_obj;
                        AddToModified(ref modified, "AE " + drawing.Index);
                        flowsheet.Drawing.RestoreElement(drawing);
                    }
                    else if (m_class == HistoryClass.Text)
                    {
                        Text text = (Text)m_obj;
                        AddToModified(ref modified, "AT " + text.Index);
                        flowsheet.Drawing.RestoreText(text);
                    }
                }
                else if (m_subcode == HistorySubcode.AddLabel)
                {
                    Text text = (Text)m_obj;
                    text.Owner.Texts.Add(text);
                    text.Owner.UpdateKBaseXml("annotations");
                    AddToModified(ref modified, "S " + text.Owner.GetID());
                }
                else if (m_subcode == HistorySubcode.Delete)
                {
                    if (m_class == HistoryClass.DrawingElement)
                    {
                        DrawingElement drawing = (DrawingElement)m_obj;
                        AddToModified(ref modified, "DE " + drawing.Index);
                        flowsheet.Drawing.RemoveElement(drawing);
                    }
                    else if (m_class == HistoryClass.Text)
                    {
                        Text text = (Text)m_obj;
                        if (text.Owner != null)
                        {
                            text.Owner.Texts.Remove(text);
                            text.Owner.UpdateKBaseXml("annotations");
                            AddToModified(ref modified, "S " + text.Owner.GetID());
                        }
                        else
                        {
                            AddToModified(ref modified, "DT " + text.Index);
                            flowsheet.Drawing.RemoveText(text);
                        }
                    }
                }
                return;
            }

            if (m_class == 6)
            {
                GroupObj group = (GroupObj)m_obj;
                if (m_subcode == HistorySubcode.Add)
                {
                    if (group is Pipeline)
                    {
                        AddToModified(ref modified, "AG P" + group.GetID());
                    }
                    else
                    {
                        AddToModified(ref modified, "AG L" + group.GetID());
                    }
                    // The group is reported before it is restored.
                    flowsheet.RestoreObject(group);
                }
                else if (m_subcode == HistorySubcode.Delete)
                {
                    flowsheet.DeleteObject(group);
                }
                return;
            }

            if (m_class == HistoryClass.DrawingGroup)
            {
                DrawingGroup group = (DrawingGroup)m_obj;
                if (m_subcode == HistorySubcode.Group)
                {
                    AddToModified(ref modified, "RG " + group.Index.ToString());
                }
                else if (m_subcode == HistorySubcode.Delete)
                {
                    AddToModified(ref modified, "DE " + group.Index.ToString());
                    flowsheet.Drawing.RemoveElement(group);
                }
                else
                {
                    AddToModified(ref modified, "UG " + group.Index.ToString());
                }
                return;
            }
        }

        /// <summary>
        /// Detaches each port that exists and reports the stream as removed. One terminal is
        /// reported when m_nTerminal is nonzero, and the second terminal only when it equals BOTH.
        /// </summary>
        void RemoveStream(Flowsheet flowsheet, ref List<String> modified)
        {
            Stream stream = (Stream)m_obj;
            HistoryStream supplement = (HistoryStream)m_supplement;
            AddToModified(ref modified, "DS " + stream.GetID());
            if (stream.m_pPort[0] != null)
            {
                stream.m_pPort[0].Disconnect(flowsheet);
            }
            if (stream.m_pPort[1] != null)
            {
                stream.m_pPort[1].Disconnect(flowsheet);
            }
            if (stream.m_nTerminal != 0)
            {
                AddToModified(ref modified, "DB " + supplement.m_terminal.GetID());
            }
            if (stream.m_nTerminal == (int)StreamTerminal.BOTH)
            {
                AddToModified(ref modified, "DB " + supplement.m_terminal2.GetID());
            }
        }

        /// <summary>
        /// Piping segments are only reported; no connections are changed here.
        /// </summary>
        void RemoveSegment(Flowsheet flowsheet, ref List<String> modified)
        {
            PipingSegment segment = (PipingSegment)m_obj;
            AddToModified(ref modified, "DS " + segment.Name);
        }

        /// <summary>
        /// An index of 2 selects the secondary stream and snapshot, and any other value selects the
        /// primary ones; every call here passes 0. The order is the stream first, then its terminal
        /// blocks, then reconnection of each existing port to the saved source and sink.
        /// </summary>
        void RestoreStream(Flowsheet flowsheet, ref List<String> modified, int index)
        {
            Stream stream = index == 2 ? (Stream)m_obj2 : (Stream)m_obj;
            HistoryStream supplement = index == 2 ? (HistoryStream)m_supplement2 : (HistoryStream)m_supplement;
            RestoreObject(flowsheet, ref modified, stream);
            if (stream.m_nTerminal != 0)
            {
                RestoreObject(flowsheet, ref modified, supplement.m_terminal);
            }
            if (stream.m_nTerminal == (int)StreamTerminal.BOTH)
            {
                RestoreObject(flowsheet, ref modified, supplement.m_terminal2);
            }
            if (stream.m_pPort[0] != null)
            {
                stream.m_pPort[0].Reconnect(flowsheet, supplement.m_SourceBlock, supplement.m_SourcePort, false);
            }
            if (stream.m_pPort[1] != null)
            {
                stream.m_pPort[1].Reconnect(flowsheet, supplement.m_SinkBlock, supplement.m_SinkPort, false);
            }
        }

        /// <summary>
        /// A segment is restored with RestoreObject alone; no snapshot is reapplied.
        /// </summary>
        void RestoreSegment(Flowsheet flowsheet, ref List<String> modified)
        {
            PipingSegment segment = (PipingSegment)m_obj;
            RestoreObject(flowsheet, ref modified, segment);
        }
    }
}
