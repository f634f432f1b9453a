/*
 * Wraps a single undoable entry. Commit builds a HistoryItem subclass chosen by the HistoryCode
 * and has it snapshot the object; with append set, it adds to the current item instead. Undo, Redo
 * and Description forward to that item and are harmless when none has been committed.
 */
using System;
using System.Collections.Generic;

namespace pfslib
{
    public class History
    {
        HistoryCode m_type;
        bool m_bHidden;
        HistoryItem m_item;

        public History()
        {
            m_item = null;
        }

        public HistoryItem Item
        {
            get { return m_item; }
        }

        /// <summary>
        /// With append, the object is added to the current item only when both the code and the
        /// subcode match it. Otherwise the call is dropped but still returns true. Append needs an
        /// earlier non-append Commit, because m_item is dereferenced.
        /// </summary>
        public bool Commit(HistoryCode type, HistorySubcode subcode, BaseObj obj, String description, Flowsheet flowsheet, bool append = false)
        {
            if (append)
            {
                if (type == m_type && subcode == m_item.Subcode)
                {
                    m_item.Append(obj, subcode, description);
                    return true;
                }
                else
                {
                    return true;
                }
            }

            m_type = type;
            switch (type)
            {
                case HistoryCode.Group:
                    // The second argument is true only for GroupBegin2.
                    m_item = new HistoryGroup(description, subcode == HistorySubcode.GroupBegin2);
                    break;
                case HistoryCode.Add:
                    m_item = new HistoryAdd(obj, subcode, description);
                    break;
                case HistoryCode.Move:
                    m_item = new HistoryMove(obj, subcode);
                    break;
                case HistoryCode.Connect:
                    m_item = new HistoryConnect(obj, subcode, description);
                    break;
                case HistoryCode.Change:
                    m_item = new HistoryChange(obj, subcode, description);
                    break;
                case HistoryCode.IconLib:
                    m_item = new HistoryIconLib(obj, subcode);
                    break;
                case HistoryCode.Execute:
                    m_item = new HistoryExecute(obj, subcode, description);
                    break;
            }
            if (m_item != null)
            {
                m_item.Commit(obj, subcode);
            }
            return m_item != null;
        }

        public void Undo(Flowsheet flowsheet, ref List<String> modified)
        {
            if (m_item == null) return;
            m_item.Undo(flowsheet, ref modified);
        }

        public void Redo(Flowsheet flowsheet, ref List<String> modified)
        {
            if (m_item == null) return;
            m_item.Redo(flowsheet, ref modified);
        }

        public String Description
        {
            // Returns an empty string before the first Commit.
            get { return m_item == null ? "" : m_item.Description; }
        }
    }
}
