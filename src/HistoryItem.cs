/*
 * Base class for undo history entries. The constructor sorts the edited object into m_class, and
 * Commit records the object and a display name according to that class. Subclasses override
 * Append, Undo, Redo and Description, whose defaults do nothing or return null. Two helpers swap
 * values or block positions, so one call can serve both undo and redo.
 */
using System;
using System.Collections.Generic;

namespace pfslib {
    /// <summary>
    /// The m_class codes of HistoryItem.
    /// </summary>
    internal static class HistoryClass {
        public const int Block = 1, Stream = 2, Connection = 3, DrawingElement = 4, Text = 5, DrawingGroup = 7;
    }

    public class HistoryItem : HistoryObj {
        protected HistorySubcode m_subcode;
        protected int m_class;
        protected string m_description;
        protected BaseObj m_obj;

        public HistoryItem() {
        }

        /// <summary>
        /// The type tests run in order, so an object matching several types gets the first matching
        /// code.
        /// </summary>
        public HistoryItem(BaseObj obj) {
            if (obj is Stream) {
                m_class = HistoryClass.Stream;
            } else if (obj is Block) {
                m_class = HistoryClass.Block;
            } else if (obj is StrConn) {
                m_class = HistoryClass.Connection;
            } else if (obj is DrawingGroup) {
                m_class = HistoryClass.DrawingGroup;
            } else if (obj is DrawingElement) {
                m_class = HistoryClass.DrawingElement;
            } else if (obj is Text) {
                m_class = HistoryClass.Text;
            } else if (obj is GroupObj) {
                // GroupObj gets code 6, which has no named constant. Any other object gets 0, and
                // Commit then records nothing for it.
                m_class = 6;
            } else {
                m_class = 0;
            }
        }

        public HistorySubcode Subcode { 
            get { return m_subcode; } 
        }

        public virtual string Description {
            get { return null; }
        }

        /// <summary>
        /// Block and Stream entries are both cast to Block here. The name is the display name, or
        /// the ID when the display name is empty.
        /// </summary>
        public virtual void Commit(BaseObj obj, HistorySubcode subcode) {
            if (m_class == HistoryClass.Block || m_class == HistoryClass.Stream) { // if this is a Stream or KBBlock 
                m_obj = obj;
                Block blk = (Block)obj;
                if (!string.IsNullOrEmpty(blk.m_DisplayName)) {
                    m_description = blk.m_DisplayName;
                } else {
                    m_description = blk.GetID();
                }
            } else if (m_class == HistoryClass.Connection) { // if this is a Connection 
                m_obj = obj;
                StrConn conn = (StrConn)obj;
                m_description = conn.Stream.GetID();
                // Connection names get " (In)" for side 0 and " (Out)" for any other side, e.g.
                // "S1 (In)".
                if (conn.m_side == 0) {
                    m_description += " (In)";
                } else {
                    m_description += " (Out)";
                }
            } else if (m_class == HistoryClass.DrawingElement || m_class == HistoryClass.Text || m_class == HistoryClass.DrawingGroup) { // if this is Symbol, Text or GroupObj
                m_obj = obj;
                if (m_class == HistoryClass.DrawingElement || m_class == HistoryClass.DrawingGroup) {
                    m_description = ((DrawingElement)obj).Type;
                } else {
                    m_description = "Text";
                }
            } else if (m_class == 6) { // if this is a GroupObj
                m_obj = obj;
                m_description = ((GroupObj)obj).GetID();
            }
        }

        public virtual void Append(BaseObj obj, HistorySubcode subcode, string description) {
        }

        public virtual void Undo(Flowsheet flowsheet, ref List<string> modified) {
        }

        public virtual void Redo(Flowsheet flowsheet, ref List<string> modified) {
        }
 
        /// <summary>
        /// Exchanges a double and a float, narrowing the double's old value to float.
        /// </summary>
        protected void Swap(ref double x, ref float y) {
            double temp = x;
            x = y;
            y = (float) temp;
       }

        /// <summary>
        /// Moves the block to x, y and hands its previous position back in x, y. A second call with
        /// the same variables therefore restores the block.
        /// </summary>
        protected void SwapPosition(Block block, ref double x, ref double y) {
            double temp1, temp2;
            block.GetPosition(out temp1, out temp2);
            block.SetPosition(x, y);
            x = temp1;
            y = temp2;
       }
    }
}
