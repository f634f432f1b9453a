/*
 * Provides undo and redo records for a flowsheet editor. Each record class captures state in
 * Commit, and its Undo and Redo later put that state back. Along the way they append change tags
 * such as "B id" or "S id" to a modified list that callers pass by reference. HistoryObj supplies
 * helpers the records call, above all UpdateBackup, which saves an object's current state, applies
 * an older snapshot, and returns the new one, so a single stored snapshot can be flipped back and
 * forth. HistoryIconLib edits icon library XML nodes directly, and HistoryGroup bundles many
 * records plus an optional HistoryExecute into one step.
 */
using System;
using pfsicon;
using System.Xml;
using System.Xml.XPath;
using System.Collections.Generic;
using System.IO;

namespace pfslib
{
    #region class HistoryObj

    /// <summary>
    /// Holds no state of its own; its protected helpers build tags and exchange snapshots for the
    /// record classes below.
    /// </summary>
    public class HistoryObj
    {
        #region Methods

        /// <summary>
        /// Puts a deleted block back into the flowsheet and drops it from the flowsheet's m_deleted
        /// list. It then reports "AS id" when the block is a Stream and "AB id" otherwise, so
        /// whoever reads the modified list can tell streams from other blocks.
        /// </summary>
        protected void RestoreObject(Flowsheet flowsheet, ref List<string> modified, Block obj)
        {
            flowsheet.RestoreObject(obj);
            flowsheet.m_deleted.Remove(obj);

            string spec = obj is Stream ? "AS " : "AB ";
            AddToModified(ref modified, spec + obj.GetID());
        }

        /// <summary>
        /// Adds a tag only when it is not already present, so touching one object several times in
        /// a single undo or redo yields one entry; the check is a linear scan.
        /// </summary>
        protected void AddToModified(ref List<string> modified, string spec)
        {
            if (!modified.Contains(spec))
                modified.Add(spec);
        }

        /// <summary>
        /// Exchanges an object's state with a stored snapshot. It saves the current state into a
        /// new record of the same kind, applies backup to obj, and returns the new record for the
        /// caller to keep in place of backup. Calling it again with that return value flips the
        /// object back. The casts assume backup was made for the same object type; an object
        /// matching no branch yields null.
        /// </summary>
        protected HistoryObj UpdateBackup(Flowsheet flowsheet, Pfsobj obj, HistoryObj backup)
        {
            // A HistoryProperty backup is tested before the object type; the new record is built
            // with the backup's Subcode so both snapshots are created for the same subcode.
            if (backup is HistoryProperty)
            {
                HistoryProperty save = new HistoryProperty(((HistoryProperty)backup).Subcode);
                // The save must come before Restore; swapping the two lines would capture the
                // restored state and lose the current one.
                save.Save(obj);
                ((HistoryProperty)backup).Restore(flowsheet, obj);
                return save;
            }
            else if (obj is PipingSegment)
            {
                PipingSegment pipe = (PipingSegment)obj;
                HistoryPipingSegment save = new HistoryPipingSegment();
                save.Save(pipe);
                ((HistoryPipingSegment)backup).Restore(flowsheet, pipe);
                return save;
            }
            else if (obj is Stream)
            {
                Stream stream = (Stream)obj;
                HistoryStream save = new HistoryStream();
                save.Save(stream);
                ((HistoryStream)backup).Restore(flowsheet, stream);
                return save;
            }
            else if (obj is Text)
            {
                Text text = (Text)obj;
                HistoryText save = new HistoryText();
                save.Save(text);
                ((HistoryText)backup).Restore(flowsheet, text);
                return save;
            }
            else if (obj is DrawingGroup)
            {
                DrawingGroup group = (DrawingGroup)obj;
                HistoryGroupElement save = new HistoryGroupElement();
                save.Save(group);
                ((HistoryGroupElement)backup).Restore(flowsheet, group);
                return save;
            }
            else if (obj is DrawingElement)
            {
                DrawingElement ele = (DrawingElement)obj;
                HistoryElement save = new HistoryElement();
                save.Save(ele);
                ((HistoryElement)backup).Restore(flowsheet, ele);
                return save;
            }
            return null;
        }

        #endregion
    }

    #endregion

    #region class HistoryMove

    /// <summary>
    /// Records a geometric edit of one object: move, scale, flip, rotate, reroute, align, resize,
    /// or a label, text, connection or attachment move. Label and attachment moves keep just a
    /// coordinate pair; the other edits keep a full snapshot. Each Undo exchanges the stored and
    /// live values, so Redo is the same operation.
    /// </summary>
    public class HistoryMove : HistoryItem
    {
        private double m_x;
        private double m_y;
        /// <summary>
        /// Snapshot whose kind follows the object class (HistoryBlock, HistoryStream, HistoryRoute,
        /// HistoryConnection, HistoryElement, HistoryText or HistoryGroupElement); Undo casts it
        /// back to that same kind.
        /// </summary>
        HistoryObj m_supplement;

        public HistoryMove(BaseObj obj, HistorySubcode subcode)
            : base(obj)
        {
            m_subcode = subcode;
            // Zero until Commit stores a position or label or attachment point.
            m_x = m_y = 0;
        }

        public override string Description
        {
            get
            {
                // Subcodes not listed keep "Move"; the inherited description is appended, so Scale
                // on an object described as "X" reads "Scale X".
                string description = "Move";
                switch (m_subcode)
                {
                    case HistorySubcode.Scale: description = "Scale"; break;
                    case HistorySubcode.FlipX: description = "Flip X"; break;
                    case HistorySubcode.FlipY: description = "Flip Y"; break;
                    case HistorySubcode.RotateLeft: description = "Rotate Left"; break;
                    case HistorySubcode.RotateRight: description = "Rotate Right"; break;
                    case HistorySubcode.Rotate180: description = "Rotate 180 Degrees"; break;
                    case HistorySubcode.Reroute: description = "Reroute"; break;
                    case HistorySubcode.Align: description = "Align"; break;
                    case HistorySubcode.MoveConnection: description = "Move Connection"; break;
                    case HistorySubcode.MoveLabel: description = "Move Label"; break;
                    case HistorySubcode.MoveAttachment: description = "Move Global"; break;
                    case HistorySubcode.Resize: description = "Resize"; break;
                    case HistorySubcode.MoveText: description = "Move Text"; break;
                }

                return description + " " + m_description;
            }
        }

        #region HistoryItem Members

        /// <summary>
        /// Chooses what to capture from m_class, which is read after base.Commit. Label moves store
        /// the label point (entry 0 for a block, the m_nIndex entry for a stream) and return
        /// without a snapshot. Stream attachment moves store the attachment point the same way. All
        /// other edits store a full snapshot in m_supplement.
        /// </summary>
        public override void Commit(BaseObj obj, HistorySubcode subcode)
        {
            base.Commit(obj, subcode);
            if (m_class == HistoryClass.Block)
            {
                Block block = (Block)obj;
                if (subcode == HistorySubcode.MoveLabel)
                {
                    m_x = block.m_labx[0];
                    m_y = block.m_laby[0];
                    return;
                }

                // Blocks keep both the position and a HistoryBlock snapshot built with 0 and the
                // PIDBlock flag; Undo swaps the position first and then restores the snapshot.
                block.GetPosition(out m_x, out m_y);
                HistoryBlock save = new HistoryBlock(0, block is PIDBlock);
                save.Save(block);
                m_supplement = save;
            }
            else if (m_class == HistoryClass.Stream)
            {
                Stream stream = (Stream)obj;
                if (subcode == HistorySubcode.MoveLabel)
                {
                    m_x = stream.m_labx[stream.m_nIndex];
                    m_y = stream.m_laby[stream.m_nIndex];
                    return;
                }
                else if (subcode == HistorySubcode.MoveAttachment)
                {
                    m_x = stream.m_attachx[stream.m_nIndex];
                    m_y = stream.m_attachy[stream.m_nIndex];
                    return;
                }

                // CenterLine streams get a full HistoryStream snapshot and other streams only a
                // HistoryRoute; Undo repeats this test so it casts to the matching kind.
                if (stream is CenterLine)
                {
                    HistoryStream save = new HistoryStream();
                    save.Save(stream);
                    m_supplement = save;
                }
                else
                {
                    HistoryRoute save = new HistoryRoute();
                    save.Save(stream);
                    m_supplement = save;
                }
            }
            else if (m_class == HistoryClass.Connection)
            {
                StrConn conn = (StrConn)obj;
                HistoryConnection save = new HistoryConnection();
                save.Save(conn);
                m_supplement = save;
            }
            else if (m_class == HistoryClass.DrawingElement)
            {
                DrawingElement ele = (DrawingElement)obj;
                HistoryElement save = new HistoryElement();
                save.Save(ele);
                m_supplement = save;
            }
            else if (m_class == HistoryClass.Text)
            {
                Text text = (Text)obj;
                HistoryText save = new HistoryText();
                save.Save(text);
                m_supplement = save;
            }
            else if (m_class == HistoryClass.DrawingGroup)
            {
                DrawingGroup group = (DrawingGroup)obj;
                HistoryGroupElement save = new HistoryGroupElement();
                save.Save(group);
                m_supplement = save;
            }
        }

        /// <summary>
        /// Exchanges the stored values with the object's current ones and reports the object.
        /// Blocks give "B id". Streams and connections give "S id", a connection using its stream's
        /// ID. Elements give "E index" and groups "GE index". Text gives "LS ownerId:D" or "LS
        /// ownerId:L" by its Diamond flag, or "L index" when it has no owner. Afterwards the record
        /// holds the state that was live, so the next call reverses it.
        /// </summary>
        public override void Undo(Flowsheet flowsheet, ref List<string> modified)
        {
            if (m_class == HistoryClass.Block)
            {
                Block block = (Block)m_obj;
                AddToModified(ref modified, "B " + block.GetID());

                if (m_subcode == HistorySubcode.MoveLabel)
                {
                    // Swap exchanges the saved label point with the live array entries;
                    // UpdateRegion runs only after both coordinates are exchanged.
                    Swap(ref m_x, ref block.m_labx[0]);
                    Swap(ref m_y, ref block.m_laby[0]);
                    block.UpdateRegion(flowsheet);
                }
                else
                {
                    SwapPosition(block, ref m_x, ref m_y);
                    // A new snapshot is taken before the stored one is restored, and then replaces
                    // it, so the record alternates between the two states.
                    HistoryBlock save = new HistoryBlock(0, block is PIDBlock);
                    save.Save(block);
                    ((HistoryBlock)m_supplement).Restore(flowsheet, block, ref modified);
                    m_supplement = save;
                }
            }
            else if (m_class == HistoryClass.Stream)
            {
                Stream stream = (Stream)m_obj;
                // A CenterLine moved by its connection is reported under the ID part before "..",
                // so "S12..3" adds "S S12"; an ID without ".." makes IndexOf return -1 and
                // Substring throw.
                if (m_subcode == HistorySubcode.MoveConnection && stream is CenterLine)
                {
                    String id = stream.GetID();
                    int pos = id.IndexOf("..");
                    AddToModified(ref modified, "S " + id.Substring(0, pos));
                }
                else
                    AddToModified(ref modified, "S " + stream.GetID());

                if (m_subcode == HistorySubcode.MoveLabel)
                {
                    Swap(ref m_x, ref stream.m_labx[stream.m_nIndex]);
                    Swap(ref m_y, ref stream.m_laby[stream.m_nIndex]);
                    stream.UpdateRegion(flowsheet);
                }
                else if (m_subcode == HistorySubcode.MoveAttachment)
                {
                    // Attachment moves exchange the point at the stream's m_nIndex entry and take
                    // no snapshot.
                    Swap(ref m_x, ref stream.m_attachx[stream.m_nIndex]);
                    Swap(ref m_y, ref stream.m_attachy[stream.m_nIndex]);
                }
                else
                {
                    if (stream is CenterLine)
                    {
                        HistoryStream save = new HistoryStream();
                        save.Save(stream);
                        ((HistoryStream)m_supplement).Restore(flowsheet, stream);
                        m_supplement = save;
                    }
                    else
                    {
                        HistoryRoute save = new HistoryRoute();
                        save.Save(stream);
                        ((HistoryRoute)m_supplement).Restore(flowsheet, stream);
                        m_supplement = save;
                    }
                }
            }
            else if (m_class == HistoryClass.Connection)
            {
                StrConn conn = (StrConn)m_obj;
                // Connections are reported by their stream's ID, and their snapshot is swapped
                // like the others.
                AddToModified(ref modified, "S " + conn.Stream.GetID());
                HistoryConnection save = new HistoryConnection();
                save.Save(conn);
                ((HistoryConnection)m_supplement).Restore(flowsheet, conn);
                m_supplement = save;
            }
            else if (m_class == HistoryClass.DrawingElement)
            {
                DrawingElement ele = (DrawingElement)m_obj;
                // UpdateBackup does the exchange and returns the snapshot of the state just
                // replaced, which becomes the stored one.
                m_supplement = UpdateBackup(flowsheet, ele, m_supplement);
                AddToModified(ref modified, "E " + ele.Index.ToString());
            }
            else if (m_class == HistoryClass.Text)
            {
                Text text = (Text)m_obj;
                m_supplement = UpdateBackup(flowsheet, text, m_supplement);
                if (text.Owner != null)
                    AddToModified(ref modified, "LS " + text.Owner.GetID() + ":" + (text.Diamond ? "D" : "L"));
                else
                    AddToModified(ref modified, "L " + text.Index.ToString());
            }
            else if (m_class == HistoryClass.DrawingGroup)
            {
                DrawingGroup group = (DrawingGroup)m_obj;
                m_supplement = UpdateBackup(flowsheet, group, m_supplement);
                AddToModified(ref modified, "GE " + group.Index.ToString());
            }
        }

        /// <summary>
        /// Every Undo branch is an exchange, so running it again re-applies the edit.
        /// </summary>
        public override void Redo(Flowsheet flowsheet, ref List<string> modified)
        {
            Undo(flowsheet, ref modified);
        }
        #endregion
    }

    #endregion

    #region class HistoryChange

    /// <summary>
    /// Records property-style edits chosen by subcode. Most branches are snapshot exchanges, so
    /// Redo reuses Undo. ChangeLevel, ChangeGroup and ChangeOwner have their own Redo code, and
    /// SplitStreamPosition is only undone.
    /// </summary>
    public class HistoryChange : HistoryItem
    {
        private HistoryObj m_supplement;
        /// <summary>
        /// Second object supplied through Append: the new owner stream for ChangeOwner and the
        /// block whose group changes for ChangeGroup.
        /// </summary>
        private BaseObj m_obj2;
        /// <summary>
        /// Previous owner of a text for ChangeOwner, captured at Commit so Undo can move the text
        /// back.
        /// </summary>
        private BaseObj m_obj3;
        /// <summary>
        /// This field hides the inherited one, which the code reaches as base.m_description. For
        /// ChangeGroup the two hold the group names that Undo and Redo apply. For ChangeGroupLabel
        /// this one holds the description to swap back in.
        /// </summary>
        private String m_description;
        /// <summary>
        /// For ChangeLevel, the original command text compared with "Pull Up"; for
        /// SplitStreamPosition, the stream's former list index as a string.
        /// </summary>
        private String m_command;

        public HistoryChange(BaseObj obj, HistorySubcode subcode, String description)
            : base(obj)
        {
            m_subcode = subcode;
            m_description = description;
        }

        public override string Description
        {
            get
            {
                if (m_subcode == HistorySubcode.ChangeGroup)
                    return "Change Group";

                // Falls back to "Change " plus the inherited description when no description was
                // given.
                return m_description != null ? m_description : "Change " + base.m_description;
            }
        }

        #region HistoryItem Members

        /// <summary>
        /// Runs two independent chains of tests. The first picks what to save by subcode or object
        /// type; the second adds data for ChangeGroupLabel, ChangeOwner and ChangeIcon. The
        /// ChangeIcon HistoryBlock replaces any m_supplement the first chain set.
        /// </summary>
        public override void Commit(BaseObj obj, HistorySubcode subcode)
        {
            base.Commit(obj, subcode);
            if (subcode == HistorySubcode.ChangeLevel)
            {
                m_command = m_description;
                // For example, a "Pull Up" command on a Text becomes the description "Text Pull
                // Up", while m_command keeps "Pull Up".
                m_description = (m_obj is Text ? "Text" : ((DrawingElement)m_obj).Type) + " " + m_description;
            }
            else if (subcode == HistorySubcode.ChangeSplitStreams)
            {
                Stream stream = (Stream)obj;
                HistorySuperStream save = new HistorySuperStream();
                save.Save(stream);
                m_supplement = save;
            }
            else if (subcode == HistorySubcode.SplitStreamPosition)
            {
                Stream stream = (Stream)obj;
                // IndexOf gives -1 when the stream is not in its base stream's list; Undo then
                // leaves the list untouched.
                int pos = stream.m_baseStream.m_splitStreams.IndexOf(stream);
                m_command = pos.ToString();
            }
            else if (obj is PipingSegment)
            {
                PipingSegment pipe = (PipingSegment)obj;
                HistoryProperty save = new HistoryProperty(subcode);
                save.Save(pipe);
                m_supplement = save;
            }
            else if (obj is Text && subcode != HistorySubcode.ChangeOwner)
            {
                Text text = (Text)obj;
                HistoryText save = new HistoryText();
                save.Save(text);
                m_supplement = save;
            }
            else if (obj is DrawingElement)
            {
                DrawingElement ele = (DrawingElement)obj;
                HistoryElement save = new HistoryElement();
                save.Save(ele);
                m_supplement = save;
            }

            if (subcode == HistorySubcode.ChangeGroupLabel)
            {
                GroupObj group = (GroupObj)m_obj;
                m_description = group.Description;
            }
            else if (subcode == HistorySubcode.ChangeOwner)
            {
                Text text = (Text)obj;
                m_obj3 = text.Owner;
            }
            else if (subcode == HistorySubcode.ChangeIcon)
            {
                Block block = (Block)obj;
                HistoryBlock save = new HistoryBlock(4, false);
                save.Save(block);
                m_supplement = save;
            }
        }

        /// <summary>
        /// Keeps only the last object appended; subcode and description are ignored.
        /// </summary>
        public override void Append(BaseObj obj, HistorySubcode subcode, string description)
        {
            m_obj2 = obj;
        }

        /// <summary>
        /// Branch order matters. The PipingSegment, Text and DrawingElement type tests come before
        /// the ChangeGroup, ChangeGroupLabel, ChangeOwner and ChangeIcon tests, so those later
        /// subcodes are reached only when m_obj is none of those types (ChangeOwner on Text
        /// excepted).
        /// </summary>
        public override void Undo(Flowsheet flowsheet, ref List<string> modified)
        {
            if (m_subcode == HistorySubcode.ChangeLevel)
            {
                // ChangeLevel only reports the step: "LD" reverses a "Pull Up" and "LU" reverses
                // anything else. Undoing "Pull Up" on text index 4 adds "LD L 4", and Redo adds
                // the opposite.
                String spec = m_command == "Pull Up" ? "LD " : "LU ";
                if (m_obj is Text)
                    spec = spec + "L " + ((Text)m_obj).Index.ToString();
                else
                    spec = spec + "E " + ((DrawingElement)m_obj).Index.ToString();
                AddToModified(ref modified, spec);
            }
            else if (m_subcode == HistorySubcode.ChangeSplitStreams)
            {
                Stream mobjStream = (Stream)m_obj;
                HistorySuperStream save = new HistorySuperStream();
                save.Save(mobjStream);
                ((HistorySuperStream)m_supplement).Restore(flowsheet, mobjStream, ref modified);
                m_supplement = save;
            }
            else if (m_subcode == HistorySubcode.SplitStreamPosition)
            {
                Stream stream = (Stream)m_obj;
                // Reinserts the stream only when it is absent from its base stream's list. For
                // example, pos 1 with 3 entries inserts at 1; pos 5 with 3 entries inserts at 2,
                // before the last; an empty list simply appends.
                int pos = int.Parse(m_command);
                if (pos >= 0)
                {
                    Stream bstream = stream.m_baseStream;
                    if (!bstream.m_splitStreams.Contains(stream))
                    {
                        if (bstream.m_splitStreams.Count > pos)
                            bstream.m_splitStreams.Insert(pos, stream);
                        else if (bstream.m_splitStreams.Count == 0)
                            bstream.m_splitStreams.Add(stream);
                        else
                            bstream.m_splitStreams.Insert(stream.m_baseStream.m_splitStreams.Count - 1, stream);
                    }
                }
            }
            else if (m_obj is PipingSegment)
            {
                PipingSegment pipe = (PipingSegment)m_obj;
                m_supplement = UpdateBackup(flowsheet, pipe, m_supplement);
            }
            else if (m_obj is Text && m_subcode != HistorySubcode.ChangeOwner)
            {
                Text text = (Text)m_obj;
                m_supplement = UpdateBackup(flowsheet, text, m_supplement);
                if (text.Owner != null)
                    AddToModified(ref modified, "LS " + text.Owner.GetID() + ":" + (text.Diamond ? "D" : "L"));
                else
                    AddToModified(ref modified, "L " + text.Index.ToString());
            }
            else if (m_obj is DrawingElement)
            {
                DrawingElement ele = (DrawingElement)m_obj;
                m_supplement = UpdateBackup(flowsheet, ele, m_supplement);
                AddToModified(ref modified, "E " + ele.Index.ToString());
            }
            else if (m_subcode == HistorySubcode.ChangeGroup)
            {
                // Moves the block back to the group named by m_description; type is the runtime
                // class name of m_obj. Affected IDs are joined with single spaces, ["A","B"]
                // giving "A B". The tag is "GT " plus both names, type and IDs, with the inherited
                // description first.
                Block block = (Block)m_obj2;
                List<string> allGroup = new List<String>();
                string type = m_obj.GetType().Name;
                block.ChangeGroup(type, m_description, ref allGroup, false);
                string groupIDs = "";
                int i = 0;
                foreach (String label in allGroup)
                {
                    if (i++ > 0)
                        groupIDs += " ";
                    groupIDs += label;
                }

                string command = base.m_description + ":" + m_description + ":" + type + ":" + groupIDs;
                AddToModified(ref modified, "GT " + command);
            }
            else if (m_subcode == HistorySubcode.ChangeGroupLabel)
            {
                GroupObj group = (GroupObj)m_obj;
                // Swaps the group description: the current one goes to tmp, the stored one is
                // applied, and tmp becomes the stored value, so Redo falling through to Undo swaps
                // it back.
                String tmp = group.Description;

                group.Description = m_description;
                List<String> allTag = new List<String>();
                group.UpdateDescription(ref allTag);
                m_description = tmp;
                String command = "";
                foreach (string s in allTag)
                    command += s + " ";
                // TrimEnd with an empty array trims white space, dropping the trailing space left
                // by the join loop.
                AddToModified(ref modified, "LG " + command.TrimEnd(new char[0]));
            }
            else if (m_subcode == HistorySubcode.ChangeOwner)
            {
                // Removal uses text.Owner before ChangeOwner replaces it, so the text leaves its
                // current owner's list first. Then it joins the previous owner m_obj3. Each
                // owner's "annotations" XML is refreshed, and both streams are reported.
                Text text = (Text)m_obj;
                Stream o1 = (Stream)m_obj3;
                Stream o2 = (Stream)m_obj2;
                text.Owner.Texts.Remove(text);
                text.Owner.UpdateKBaseXml("annotations");
                text.ChangeOwner(o1, true);
                o1.Texts.Add(text);
                o1.UpdateKBaseXml("annotations");
                AddToModified(ref modified, "S " + o1.GetID());
                AddToModified(ref modified, "S " + o2.GetID());
            }
            else if (m_subcode == HistorySubcode.ChangeIcon)
            {
                // Same exchange as for blocks in HistoryMove, with the HistoryBlock built with 4
                // and false exactly as at Commit.
                Block block = (Block)m_obj;
                HistoryBlock save = new HistoryBlock(4, false);
                save.Save(block);
                AddToModified(ref modified, "B " + block.GetID());
                ((HistoryBlock)m_supplement).Restore(flowsheet, block, ref modified);
                m_supplement = save;
            }
        }

        /// <summary>
        /// ChangeLevel, ChangeGroup and ChangeOwner run their forward direction here.
        /// SplitStreamPosition does nothing on Redo, and every other subcode re-runs Undo, whose
        /// exchanges reverse themselves.
        /// </summary>
        public override void Redo(Flowsheet flowsheet, ref List<string> modified)
        {
            if (m_subcode == HistorySubcode.ChangeLevel)
            {
                String spec = m_command == "Pull Up" ? "LU " : "LD ";
                if (m_obj is Text)
                    spec = spec + "L " + ((Text)m_obj).Index.ToString();
                else
                    spec = spec + "E " + ((DrawingElement)m_obj).Index.ToString();
                AddToModified(ref modified, spec);
            }
            else if (m_subcode == HistorySubcode.ChangeGroup)
            {
                Block block = (Block)m_obj2;
                List<string> allGroup = new List<String>();
                string type = m_obj.GetType().Name;
                block.ChangeGroup(type, base.m_description, ref allGroup, false);
                string groupIDs = "";
                int i = 0;

                foreach (String label in allGroup)
                {
                    if (i++ > 0)
                        groupIDs += " ";
                    groupIDs += label;
                }

                // The names are in the reverse order of the Undo tag: this class's description
                // first, the inherited one second.
                string command = m_description + ":" + base.m_description + ":" + type + ":" + groupIDs;
                AddToModified(ref modified, "GT " + command);
            }
            else if (m_subcode == HistorySubcode.ChangeOwner)
            {
                Text text = (Text)m_obj;
                Stream o1 = (Stream)m_obj3;
                Stream o2 = (Stream)m_obj2;
                text.Owner.Texts.Remove(text);
                text.Owner.UpdateKBaseXml("annotations");
                // The text goes to the new owner m_obj2, taken from Append.
                text.ChangeOwner(o2, true);
                o2.Texts.Add(text);
                o2.UpdateKBaseXml("annotations");
                AddToModified(ref modified, "S " + o1.GetID());
                AddToModified(ref modified, "S " + o2.GetID());
            }
            else if (m_subcode != HistorySubcode.SplitStreamPosition)
                Undo(flowsheet, ref modified);
        }

        #endregion
    }
    #endregion

    #region class HistoryIconLib

    /// <summary>
    /// Records edits to icon library XML nodes reached through a ForeignObj's Node. Undo and Redo
    /// add nothing to the modified list; they keep flowsheet.IconLib in step through UpdateLibrary,
    /// SearchIcon or UseDefault.
    /// </summary>
    public class HistoryIconLib : HistoryItem
    {
        /// <summary>
        /// Anchor for putting a deleted node back; m_relationship says how: 1 insert after it, 2
        /// insert before it, 3 append as its child.
        /// </summary>
        private XmlNode m_refnode;
        private int m_relationship;
        /// <summary>
        /// displayName before a rename, exchanged with the live value on each Undo.
        /// </summary>
        private string m_name;
        /// <summary>
        /// Node content before a Change, exchanged with the live content on each Undo.
        /// </summary>
        private string m_innerxml;

        public HistoryIconLib(BaseObj obj, HistorySubcode subcode)
            : base(obj)
        {
            m_subcode = subcode;
        }

        public override string Description
        {
            get
            {
                if (m_subcode == HistorySubcode.Delete)
                    return "Delete Node";
                else if (m_subcode == HistorySubcode.Rename)
                    return "Rename Node";
                else if (m_subcode == HistorySubcode.Change)
                    return "Change Icon";
                else if (m_subcode == HistorySubcode.UseDefault)
                    return "Use Default Icon";
                return "";
            }
        }

        #region HistoryItem Members

        public override void Commit(BaseObj obj, HistorySubcode subcode)
        {
            base.Commit(obj, subcode);
            m_obj = obj;
            XmlNode node = ((ForeignObj)obj).Node;
            // Commit must run while the node is still in the tree, since its siblings and parent
            // are read here. The previous sibling is preferred, then the next; an only child falls
            // back to its parent with relationship 3.
            if (subcode == HistorySubcode.Delete)
            {
                m_refnode = node.PreviousSibling;
                m_relationship = 1;
                if (m_refnode == null)
                {
                    m_refnode = node.NextSibling;
                    m_relationship = 2;
                }
                if (m_refnode == null)
                {
                    m_refnode = node.ParentNode;
                    m_relationship = 3;
                }
            }
            else if (subcode == HistorySubcode.Rename)
                m_name = node.Attributes["displayName"].Value;
            else if (subcode == HistorySubcode.Change)
                m_innerxml = node.InnerXml;
            else if (subcode == HistorySubcode.UseDefault)
            {
                m_refnode = node.ParentNode;
                m_relationship = 3;
            }
        }

        public override void Undo(Flowsheet flowsheet, ref List<string> modified)
        {
            XmlNode node = ((ForeignObj)m_obj).Node;
            if (m_subcode == HistorySubcode.Delete)
            {
                if (m_relationship == 1)
                    m_refnode.ParentNode.InsertAfter(node, m_refnode);
                else if (m_relationship == 2)
                    m_refnode.ParentNode.InsertBefore(node, m_refnode);
                else if (m_relationship == 3)
                    m_refnode.AppendChild(node);
                flowsheet.IconLib.UpdateLibrary(node, null, false);
            }
            else if (m_subcode == HistorySubcode.Rename)
            {
                // UpdateLibrary receives the name being restored before the attributes change;
                // "name" is updated only when that attribute exists, and the replaced displayName
                // is kept for the next swap.
                String name = node.Attributes["displayName"].Value;
                flowsheet.IconLib.UpdateLibrary(node, m_name, false);
                node.Attributes["displayName"].Value = m_name;
                if (node.Attributes["name"] != null)
                    node.Attributes["name"].Value = m_name;
                m_name = name;
            }
            else if (m_subcode == HistorySubcode.Change)
            {
                // Exchanges the inner XML, updates the library, and reloads the matching Icon from
                // the node when SearchIcon finds one.
                String innerxml = node.InnerXml;
                node.InnerXml = m_innerxml;
                flowsheet.IconLib.UpdateLibrary(node, null, false);
                pfsicon.Icon icon = flowsheet.IconLib.SearchIcon(node);
                if (icon != null)
                    icon.LoadXml(node);
                m_innerxml = innerxml;
            }
            else if (m_subcode == HistorySubcode.UseDefault)
            {
                string name = node.Attributes["name"].Value;
                // Finds the stored parent's child whose "name" matches the saved node and puts the
                // saved node back in its place, reloading that icon; the loop stops at the first
                // match, and nothing changes when none matches.
                foreach (XmlNode defnode in m_refnode.ChildNodes)
                    if (defnode.Attributes["name"].Value == name)
                    {
                        m_refnode.ReplaceChild(node, defnode);
                        flowsheet.IconLib.SearchIcon(node).LoadXml(node);
                        break;
                    }
            }
        }

        public override void Redo(Flowsheet flowsheet, ref List<string> modified)
        {
            XmlNode node = ((ForeignObj)m_obj).Node;
            if (m_subcode == HistorySubcode.Delete)
            {
                // The library is told of the removal (true) while the node is still attached, then
                // the node is detached via its parent.
                flowsheet.IconLib.UpdateLibrary(node, null, true);
                node.ParentNode.RemoveChild(node);
            }
            else if (m_subcode == HistorySubcode.Rename)
                Undo(flowsheet, ref modified);
            else if (m_subcode == HistorySubcode.Change)
                Undo(flowsheet, ref modified);
            else if (m_subcode == HistorySubcode.UseDefault)
                flowsheet.IconLib.UseDefault(node);
        }

        #endregion
    }

    #endregion

    #region class HistoryGroup

    /// <summary>
    /// Bundles several History records into one undo step, with an optional HistoryExecute that
    /// runs after them.
    /// </summary>
    public class HistoryGroup : HistoryItem
    {
        private List<History> m_list;
        private HistoryExecute m_exec;
        /// <summary>
        /// When true, Undo walks the list in insertion order instead of newest first.
        /// </summary>
        private bool m_reverse;

        public HistoryGroup(string name, bool reverse)
        {
            m_description = name;
            m_reverse = reverse;
            m_list = new List<History>();
        }

        public override string Description
        {
            get
            {
                return m_description;
            }
        }
        #region Members

        public bool Empty
        {
            get { return m_list.Count == 0; }
        }

        /// <summary>
        /// Null when the list is empty.
        /// </summary>
        public History GetLast
        {
            get
            {
                if (m_list.Count == 0)
                    return null;
                return m_list[m_list.Count - 1];
            }
        }

        public void SetDescription(string description)
        {
            m_description = description;
        }

        public void Add(History history)
        {
            m_list.Add(history);
        }

        /// <summary>
        /// Replaces any earlier exec record and returns it so the caller can fill its Codes.
        /// </summary>
        public HistoryExecute AddExec()
        {
            m_exec = new HistoryExecute(null, HistorySubcode.Delete, "Group Delete");
            return m_exec;
        }

        public void FilterExec()
        {
            if (m_exec == null)
                return;
            String XMLSchema = "xmlns:xsi=\"http://www.w3.org/2000/10/XMLSchema-instance\"";
            // Removes adjacent pairs where "Insert;X" is directly followed by "Remove;X" with the
            // same remainder; both prefixes are 7 characters, hence Substring(7). i tracks the
            // shrinking count, and j-- makes the loop recheck the same index. So [Insert;a,
            // Remove;a, Insert;b] becomes [Insert;b].
            for (int i = m_exec.Codes.Count, j = 0; j < i; j++)
            {
                String s = (String)m_exec.Codes[j];
                if (s.StartsWith("Insert;") && j + 1 < i)
                {
                    String t = (String)m_exec.Codes[j + 1];
                    if (t.StartsWith("Remove;") && s.Substring(7).CompareTo(t.Substring(7)) == 0)
                    {
                        m_exec.Codes.RemoveAt(j);
                        m_exec.Codes.RemoveAt(j);
                        j--;
                        i -= 2;
                    }
                }
            }

            // Second pass deletes that namespace declaration text wherever it occurs in a code.
            for (int i = 0; i < m_exec.Codes.Count; i++)
            {
                String s = (String)m_exec.Codes[i];
                if (s.Contains(XMLSchema))
                    m_exec.Codes[i] = s.Replace(XMLSchema, "");
            }
        }

        #endregion

        #region HistoryItem Members

        public override void Undo(Flowsheet flowsheet, ref List<string> modified)
        {
            // Without m_reverse, records are undone newest first; the exec record is undone last
            // in both cases.
            if (m_reverse)
            {
                foreach (History history in m_list)
                    history.Undo(flowsheet, ref modified);
            }
            else
            {
                for (int i = m_list.Count - 1; i >= 0; i--)
                {
                    m_list[i].Undo(flowsheet, ref modified);
                }
            }

            if (m_exec != null)
                m_exec.Undo(flowsheet, ref modified);
        }

        public override void Redo(Flowsheet flowsheet, ref List<string> modified)
        {
            // Redo always replays in insertion order and runs the exec record last.
            foreach (History history in m_list)
                history.Redo(flowsheet, ref modified);

            if (m_exec != null)
                m_exec.Redo(flowsheet, ref modified);
        }
        #endregion
    }
    #endregion
}
