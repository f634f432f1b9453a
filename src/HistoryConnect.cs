/*
 * Records one connect, disconnect, split, merge or branch edit on a stream, piping segment or
 * stream connection so that it can be undone and redone. The constructor stores the subcode and an
 * end marker. Commit snapshots the first object, and Append, called afterwards, records the second
 * and third objects the edit touched. The snapshots sit in m_supplement to m_supplement3, beside
 * the live objects in m_obj to m_obj3. Undo and Redo reconnect ports and pipe ends and replace
 * each snapshot with the one UpdateBackup returns, so the two calls alternate from the latest
 * state and report every touched object by a prefixed name in the modified list.
 */
using System;
using System.Collections.Generic;

namespace pfslib {
    public class HistoryConnect : HistoryItem {
        float m_x;
        float m_y;
        /// <summary>
        /// Snapshot of the object Commit received: a piping segment, stream or connection snapshot,
        /// depending on that object's kind. Undo and Redo replace it with the result of
        /// UpdateBackup or, for connections, with a fresh snapshot, so it holds the state the next
        /// call works from.
        /// </summary>
        HistoryObj m_supplement;
        /// <summary>
        /// Snapshot paired with m_obj1. It holds the owning segment of a split center line, or a
        /// center line captured for a merge or a branch.
        /// </summary>
        HistoryObj m_supplement1;
        /// <summary>
        /// Snapshot paired with m_obj2, filled by Append for split, merge and branch edits.
        /// </summary>
        HistoryObj m_supplement2;
        /// <summary>
        /// Snapshot paired with m_obj3. It holds a center line for connects and merges, or the
        /// third object of a branch.
        /// </summary>
        HistoryObj m_supplement3;
        /// <summary>
        /// Live objects that the numbered snapshots belong to. Which slot holds what depends on the
        /// subcode, as set in Commit and Append.
        /// </summary>
        BaseObj m_obj1;
        BaseObj m_obj2;
        BaseObj m_obj3;
        /// <summary>
        /// End marker taken from the constructor or from Append. Connects compare it with "0" and
        /// "1", while merges and branches compare it with "prod" and "feed". A null argument leaves
        /// the previous value in place.
        /// </summary>
        string m_terminalend;

        /// <summary>
        /// The base constructor sets m_class from the kind of obj. A non-null description becomes
        /// the end marker.
        /// </summary>
        public HistoryConnect(BaseObj obj, HistorySubcode subcode, string description) 
            : base(obj) {
            m_subcode = subcode;
            m_x = m_y = 0.0f;
            if (description != null) {
                m_terminalend = description;
            }
        }

        /// <summary>
        /// Prefixes the name recorded by the base Commit with the edit kind, e.g. subcode Split and
        /// name S5 give "Split S5". A subcode outside the five listed falls back to "Connect".
        /// </summary>
        public override string Description {
            get {
                string s = "Connect";
                switch (m_subcode) {
                    case HistorySubcode.Connect:
                        s = "Connect";
                        break;
                    case HistorySubcode.Disconnect:
                        s = "Disconnect";
                        break;
                    case HistorySubcode.Split:
                        s = "Split";
                        break;
                    case HistorySubcode.Merge:
                        s = "Merge";
                        break;
                    case HistorySubcode.Branch:
                        s = "Branch";
                        break;
                }
                return s + " " + m_description;
            }
        }

        /// <summary>
        /// Must run before Append, which relies on m_obj set here and on m_subcode set in the
        /// constructor. The base call records m_obj and the display name, and the rest saves the
        /// snapshots that Undo rolls the objects back to.
        /// </summary>
        public override void Commit(BaseObj obj, HistorySubcode subcode) {
            base.Commit(obj, subcode);
            if (m_class == HistoryClass.Stream) { // if this is a stream
                if (obj is PipingSegment) { // if this is a piping segment
                    PipingSegment segment = (PipingSegment) obj;
                    HistoryPipingSegment hsegment = new HistoryPipingSegment();
                    hsegment.Save(segment);
                    m_supplement = hsegment;
					if (subcode == HistorySubcode.Connect) { 
						CenterLine line = segment.GetLine(m_terminalend == "1" ? 1 : 0);
						m_obj3 = line;
						HistoryStream hline = new HistoryStream();
						hline.Save(line);
						m_supplement3 = hline;
					}
                } else {
                    Stream stm = (Stream) obj;
                    HistoryStream hstm = new HistoryStream();
                    hstm.Save(stm);
                    m_supplement = hstm;
                    // Splitting a center line also changes the segment that owns it, so that
                    // segment is saved in slot 1 for Undo to restore.
                    if (obj is CenterLine && subcode == HistorySubcode.Split) {
                        PipingSegment segment = (PipingSegment) ((CenterLine) obj).Owner;
                        HistoryPipingSegment hsegment1 = new HistoryPipingSegment();
                        hsegment1.Save(segment);
                        m_supplement1 = hsegment1;
                        m_obj1 = segment;
                    }
                }
            } else if (m_class == HistoryClass.Connection) { // if this is a connection
                // The StrConn snapshot is what ConnectPort and DisconnectPort later apply and
                // swap.
                StrConn conn = (StrConn) obj;
                HistoryConnection hconn = new HistoryConnection();
                hconn.Save(conn);
                m_supplement = hconn;
            }
        }

        /// <summary>
        /// Fills the second and third object slots after Commit. What is recorded depends on
        /// m_subcode from the constructor.
        /// </summary>
        public override void Append(BaseObj obj, HistorySubcode subcode, string description) {
            if (m_subcode == HistorySubcode.Connect) {
                // A connect records the port created by the edit. Undo deletes this port through
                // its owner, and Redo restores the same instance.
                m_obj2 = obj;
            } else if (m_subcode == HistorySubcode.Split) {
                // A split records the newly created piece, and a segment piece is also
                // snapshotted.
                m_obj2 = obj;
                if (obj is PipingSegment) { // if this is a piping segment
                    PipingSegment segment = (PipingSegment) obj;
                    HistoryPipingSegment hsegment = new HistoryPipingSegment();
                    hsegment.Save(segment);
                    m_supplement2 = hsegment;
                }
            } else if (m_subcode == HistorySubcode.Merge) {
                m_obj2 = obj;
                if (obj is PipingSegment) { // if this is a piping segment
                    PipingSegment segment = (PipingSegment) obj;
                    HistoryPipingSegment hsegment = new HistoryPipingSegment();
                    hsegment.Save(segment);
                    m_supplement2 = hsegment;
					if (description != null) {
						m_terminalend = description;
					}
					CenterLine line = segment.GetLine(description == "prod" ? 1 : 0);
					m_obj1 = line;
					HistoryStream hline = new HistoryStream();
					hline.Save(line);
					m_supplement1 = hline;
                    line = ((PipingSegment) m_obj).GetLine(description == "prod" ? 0 : 1);
                    m_obj3 = line;
                    HistoryStream hline2 = new HistoryStream();
                    hline2.Save(line);
                    m_supplement3 = hline2;
                } else {
                    Stream stm = (Stream) obj;
                    HistoryStream hstm = new HistoryStream();
                    hstm.Save(stm);
                    m_supplement2 = hstm;
                }
            } else if (m_subcode == HistorySubcode.Branch) {
                if (obj is PipingSegment) { // if this is a piping segment
                    PipingSegment segment = (PipingSegment) obj;
                    HistoryPipingSegment hsegment = new HistoryPipingSegment();
                    hsegment.Save(segment);
					if (description != null) {
						m_terminalend = description;
					}
                    // Branch Append may be called more than once. The first call fills slot 2, and
                    // any later call overwrites slot 3.
                    if (m_obj2 == null) { 
                        m_obj2 = obj;
                        m_supplement2 = hsegment;
						CenterLine line = segment.GetLine(m_terminalend == "feed" ? 0 : 1);
						m_obj1 = line;
						HistoryStream hline = new HistoryStream();
						hline.Save(line);
						m_supplement1 = hline;
					} else {
						m_obj3 = obj;
						m_supplement3 = hsegment;
					}
                } else {
                    Stream stm = (Stream) obj;
                    HistoryStream hstm = new HistoryStream();
                    hstm.Save(stm);
					if (description != null) {
						m_terminalend = description;
					}
					if (m_obj2 == null) { 
						m_obj2 = obj;
						m_supplement2 = hstm;
					} else {
						m_obj3 = obj;
						m_supplement3 = hstm;
						// Remembers the block at the third stream's port 0. Undo reports this
						// block, and Redo restores it.
						hstm.m_block = stm.m_pPort[0].Port.Block; 
					}
				}
            }
        }

        /// <summary>
        /// Reverts the recorded edit from the snapshots taken by Commit and Append. Every touched
        /// object goes into modified as a prefix such as "S ", "DS ", "DB " or "B " followed by its
        /// ID or name.
        /// </summary>
        public override void Undo(Flowsheet flowsheet, ref List<string> modified) {
            if (m_class == HistoryClass.Stream) { // if this is a stream
                Stream stream1 = null;
                Stream stream2 = null;
                HistoryStream hstream = null;
                // For plain streams and center lines, hstream keeps the pre-swap snapshot so its
                // recorded ends can be used below. Meanwhile m_supplement takes UpdateBackup's
                // result for the next Redo.
                if (!(m_obj is PipingSegment)) { // if this is not a piping segment
                    stream1 = (Stream) m_obj;
                    AddToModified(ref modified, "S " + stream1.GetID());
                    stream2 = (Stream) m_obj2;
                    hstream = (HistoryStream) m_supplement;
                    m_supplement = UpdateBackup(flowsheet, stream1, m_supplement);
                }
                if (m_subcode == HistorySubcode.Connect) {
                    if (m_obj is PipingSegment) { // if this is a piping segment                         
                        PipingSegment segment = (PipingSegment) m_obj;
                        AddToModified(ref modified, "S " + segment.Name);
                        // Marker "0" selects the segment's source end, and any other marker
                        // selects its sink end. Redo makes the same Reconnect call with the last
                        // two arguments swapped.
                        if (m_terminalend == "0") {
                            segment.Source.Reconnect(1, segment, null);
                        } else {
                            segment.Sink.Reconnect(0, segment, null);
                        }
                        m_supplement = UpdateBackup(flowsheet, segment, m_supplement);
                        CenterLine line = (CenterLine) m_obj3;
                        m_supplement3 = UpdateBackup(flowsheet, line, m_supplement3);
                        PIDPort port = (PIDPort) m_obj2;
                        // The port created by the connect is removed from its owner. Redo puts the
                        // same port object back through RestorePort.
                        port.Owner.DeletePort(port);
                    }
                } else if (m_subcode == HistorySubcode.Split) {
                    if (m_obj is CenterLine) { // delete split pipe
                        PipingSegment line1 = (PipingSegment) m_obj1;
                        PipingSegment line2 = (PipingSegment) m_obj2;
                        // The new piece's sink end is handed back to the original segment, and
                        // line2 is reported with "DS ". Redo reverses this with line1 and line2
                        // swapped and reports "AS ".
                        line2.Sink.Reconnect(0, line2, line1);
                        m_supplement1 = UpdateBackup(flowsheet, line1, m_supplement1);
                        AddToModified(ref modified, "S " + line1.Name);
                        AddToModified(ref modified, "DS " + line2.Name);
					} else {
                        ((HistoryStream)m_supplement).m_block = stream2.m_pPort[stream2.m_nTerminal - 1].Port.Block;
                        AddToModified(ref modified, "DB " + stream1.GetID());
                        // Detaches stream2's outlet, then reattaches stream1's outlet to the sink
                        // block and port saved before the split.
                        stream2.m_pPort[1].Disconnect(flowsheet);
                        stream1.m_pPort[1].Reconnect(flowsheet, hstream.m_SinkBlock, hstream.m_SinkPort, true);
                        AddToModified(ref modified, "DS " + stream2.GetID());
                        AddToModified(ref modified, "DB " + stream2.GetID());
                    }
                } else if (m_subcode == HistorySubcode.Merge) {
                    if (m_obj is PipingSegment) {
                        PipingSegment line1 = (PipingSegment)m_obj;
                        PipingSegment line2 = (PipingSegment)m_obj2;
                        AddToModified(ref modified, "S " + line1.Name);
                        // As for connects, the marker selects the source or sink end, and Redo
                        // swaps the last two Reconnect arguments.
                        if (m_terminalend == "prod") {
                            line1.Source.Reconnect(1, line1, line2);
                        } else {
                            line1.Sink.Reconnect(0, line1, line2);
                        }
                        m_supplement = UpdateBackup(flowsheet, line1, m_supplement);
                        CenterLine line = (CenterLine)m_obj1;
                        m_supplement1 = UpdateBackup(flowsheet, line, m_supplement1);
                        line = (CenterLine)m_obj3;
                        m_supplement3 = UpdateBackup(flowsheet, line, m_supplement3);
                        // The result of this UpdateBackup is not kept. The second segment then
                        // returns to the flowsheet through RestoreObject.
                        UpdateBackup(flowsheet, line2, m_supplement2);
                        RestoreObject(flowsheet, ref modified, line2);
                    } else {
                        // For a merge of plain streams, the terminal block saved with the first
                        // stream is brought back. The second stream's terminal block is then
                        // placed at its saved x, y.
                        RestoreObject(flowsheet, ref modified, hstream.m_terminal);
                        HistoryStream hstream1 = (HistoryStream) m_supplement2;
                        hstream1.m_terminal.m_bx[0] = hstream1.m_x;
                        hstream1.m_terminal.m_by[0] = hstream1.m_y;
                        // n is the merged side: terminal 1 gives n = 0 (source ports), and
                        // terminal 2 gives n = 1 (sink ports). With n = 1, stream1's port 1 goes
                        // back to the restored terminal, stream2's port 1 goes to its saved sink,
                        // and stream2's port 0 goes to its own terminal block with the saved
                        // source port.
                        int n = hstream.m_terminal.m_nTerminal - 1;
                        Block block = hstream1.m_terminal; 
                        RestoreObject(flowsheet, ref modified, block);
                        AddToModified(ref modified, "B " + block.GetID());
                        stream1.m_pPort[n].Reconnect(flowsheet, hstream.m_terminal.GetID(), 
                            n == 0 ? hstream.m_SourcePort : hstream.m_SinkPort, true);
                        stream2.m_pPort[n].Reconnect(flowsheet, n == 0 ? hstream1.m_SourceBlock : hstream1.m_SinkBlock, 
                            n == 0 ? hstream1.m_SourcePort : hstream1.m_SinkPort, false);
                        stream2.m_pPort[1 - n].Reconnect(flowsheet, block.GetID(), 
                            n == 1 ? hstream1.m_SourcePort : hstream1.m_SinkPort, false);
                        RestoreObject(flowsheet, ref modified, stream2);
                    }
                } else if (m_subcode == HistorySubcode.Branch) {
                    // For a branch off a center line, the branch segment and the line are rolled
                    // back. The pipe leaving the end component at end 1 of the third segment is
                    // then found by name and reconnected.
                    if (stream1 is CenterLine) {
                        PipingSegment branch = (PipingSegment)stream2;
                        AddToModified(ref modified, "S " + branch.Name);
                        m_supplement2 = UpdateBackup(flowsheet, branch, m_supplement2);
                        Stream stm1 = (Stream)m_obj1;
                        m_supplement1 = UpdateBackup(flowsheet, stm1, m_supplement1);
                        PipingSegment stm = (PipingSegment)m_obj3;
                        AddToModified(ref modified, "S " + stm.Name);

						int n = 1;
						InlineComponent regulatorEnd = stm.GetEndComponent(n);
						string str = regulatorEnd.OutletStreams[0].Name;
						PIDStream connectingPipe = (PIDStream)flowsheet.SearchBlock(str, Pfsobj.STREAM);
						// The pipe's sink moves from the pipe back to the component's owner, and
						// the pipe is reported with "DS ". Redo finds the pipe with SearchDeleted,
						// reverses the arguments and reports "AS ".
						connectingPipe.Sink.Reconnect(0, connectingPipe, regulatorEnd.Owner);
						AddToModified(ref modified, "DS " + str);

						m_supplement3 = UpdateBackup(flowsheet, stm, m_supplement3);
                    } else {
                        AddToModified(ref modified, "S " + stream2.GetID());
                        // Saves stream2's current state before restoring the old one. That new
                        // snapshot is kept in m_supplement2 for the next Redo.
                        HistoryStream n = new HistoryStream();
                        n.Save(stream2);
                        HistoryStream hstream1 = (HistoryStream)m_supplement2;
                        hstream1.Restore(flowsheet, stream2);
                        hstream1.m_terminal.m_bx[0] = hstream1.m_x;
                        hstream1.m_terminal.m_by[0] = hstream1.m_y;
                        // With marker "prod", the second terminal is used when one exists, and
                        // otherwise the first.
                        Block block = m_terminalend == "prod" && hstream1.m_terminal2 != null
                            ? hstream1.m_terminal2 : hstream1.m_terminal;
                        RestoreObject(flowsheet, ref modified, block);
                        AddToModified(ref modified, "B " + block.GetID());
                        m_supplement2 = n;
                        Stream stm = (Stream)m_obj3;
                        AddToModified(ref modified, "DS " + stm.GetID());
                        HistoryStream hstm = (HistoryStream)m_supplement3;
                        AddToModified(ref modified, "DB " + hstm.m_block.GetID());
                        stream1.m_pPort[1].Reconnect(flowsheet, hstream.m_SinkBlock, hstream.m_SinkPort, true);
                        // Reconnects the port of stream2 on the side given by the block's terminal
                        // number, e.g. terminal 1 gives b = 0 and uses the saved source block and
                        // port.
                        int b = block.m_nTerminal - 1;
                        stream2.m_pPort[b].Reconnect(flowsheet, b == 0 ? hstream1.m_SourceBlock : hstream1.m_SinkBlock,
                            b == 0 ? hstream1.m_SourcePort : hstream1.m_SinkPort, true);
                        // The third stream's outlet is detached last, and Redo reattaches it to
                        // its saved sink.
                        stm.m_pPort[1].Disconnect(flowsheet);
                    }
                }
                // When the second stream is an Edge, its knowledge base XML is refreshed. A null
                // stream2 fails this test.
                if (stream2 is Edge) {
                    stream2.UpdateKBaseXml(null);
                }
            } else if (m_class == HistoryClass.Connection) { // if this is a connection
                // Connections use the same two helpers as Redo, called in the opposite order.
                if (m_subcode == HistorySubcode.Connect) {
                    DisconnectPort(flowsheet, ref modified);
                } else if (m_subcode == HistorySubcode.Disconnect) {
                    ConnectPort(flowsheet, ref modified);
                }
            }
        }

        /// <summary>
        /// Reapplies the edit by mirroring Undo step by step: snapshots are swapped through
        /// UpdateBackup, Reconnect arguments are reversed, and "AS " is reported where Undo reports
        /// "DS ".
        /// </summary>
        public override void Redo(Flowsheet flowsheet, ref List<string> modified) {
            if (m_class == HistoryClass.Stream) { // if this is a stream
                Stream stream1 = null;
                Stream stream2 = null;
                HistoryStream hstream = null;
                HistoryStream hstream1 = null;
                if (!(m_obj is PipingSegment)) { // if this is not a piping segment
                    stream1 = (Stream) m_obj;
                    AddToModified(ref modified, "S " + stream1.GetID());
                    stream2 = (Stream) m_obj2;
                    hstream = (HistoryStream) m_supplement;
                    m_supplement = UpdateBackup(flowsheet, stream1, m_supplement);
                    // hstream1 is the backup just returned, used below to name the block removed
                    // by a merge.
                    hstream1 = (HistoryStream) m_supplement;
                }
                if (m_subcode == HistorySubcode.Connect) {
                    if (m_obj is PipingSegment) { // if this is a piping segment     
                        PipingSegment segment = (PipingSegment) m_obj;
                        AddToModified(ref modified, "S " + segment.Name);
                        m_supplement = UpdateBackup(flowsheet, segment, m_supplement);
                        if (m_terminalend == "0") {
                            segment.Source.Reconnect(1, null, segment);
                        } else {
                            segment.Sink.Reconnect(0, null, segment);
                        }
                        CenterLine line = (CenterLine) m_obj3;
                        m_supplement3 = UpdateBackup(flowsheet, line, m_supplement3);
                        PIDPort port = (PIDPort) m_obj2;
                        port.Owner.RestorePort(port);
                    }
                } else {
                    if (m_subcode == HistorySubcode.Split) {
                        if (m_obj is CenterLine) { // restore split pipe
                            PipingSegment line1 = (PipingSegment) m_obj1;
                            PipingSegment line2 = (PipingSegment) m_obj2;
                            line1.Sink.Reconnect(0, line1, line2);
                            m_supplement1 = UpdateBackup(flowsheet, line1, m_supplement1);
                            UpdateBackup(flowsheet, line2, m_supplement2);
                            AddToModified(ref modified, "S " + line1.Name);
                            AddToModified(ref modified, "AS " + line2.Name);
                        } else {
                            // Undo of a split stored the terminal and the block in this snapshot,
                            // and each is restored only when present.
                            if (hstream.m_terminal != null) {
                                RestoreObject(flowsheet, ref modified, hstream.m_terminal);
                            }
                            if (hstream.m_block != null) {
                                RestoreObject(flowsheet, ref modified, hstream.m_block);
                            }
                            StrConn conn = stream1.m_pPort[1];
                            // The outlet's icon port name is read before stream1's outlet moves
                            // back to the saved sink, so that stream2's outlet can take over that
                            // port.
                            string svg = conn.Port.IconPortName;
                            conn.Reconnect(flowsheet, hstream.m_SinkBlock, hstream.m_SinkPort, true);
                            stream2.m_pPort[1].Reconnect(flowsheet, svg);
                            // Every entry in stream2's split list gets stream2 as its base stream.
                            // Entries whose base was stream1 are also removed from stream1's list.
                            if (stream2.m_splitStreams != null && stream2.m_splitStreams.Count > 0) {
                                for (int i = 0; i < stream2.m_splitStreams.Count; i++) {
                                    if (stream2.m_splitStreams[i].m_baseStream == stream1) {
                                        stream1.m_splitStreams.Remove(stream2.m_splitStreams[i]);
                                    }
                                    stream2.m_splitStreams[i].m_baseStream = stream2;
                                }
                            }
                            RestoreObject(flowsheet, ref modified, stream2);
                        }
                    } else if (m_subcode == HistorySubcode.Merge) {
                        if (m_obj is PipingSegment) { // delete merged pipe
                            PipingSegment line1 = (PipingSegment) m_obj;
                            PipingSegment line2 = (PipingSegment) m_obj2;
                            AddToModified(ref modified, "S " + line1.Name);
                            if (m_terminalend == "prod") {
                                line2.Source.Reconnect(1, line2, line1);
                            } else {
                                line2.Sink.Reconnect(0, line2, line1);
                            }
                            m_supplement = UpdateBackup(flowsheet, line1, m_supplement);
                            CenterLine line = (CenterLine) m_obj1;
                            m_supplement1 = UpdateBackup(flowsheet, line, m_supplement1);
                            line = (CenterLine) m_obj3;
                            m_supplement3 = UpdateBackup(flowsheet, line, m_supplement3);
                            AddToModified(ref modified, "DS " + line2.Name);
                        } else { 
                            HistoryStream hstream2 = (HistoryStream) m_supplement2;
                            // Here n = 2 - terminal number, so terminal 2 gives n = 0 and terminal
                            // 1 gives n = 1. That port of stream2 is detached, and stream1 takes
                            // over the block and port saved on that side.
                            int n = 2 - hstream2.m_terminal.m_nTerminal;
                            stream2.m_pPort[n].Disconnect(flowsheet);
                            stream1.m_pPort[n].Reconnect(flowsheet, n == 0 ? hstream.m_SourceBlock : hstream.m_SinkBlock,
                                n == 0 ? hstream.m_SourcePort : hstream.m_SinkPort, true);
                            string str = n == 0 ? hstream1.m_SourceBlock : hstream1.m_SinkBlock;
							AddToModified(ref modified, "DB " + str);
                            AddToModified(ref modified, "DS " + stream2.GetID());
                            AddToModified(ref modified, "DB " + hstream2.m_terminal.GetID());
                        }
                    } else if (m_subcode == HistorySubcode.Branch) {
                        if (stream1 is CenterLine) {
                            PipingSegment branch = (PipingSegment)stream2;
                            AddToModified(ref modified, "S " + branch.Name);
                            m_supplement2 = UpdateBackup(flowsheet, branch, m_supplement2);
                            Stream stm1 = (Stream)m_obj1;
                            m_supplement1 = UpdateBackup(flowsheet, stm1, m_supplement1);
                            PipingSegment stm = (PipingSegment)m_obj3;
							AddToModified(ref modified, "S " + stm.Name);
							m_supplement3 = UpdateBackup(flowsheet, stm, m_supplement3);

							int n = 1;
                            InlineComponent regulatorEnd = stm.GetEndComponent(n);
                            string str = regulatorEnd.OutletStreams[0].Name;
                            PIDStream connectingPipe = (PIDStream)flowsheet.SearchDeleted(str, Pfsobj.STREAM);
                            connectingPipe.Sink.Reconnect(0, regulatorEnd.Owner, connectingPipe);
                            AddToModified(ref modified, "AS " + str);
                        } else {
                            AddToModified(ref modified, "S " + stream2.GetID());
                            HistoryStream hstream2 = (HistoryStream)m_supplement2;
                            // hstream2 keeps the old snapshot for the port reconnect below.
                            // m_supplement2 becomes the new backup, whose terminals choose the
                            // block to report.
                            m_supplement2 = UpdateBackup(flowsheet, stream2, m_supplement2);
                            hstream1 = (HistoryStream)m_supplement2;
                            Block block = m_terminalend == "prod" && hstream1.m_terminal2 != null
                                ? hstream1.m_terminal2 : hstream1.m_terminal;
                            AddToModified(ref modified, "DB " + block.GetID());
                            Stream stm = (Stream)m_obj3;
                            RestoreObject(flowsheet, ref modified, stm);
                            HistoryStream hstm = (HistoryStream)m_supplement3;
                            RestoreObject(flowsheet, ref modified, hstm.m_block);
                            stream1.m_pPort[1].Reconnect(flowsheet, hstream.m_SinkBlock, hstream.m_SinkPort, true);
                            int b = block.m_nTerminal - 1;
                            stream2.m_pPort[b].Reconnect(flowsheet, b == 0 ? hstream2.m_SourceBlock : hstream2.m_SinkBlock,
                                b == 0 ? hstream2.m_SourcePort : hstream2.m_SinkPort, true);
                            // The third stream's outlet goes back to its saved sink block and
                            // port, reversing Undo's Disconnect.
                            stm.m_pPort[1].Reconnect(flowsheet, hstm.m_SinkBlock, hstm.m_SinkPort, false);
                        }
                    }
                }
            } else if (m_class == HistoryClass.Connection) { // if this is a connection
                if (m_subcode == HistorySubcode.Connect) {
                    ConnectPort(flowsheet, ref modified);
                } else if (m_subcode == HistorySubcode.Disconnect) {
                    DisconnectPort(flowsheet, ref modified);
                }
            }
        }

        /// <summary>
        /// Puts the connection back on the port stored in m_supplement. The current state is saved
        /// first, the current block name is reported, and the stored snapshot is applied. The two
        /// snapshots then trade places, so DisconnectPort can reverse this step.
        /// </summary>
        void ConnectPort(Flowsheet flowsheet, ref List<string> modified) {
            StrConn conn1 = (StrConn) m_obj;
            AddToModified(ref modified, "S " + conn1.Stream.GetID());
            HistoryConnection hconn1 = new HistoryConnection();
            hconn1.Save(conn1);
            AddToModified(ref modified, "DB " + conn1.m_BlockName);
            HistoryConnection hconn0 = (HistoryConnection) m_supplement;
            hconn0.Restore(flowsheet, conn1);
            m_supplement = hconn1;
            conn1.Reconnect(flowsheet, hconn0.m_PortName);
        }

        /// <summary>
        /// Detaches the connection and applies the stored snapshot. It restores that snapshot's
        /// terminal object if one exists, then reattaches the connection to the snapshot's port.
        /// The snapshot taken before detaching becomes m_supplement.
        /// </summary>
        void DisconnectPort(Flowsheet flowsheet, ref List<string> modified) {
            StrConn conn1 = (StrConn) m_obj;
            AddToModified(ref modified, "S " + conn1.Stream.GetID());
            HistoryConnection hconn1 = new HistoryConnection();
            hconn1.Save(conn1);
            conn1.Disconnect(flowsheet);
            HistoryConnection hconn0 = (HistoryConnection) m_supplement;
            hconn0.Restore(flowsheet, conn1);
            m_supplement = hconn1;
            if (hconn0.m_terminal != null) {
                RestoreObject(flowsheet, ref modified, hconn0.m_terminal);
            }
            conn1.Reconnect(flowsheet, hconn0.m_PortName);
        }
    }
}
