/*
 * Groups an ordered list of piping segments and an optional property-break block under one PID. It
 * reads either its own XML layout (LoadXml) or an ABE node (LoadABEXml), and writes its own XML,
 * an ISO PipingNetworkSystem element or XAML. Most operations forward to each segment in list
 * order. AddSegment and Merge make this system the owner of the segments they take in.
 * RemoveSegment deletes the whole system from its PID once no segments are left.
 */
using pfsicon;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace pfslib {
    public class PipingSystem : BaseObj {
        private PID _parent;
        private string _id;
        private string _tag;
        private List<PipingSegment> _pipingsegments;
        /// <summary>
        /// Null unless LoadXml met a PropertyBreak child; each method that uses it checks for null
        /// first.
        /// </summary>
        private PIDBlock _propertybreak;

        public PipingSystem(PID parent) {
            _parent = parent;
            _pipingsegments = new List<PipingSegment>();
        }

        public List<PipingSegment> PipingSegments {
            get {
                return _pipingsegments;
            }
        }

        public void SetID(String id) {
            // The id and tag get the same value.
            _id = _tag = id;
        }

        public String GetID {
            get {
                return _id;
            }
        }

        public String Tag {
            get {
                return _tag;
            }
        }

        /// <summary>
        /// Reads the ID and Tag attributes, which must both exist or .Value throws. Child elements
        /// with other names are ignored, and when there are several PropertyBreak children the last
        /// one wins. Each segment is given its owner and added to the list before its own LoadXml
        /// runs.
        /// </summary>
        public void LoadXml(XmlNode root, ShapeCatalog catalog) {
            _id = root.Attributes["ID"].Value;
            _tag = root.Attributes["Tag"].Value;

            foreach(XmlNode child in root.ChildNodes) {
                String nodename = child.Name;
                switch(nodename) {
                    case "PipingSegment":
                        var pipingsegment = new PipingSegment(_parent);
                        pipingsegment.Owner = this;
                        _pipingsegments.Add(pipingsegment);
                        pipingsegment.LoadXml(child, catalog);
                        break;
                    case "PropertyBreak":
                        var propertybreak = new PIDBlock(_parent);
                        _propertybreak = propertybreak;
                        propertybreak.LoadXml(child, catalog);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Only a main call sets the id and tag, so later calls with main false add segments to an
        /// existing system. One source node is split into a chain of segments: whenever a child
        /// yields a block, a new segment starts after it, with that block as its Source and added
        /// to the block's outlets. For OID "P7" and two such blocks, the segments are named P7,
        /// P7_1 and P7_2.
        /// </summary>
        internal void LoadABEXml(XmlNode root, bool main) {
            if(main) {
                _id = root.Attributes["OID"].Value;
                _tag = root.Attributes["Name"].Value;
            }

            var pipingsegment = new PipingSegment(_parent);
            pipingsegment.Owner = this;
            _pipingsegments.Add(pipingsegment);
            String parentid = root.Attributes["OID"].Value;
            pipingsegment.SetID(parentid);
            int i = 0;

            foreach(XmlNode child in root.ChildNodes) { 
                PIDBlock b = pipingsegment.LoadABEXml(child);
                if(b != null) {
                    pipingsegment = new PipingSegment(_parent);
                    pipingsegment.Owner = this;
                    _pipingsegments.Add(pipingsegment);
                    // The pre-increment makes the suffixes start at 1.
                    pipingsegment.SetID(parentid + "_" + (++i));
                    b.OutletStreams.Add(pipingsegment);
                    pipingsegment.Source = b;
                }
            }
        }

        /// <summary>
        /// Writes the segments before the PropertyBreak element, then attaches the finished element
        /// to rootNode.
        /// </summary>
        public void GenXml(XmlDocument doc, XmlNode rootNode) {
            XmlElement root = doc.CreateElement("PipingSystem");
            AddAttribute(doc, root, "ID", _id);
            AddAttribute(doc, root, "Tag", _tag);
            foreach(PipingSegment ps in _pipingsegments) {
                ps.GenXml(doc, root);
            }
            if(_propertybreak != null) {
                _propertybreak.GenXml(doc, AddElement(doc, "PropertyBreak", root));
            }
            rootNode.AppendChild(root);
        }

        public void GenXaml(Pfsenv env, StreamWriter writer) {
            // The XAML element's ID attribute takes the tag, not the internal id.
            writer.WriteLine("<yy:PipingSystem ID=\"" + _tag + "\">");
            foreach(PipingSegment ps in _pipingsegments) {
                ps.GenXaml(env, writer);
            }
            writer.WriteLine("</yy:PipingSystem>");
        }
        
        public void SaveISO(XmlDocument doc, XmlNode root) {
            XmlElement pn = AddElement(doc, "PipingNetworkSystem", root);
            AddAttribute(doc, pn, "ID", _id);
            AddAttribute(doc, pn, "TagName", _tag);
            foreach(PipingSegment ps in _pipingsegments) {
                ps.SaveISO(doc, pn);
            }
            if(_propertybreak != null) {
                XmlElement pb = AddElement(doc, "PropertyBreak", pn);
                _propertybreak.SaveISOCommon(doc, pb);
            }
        }

        public void ResolveConnections(PID pid) {
            foreach(PipingSegment ps in PipingSegments) {
                ps.ResolveConnections(pid);
            }
            if(_propertybreak != null) {
                _propertybreak.ResolveConnections(pid);
            }

        }
        /// <summary>
        /// Only the segments are updated; the property break is left as it is.
        /// </summary>
        public void UpdateCoordinate(Flowsheet flowsheet) {
            foreach(PipingSegment ps in PipingSegments) {
                ps.UpdateCoordinate(flowsheet);
            }
        }

        /// <summary>
        /// Moves the other system's segments over by reference and makes this system their owner.
        /// The other system's own list is left as it is.
        /// </summary>
        public void Merge(PipingSystem system) {
            foreach(PipingSegment ps in system._pipingsegments) {
                ps.Owner = this;
                _pipingsegments.Add(ps);
            }
        }

        /// <summary>
        /// Ignores duplicates, but sets the owner even when the segment is already in the list.
        /// </summary>
        public void AddSegment(PipingSegment segment) {
            if(_pipingsegments.IndexOf(segment) < 0) {
                _pipingsegments.Add(segment);
            }
            segment.Owner = this;
        }

        /// <summary>
        /// Once the list is empty, the PID removes this system.
        /// </summary>
        public void RemoveSegment(PipingSegment segment) {
            _pipingsegments.Remove(segment);
            if(_pipingsegments.Count == 0) {
                _parent.RemovePipingSystem(this);
            }
        }

        /// <summary>
        /// Keeps the old segment's position, or appends newseg if oldseg is not found. newseg's
        /// Owner is not changed here.
        /// </summary>
        public void ReplaceSegment(PipingSegment oldseg, PipingSegment newseg) {
            int index = _pipingsegments.IndexOf(oldseg);
            if(index >= 0) {
                _pipingsegments.RemoveAt(index);
                _pipingsegments.Insert(index, newseg);
            } else {
                _pipingsegments.Add(newseg);
            }
        }

        /// <summary>
        /// Finds the segment whose Source is ic (the last one, if several match). It removes that
        /// segment, records its deletion in the flowsheet history, and merges it into seg1. Nothing
        /// happens if either segment is missing.
        /// </summary>
        public void DeleteReducer(InlineComponent ic, PipingSegment seg1) {
            PipingSegment seg2 = null;
            // _pipingsegments: this pipingsystem list
            foreach(PipingSegment ps in _pipingsegments) {
                if(ps.Source == ic) {
                    seg2 = ps;
                }
            }
            if(seg1 != null && seg2 != null) {
                _pipingsegments.Remove(seg2);
                _parent.Flowsheet.AddToHistory(HistoryCode.Add, HistorySubcode.Delete, seg2, null, true);
                seg1.Merge(seg2, true);
            }

        }

        /// <summary>
        /// Widens the caller's bounds across all segments, so the caller must set them to starting
        /// values first. maxDiameter only ever grows.
        /// </summary>
        public void GetSize(Pfsenv env, ref double minx, ref double miny, ref double maxx, ref double maxy, ref double maxDiameter, bool bWorld) {
            foreach(PipingSegment ps in _pipingsegments) {
                ps.GetSize(env, ref minx, ref miny, ref maxx, ref maxy, bWorld);
                double diameter = ps.GetDiameter();
                if(diameter > maxDiameter)
                    maxDiameter = diameter;
            }
        }

        /// <summary>
        /// A name containing ".." is split at its last "..": the part before it picks the segment,
        /// and the full name goes to SearchCenterLine. For example, "L1..3" finds segment "L1" and
        /// then searches it for "L1..3". The first matching segment wins, and null is returned when
        /// none matches.
        /// </summary>
        public Stream SearchSegment(String name) {
            string truesegment = "";
            if(name.Contains("..")) {
                truesegment = name;
                int pos = name.LastIndexOf("..");
                name = name.Substring(0, pos);
            }
            foreach(PipingSegment ps in _pipingsegments) {
                if(ps.Name == name) {
                    if(String.IsNullOrEmpty(truesegment) == true) {
                        return ps;
                    } else {
                        return ps.SearchCenterLine(truesegment);
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Segments are searched first, in list order, and the property break is checked last
        /// through MatchID.
        /// </summary>
        public PIDBlock SearchComponent(String name) {
            foreach(PipingSegment ps in _pipingsegments) {
                PIDBlock b = ps.SearchComponent(name);
                if(b != null) {
                    return b;
                }
            }
            if(_propertybreak != null && _propertybreak.MatchID(name)) {
                return _propertybreak;
            }

            return null;
        }
    }
}
