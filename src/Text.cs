/*
 * Represents a piece of flowsheet text, either free-standing object text or an annotation attached
 * to a Stream, and keeps it in step with three forms: the program's own XML (LoadXml/GenXml), a
 * KBase XML node held in m_kbaseroot (LoadKBaseXml, LoadAnnotation, InsertKBaseXml,
 * UpdateKBaseXml), and XAML markup for display (GenXaml). Position is held as a base point
 * (_bx,_by) plus an offset (_x,_y), with an optional cached absolute point (_px,_py) that wins
 * when set. Most mutators of position, text or style push the change into the KBase node when one
 * is attached, by calling UpdateKBaseXml with a section name. Save/Restore and
 * SaveAttrib/RestoreAttrib copy state out and back in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Xml;
using System.Globalization;
using System.IO;

namespace pfslib
{
    /// <summary>
    /// A text item whose _annotation flag picks between two layouts: annotation text is placed
    /// relative to its owning Stream's base point and stored as an Annotation element, while object
    /// text keeps its own location and is stored as an Object element with Loc, Style and Contents
    /// children.
    /// </summary>
    public class Text : Pfsobj
    {
        int _index;             // index over all texts
        /// <summary>
        /// The id is "Text"+index or "Text_"+index from the constructors, or the objID read by
        /// LoadKBaseXml; GenXaml shows it as a tooltip only when it does not start with "Text".
        /// </summary>
        string _id;
        /// <summary>
        /// Owning stream of annotation text; the object-text constructor leaves it null.
        /// </summary>
        Stream _owner;
        /// <summary>
        /// Base point that annotation offsets are relative to; set by the caller, by ChangeOwner
        /// from the new owner's first point plus label offset, or moved by ShiftBaseLocation.
        /// </summary>
        double _bx;
        double _by;
        /// <summary>
        /// Offset from the base point for annotation text; for object text it is the location
        /// itself, and GetField uses it directly.
        /// </summary>
        double _x;
        double _y;
        /// <summary>
        /// Cached absolute position; NaN means none has been set, and GetLocation and GenXaml then
        /// fall back to base plus offset.
        /// </summary>
        double _px = double.NaN;
        double _py = double.NaN;
        /// <summary>
        /// An _align of 1 means centred, which GenXaml renders as TextAlignment Center; annotations
        /// always get 1.
        /// </summary>
        int _align;
        /// <summary>
        /// Font size in display units; KBase stores it divided by _textscale.
        /// </summary>
        double _size;
        string _text;
        bool _annotation = false;       // primary text stored in annotation section?
        bool _diamond = false;   // diamond type annotation for stream/label
        bool _flipped;          // flip diamond upside down
        /// <summary>
        /// Label box size; non-diamond text with a nonzero width keeps it, otherwise LabelBox
        /// recomputes it from text length and size each time GenXaml runs.
        /// </summary>
        double _width;
        double _height;
        int _modifier;          // annotation modifier; 0(northwest)-7(west)
        string _color = "Black";    // default text color
        string _font;
        bool _bold;
        bool _italic;
        bool _underscore;
        /// <summary>
        /// Scratch geometry filled by LabelBox and read by the rest of GenXaml.
        /// </summary>
        System.Drawing.Rectangle _labelbox = new Rectangle();
        double _defaultsize = 15.0;
        /// <summary>
        /// KBase annotation x and y are divided by 75 on write; on read, values below 1 in
        /// magnitude are multiplied by 75, so 0.4 becomes 30.
        /// </summary>
        double _scalefactor = 75.0; // conversion factor from KBase value
        /// <summary>
        /// KBase size is multiplied by 5000 on read and divided on write, so 0.003 becomes 15, the
        /// default size.
        /// </summary>
        double _textscale = 5000.0; // conversion factor for text size
        /// <summary>
        /// Creates free-standing object text with id "Text"+index and default size 15; it has no
        /// owner and no KBase node until one is loaded or inserted.
        /// </summary>
        public Text(int index = 0)
        {
            m_class = 10;
            _owner = null;
            _annotation = false;
            _diamond = false;
            _labelbox = new Rectangle();
            _index = index;
            _id = "Text" + index.ToString();
            _size = _defaultsize;
        }
        /// <summary>
        /// Creates annotation text for a stream; the id uses "Text_"+index, and diamond selects the
        /// diamond-shaped label drawn by GenXaml.
        /// </summary>
        public Text(Stream owner, int index, bool diamond)
        {
            m_class = 10;
            _owner = owner;
            _annotation = true;
            _diamond = diamond;
            _labelbox = new Rectangle();
            _index = index;
            _id = "Text_" + index.ToString();
            _size = _defaultsize;
        }
        public int Index
        {
            get { return _index; }
            set { _index = value; }
        }
        public Stream Owner
        {
            get { return _owner; }
            set { _owner = value; }
        }
        public bool Diamond
        {
            get { return _diamond; }
        }
        public String Content
        {
            get { return _text; }
        }
        public override string GetID()
        {
            return _id;
        }
        /// <summary>
        /// Returns the absolute position: the cached point when _px is set, else base plus offset.
        /// Only _px is tested, so _px and _py are expected to be set together.
        /// </summary>
        public void GetLocation(out double x, out double y)
        {
            if (Double.IsNaN(_px))
            {
                x = _bx + _x;
                y = _by + _y;
            }
            else
            {
                x = _px;
                y = _py;
            }
        }
        /// <summary>
        /// Moves the text to an absolute point. A history entry is recorded before the change, only
        /// when text exists and nohistory is false. Annotation text keeps the offset from the
        /// current base and also caches the absolute point; diamond annotations then ask the owner
        /// for the modifier at that point, which decides the diamond's direction in GenXaml. Object
        /// text stores the point directly.
        /// </summary>
        public void SetLocation(Flowsheet flowsheet, double x, double y, bool nohistory = false)
        {
            if (_text != null && !nohistory)
            {
                flowsheet.AddToHistory(HistoryCode.Move, HistorySubcode.Move, this);
            }
            if (_annotation)
            {
                _x = x - _bx;
                _y = y - _by;
                _px = x;
                _py = y;
                if (_diamond)
                {
                    Stream strm = (Stream)Owner;
                    _modifier = strm.GetModifier(flowsheet.Env, (float)x, (float)y, true);
                }
            }
            else
            {
                _x = x;
                _y = y;
            }
            // update KBase Xml if it exists
            if (m_kbaseroot != null)
            {
                UpdateKBaseXml("Position");
            }
        }
        /// <summary>
        /// Sets _flipped from two flags: for modifiers 3 and 4 the xpos flag is used, for any other
        /// modifier the inverse of ypos; the result is then written to the KBase Position.
        /// </summary>
        public void SetFlip(bool xpos, bool ypos)
        {
            if (_modifier == 3 || _modifier == 4)
            {
                // up/down flip
                _flipped = xpos;
            }
            else
            {
                _flipped = !ypos;
            }
            // update KBase Xml if it exists
            if (m_kbaseroot != null)
            {
                UpdateKBaseXml("Position");
            }
        }
        /// <summary>
        /// Replaces the base point and refreshes the cached absolute point so the text moves with
        /// the base; a negative modifier leaves the current one. Unlike ShiftBaseLocation, it does
        /// not touch the KBase node.
        /// </summary>
        public void ChangeBaseLocation(float bx, float by, int modifier)
        {
            _bx = bx;
            _by = by;
            _px = _bx + _x;
            _py = _by + _y;
            if (modifier >= 0)
            {
                _modifier = modifier;
            }
        }
        /// <summary>
        /// Moves the base by a delta and keeps the offset, so the text moves by the same delta;
        /// base (10,20) shifted by (5,0) with offset (3,4) gives absolute (18,24).
        /// </summary>
        public void ShiftBaseLocation(float dx, float dy)
        {
            _bx += dx;
            _by += dy;
            _px = _bx + _x;
            _py = _by + _y;
            // update KBase Xml if it exists
            if (m_kbaseroot != null)
            {
                UpdateKBaseXml("Position");
            }
        }
        /// <summary>
        /// Sets base and offset in one step and derives the absolute point from them; diamond
        /// annotations get a fresh modifier.
        /// </summary>
        public void ChangeLocation(Pfsenv env, double bx, double by, double x, double y)
        {
            _bx = bx;
            _by = by;
            _x = x;
            _y = y;
            _px = bx + x;
            _py = by + y;
            if (_diamond)
            {
                Stream strm = (Stream)Owner;
                // This passes the absolute point to GetModifier, as SetLocation does, and the
                // last argument is false here.
                _modifier = strm.GetModifier(env, (float)(bx + x), (float)(by + y), false);
            }
            // update KBase Xml if it exists
            if (m_kbaseroot != null)
            {
                UpdateKBaseXml("Position");
            }
        }
        /// <summary>
        /// Sets the modifier without recomputing position or updating the KBase node.
        /// </summary>
        public void SetModifier(int modifier)
        {
            _modifier = modifier;
        }
        // load annotation text
        public void LoadAnnotation(Pfsenv env, Stream owner, XmlNode node, float bx, float by, int index)
        {
            // Reads an Annotation element as annotation text. The node becomes m_kbaseroot so
            // later edits write back into it. Offsets below 1 in magnitude are taken as KBase
            // units and scaled by 75; px and py, when present, give the absolute position, else
            // base plus offset is used.
            _owner = owner;
            m_kbaseroot = node;
            _index = index;
            _annotation = true;
            _bx = bx;
            _by = by;
            _x = Double.Parse(node.Attributes["x"].Value, CultureInfo.InvariantCulture.NumberFormat);
            if (System.Math.Abs(_x) < 1.0)
            {
                _x *= _scalefactor;
            }
            _y = Double.Parse(node.Attributes["y"].Value, CultureInfo.InvariantCulture.NumberFormat);
            if (System.Math.Abs(_y) < 1.0)
            {
                _y *= _scalefactor;
            }
            if (node.Attributes["px"] != null)
            {
                _px = Double.Parse(node.Attributes["px"].Value, CultureInfo.InvariantCulture.NumberFormat);
            }
            else
            {
                _px = _bx + _x;
            }
            if (node.Attributes["py"] != null)
            {
                _py = Double.Parse(node.Attributes["py"].Value, CultureInfo.InvariantCulture.NumberFormat);
            }
            else
            {
                _py = _by + _y;
            }
            // The size attribute is required here and is scaled by 5000.
            _size = Double.Parse(node.Attributes["size"].Value, CultureInfo.InvariantCulture.NumberFormat) * _textscale;
            _align = 1;     // default centered;
            // for type="diamond"
            if (node.Attributes["diamond"] != null)
            {
                _diamond = Boolean.Parse(node.Attributes["diamond"].Value);
            }
            // A diamond placed below its base (negative y) starts flipped; an explicit flipped
            // attribute read next overrides this.
            if (_diamond && _y < 0)
            {
                _flipped = true;
            }
            if (node.Attributes["flipped"] != null)
            {
                _flipped = Boolean.Parse(node.Attributes["flipped"].Value);
            }
            // Style attributes sit directly on the Annotation element, and the element's inner
            // text is the label.
            LoadStyle(node);
            _text = node.InnerText;
            // The modifier is computed from the absolute point, so it depends on the px/py read
            // above.
            if (Double.IsNaN(_px))
            {
                _modifier = owner.GetModifier(env, (float)(_bx + _x), (float)(_by + _y), false);
            }
            else
            {
                _modifier = owner.GetModifier(env, (float)_px, (float)_py, false);
            }
        }
        // load KBase object text from Object element
        public void LoadKBaseXml(XmlNode root)
        {
            // Reads an Object element for free-standing text: objID becomes the id, size defaults
            // to 15 when absent, align is required, and Style, Loc and Contents children fill
            // style, location and trimmed text; other children are ignored. Location and text
            // start at zero and empty so missing children leave those values.
            m_kbaseroot = root;
            _id = root.Attributes["objID"].Value;
            _size = _defaultsize;
            if (root.Attributes["size"] != null)
            {
                _size = Double.Parse(root.Attributes["size"].Value, CultureInfo.InvariantCulture.NumberFormat) * _textscale;
            }
            _align = Int32.Parse(root.Attributes["align"].Value);
            _x = 0.0; _y = 0.0;
            _text = "";
            foreach (XmlNode node in root.ChildNodes)
            {
                switch (node.Name)
                {
                    case "Style":
                        LoadStyle(node);
                        break;
                    case "Loc":
                        _x = Double.Parse(node.Attributes["x"].Value, CultureInfo.InvariantCulture.NumberFormat);
                        _y = Double.Parse(node.Attributes["y"].Value, CultureInfo.InvariantCulture.NumberFormat);
                        break;
                    case "Contents":
                        _text = node.InnerText.Trim();
                        break;
                }
            }
        }
        // load text attributes
        private void LoadStyle(XmlNode node)
        {
            // Reads optional style attributes; absent ones keep their current values. A color
            // starting with "%" is a name, so "%Red" gives "Red"; otherwise it is an integer
            // turned into six hex digits, so "255" gives "#0000FF".
            if (node.Attributes["color"] != null)
            {
                string c = node.Attributes["color"].Value;
                if (c[0] == '%')
                {
                    _color = c.Substring(1);   // skip '%'
                }
                else
                {
                    int text_clref = Int32.Parse(node.Attributes["color"].Value);
                    _color = "#" + text_clref.ToString("X6");
                }
            }
            if (node.Attributes["font"] != null)
            {
                _font = node.Attributes["font"].Value;
            }
            if (node.Attributes["bold"] != null)
            {
                _bold = Boolean.Parse(node.Attributes["bold"].Value);
            }
            if (node.Attributes["italic"] != null)
            {
                _italic = Boolean.Parse(node.Attributes["italic"].Value);
            }
            if (node.Attributes["underscore"] != null)
            {
                _underscore = Boolean.Parse(node.Attributes["underscore"].Value);
            }
        }
        /// <summary>
        /// Writes one section of this text into the KBase node: "Position", "text" or "attrib"; any
        /// other name does nothing. Callers test m_kbaseroot first, since every section reads it.
        /// When the owner's flowsheet is in its initial load and no version change is flagged,
        /// nothing is written.
        /// </summary>
        public void UpdateKBaseXml(string section)
        {
            if (Owner != null)
            {
                if (Owner.Flowsheet.m_initialLoad && !Owner.Flowsheet.m_versionChange)
                {
                    return;
                }
            }
            if (section == "Position")
            {
                if (_annotation)
                {
                    // For an owner with a base stream, the offset returned by OffsetFromBaseStream
                    // is added before scaling x and y, while px and py keep the absolute
                    // base-plus-offset point.
                    double ox = 0.0, oy = 0.0;
                    if (_owner.m_baseStream != null)
                    {
                        _owner.OffsetFromBaseStream(true, out ox, out oy);
                    }
                    XmlNode oRoot = m_kbaseroot;
                    // With no base stream, _x of 30 is stored as 30/75 = 0.4.
                    oRoot.Attributes["x"].Value = ((_x + ox) / _scalefactor).ToString(CultureInfo.InvariantCulture.NumberFormat);
                    oRoot.Attributes["y"].Value = ((_y + oy) / _scalefactor).ToString(CultureInfo.InvariantCulture.NumberFormat);
                    if (oRoot.Attributes["px"] == null)
                    {
                        AddAttribute(oRoot.OwnerDocument, oRoot, "px", (_bx + _x).ToString(CultureInfo.InvariantCulture.NumberFormat), null);
                    }
                    else
                    {
                        oRoot.Attributes["px"].Value = (_bx + _x).ToString(CultureInfo.InvariantCulture.NumberFormat);
                    }
                    if (oRoot.Attributes["py"] == null)
                    {
                        AddAttribute(oRoot.OwnerDocument, oRoot, "py", (_by + _y).ToString(CultureInfo.InvariantCulture.NumberFormat), null);
                    }
                    else
                    {
                        oRoot.Attributes["py"].Value = (_by + _y).ToString(CultureInfo.InvariantCulture.NumberFormat);
                    }
                    if (oRoot.Attributes["flipped"] == null)
                    {
                        AddAttribute(oRoot.OwnerDocument, oRoot, "flipped", _flipped.ToString(), null);
                    }
                    else if (oRoot.Attributes["flipped"] != null)
                    {
                        oRoot.Attributes["flipped"].Value = _flipped.ToString();
                    }
                }
                else
                {
                    // Object text writes to its existing Loc child, unscaled.
                    XmlNode oLoc = m_kbaseroot.SelectSingleNode("Loc");
                    oLoc.Attributes["x"].Value = _x.ToString(CultureInfo.InvariantCulture.NumberFormat);
                    oLoc.Attributes["y"].Value = _y.ToString(CultureInfo.InvariantCulture.NumberFormat);
                }
            }
            else if (section == "text")
            {
                // Annotation text lives in the element's own inner text; object text in the
                // Contents child.
                XmlNode oText;
                if (_annotation)
                {
                    oText = m_kbaseroot;
                }
                else
                {
                    oText = m_kbaseroot.SelectSingleNode("Contents");
                }
                oText.InnerText = _text;
            }
            else if (section == "attrib")
            {
                XmlDocument doc = m_kbaseroot.OwnerDocument;
                XmlNode oStyle;
                if (_annotation)
                {
                    oStyle = m_kbaseroot;
                }
                else
                {
                    oStyle = m_kbaseroot.SelectSingleNode("Style");
                    // An Object without a Style child gets one appended before attributes are
                    // written.
                    if (oStyle == null)
                    {
                        oStyle = doc.CreateElement("Style");
                        m_kbaseroot.AppendChild(oStyle);
                    }
                }
                // A "#" color written from the integer reference is turned back into an integer.
                // Only the last six hex digits are parsed, so "#0000FF" and "#FF0000FF" both give
                // 255: an alpha byte in front is dropped.
                if (_color[0] == '#')
                {
                    int cv = (int)Int32.Parse(_color.Substring(_color.Length - 6), NumberStyles.HexNumber);
                    if (oStyle.Attributes["color"] == null)
                    {
                        AddAttribute(doc, oStyle, "color", cv.ToString(), null);
                    }
                    else
                    {
                        oStyle.Attributes["color"].Value = cv.ToString();
                    }
                }
                else if (_color == "Black" && oStyle.Attributes["color"] != null)
                {
                    // An existing color attribute is removed when the color is Black; other names,
                    // and Black when no attribute exists, are written with a "%" prefix, matching
                    // LoadStyle.
                    oStyle.Attributes.Remove(oStyle.Attributes["color"]);
                }
                else if (oStyle.Attributes["color"] == null)
                {
                    AddAttribute(doc, oStyle, "color", "%" + _color, null);
                }
                else
                {
                    oStyle.Attributes["color"].Value = "%" + _color;
                }
                // size
                string strsize = (_size / _textscale).ToString(CultureInfo.InvariantCulture.NumberFormat);
                // Size is written on the element itself, not on Style, divided by 5000: 15 becomes
                // 0.003.
                if (m_kbaseroot.Attributes["size"] == null)
                {
                    AddAttribute(doc, m_kbaseroot, "size", strsize, null);
                }
                else
                {
                    m_kbaseroot.Attributes["size"].Value = strsize;
                }
                // Font, bold, italic and underscore are written only when set and removed when
                // cleared, so the node carries just the non-default style.
                if (!String.IsNullOrEmpty(_font))
                {
                    if (oStyle.Attributes["font"] == null)
                    {
                        AddAttribute(doc, oStyle, "font", _font, null);
                    }
                    else
                    {
                        oStyle.Attributes["font"].Value = _font;
                    }
                }
                else if (oStyle.Attributes["font"] != null)
                {
                    oStyle.Attributes.Remove(oStyle.Attributes["font"]);
                };
                if (oStyle.Attributes["bold"] != null)
                {
                    if (_bold)
                    {
                        oStyle.Attributes["bold"].Value = _bold.ToString();
                    }
                    else
                    {
                        oStyle.Attributes.Remove(oStyle.Attributes["bold"]);
                    }
                }
                else if (_bold)
                {
                    AddAttribute(doc, oStyle, "bold", _bold.ToString(), null);
                }
                if (oStyle.Attributes["italic"] != null)
                {
                    if (_italic)
                    {
                        oStyle.Attributes["italic"].Value = _italic.ToString();
                    }
                    else
                    {
                        oStyle.Attributes.Remove(oStyle.Attributes["italic"]);
                    }
                }
                else if (_italic)
                {
                    AddAttribute(doc, oStyle, "italic", _italic.ToString(), null);
                }
                if (oStyle.Attributes["underscore"] != null)
                {
                    if (_underscore)
                    {
                        oStyle.Attributes["underscore"].Value = _underscore.ToString();
                    }
                    else
                    {
                        oStyle.Attributes.Remove(oStyle.Attributes["underscore"]);
                    }
                }
                else if (_underscore)
                {
                    AddAttribute(doc, oStyle, "underscore", _underscore.ToString(), null);
                }
            }
        }
        /// <summary>
        /// Builds a new KBase element for this text in the parent's document and makes it
        /// m_kbaseroot. Annotations become an Annotation element with scaled x and y, size, a
        /// diamond flag and inner text; px and py are written only when the owner has a base
        /// stream. Object text becomes an Object element with size, align, objID, a type attribute
        /// in the schema-instance namespace, and Loc and Contents children.
        /// </summary>
        public void InsertKBaseXml(XmlNode parent)
        {
            XmlDocument doc = parent.OwnerDocument;
            string objtype = "Object";
            if (_annotation)
            {
                objtype = "Annotation";
            }
            XmlNode oObject = doc.CreateElement(objtype);
            if (_annotation)
            {
                if (_owner.m_baseStream != null)
                {
                    double ox, oy;
                    _owner.OffsetFromBaseStream(true, out ox, out oy);
                    AddAttribute(doc, oObject, "x", ((ox + _x) / _scalefactor).ToString(CultureInfo.InvariantCulture.NumberFormat), null);
                    AddAttribute(doc, oObject, "y", ((oy + _y) / _scalefactor).ToString(CultureInfo.InvariantCulture.NumberFormat), null);
                    AddAttribute(doc, oObject, "px", (_bx + _x).ToString(CultureInfo.InvariantCulture.NumberFormat), null);
                    AddAttribute(doc, oObject, "py", (_by + _y).ToString(CultureInfo.InvariantCulture.NumberFormat), null);
                }
                else
                {
                    AddAttribute(doc, oObject, "x", (_x / _scalefactor).ToString(CultureInfo.InvariantCulture.NumberFormat), null);
                    AddAttribute(doc, oObject, "y", (_y / _scalefactor).ToString(CultureInfo.InvariantCulture.NumberFormat), null);
                }
                AddAttribute(doc, oObject, "size", (_size / _textscale).ToString(CultureInfo.InvariantCulture.NumberFormat), null);
                if (_diamond)
                {
                    AddAttribute(doc, oObject, "diamond", "true", null);
                }
                oObject.InnerText = _text;
            }
            else
            {
                AddAttribute(doc, oObject, "size", (_size / _textscale).ToString(CultureInfo.InvariantCulture.NumberFormat), null);
                AddAttribute(doc, oObject, "align", _align.ToString(), null);
                AddAttribute(doc, oObject, "assoc", "T", null);
                AddAttribute(doc, oObject, "objID", _id, null);
                AddAttribute(doc, oObject, "type", "Text", "http://www.w3.org/2000/10/XMLSchema-instance");
                XmlNode oLoc = doc.CreateElement("Loc");
                AddAttribute(doc, oLoc, "x", _x.ToString(CultureInfo.InvariantCulture.NumberFormat), null);
                AddAttribute(doc, oLoc, "y", _y.ToString(CultureInfo.InvariantCulture.NumberFormat), null);
                oObject.AppendChild(oLoc);
                oLoc = doc.CreateElement("Contents");
                oLoc.InnerText = _text;
                oObject.AppendChild(oLoc);
            }
            m_kbaseroot = oObject;
        }
        /// <summary>
        /// Moves this element one step among its siblings under the flowsheet's KBase root: before
        /// true swaps it with the previous sibling, false with the next. The sibling is read before
        /// the node is removed, since removal changes the sibling links.
        /// </summary>
        public void ChangeOrder(Flowsheet flowsheet, bool before)
        {
            if (before)
            {
                XmlNode oSibling = m_kbaseroot.PreviousSibling;
                flowsheet.m_kbaseroot.RemoveChild(m_kbaseroot);
                flowsheet.m_kbaseroot.InsertBefore(m_kbaseroot, oSibling);
            }
            else
            {
                XmlNode oSibling = m_kbaseroot.NextSibling;
                flowsheet.m_kbaseroot.RemoveChild(m_kbaseroot);
                flowsheet.m_kbaseroot.InsertAfter(m_kbaseroot, oSibling);
            }
        }
        /// <summary>
        /// Attaches the text to another stream and resets the base to that stream's first point
        /// plus its first label offset. With donotmove the offset is recomputed from the old
        /// absolute point so the text stays put, e.g. old absolute (50,40) and new base (30,30)
        /// give offset (20,10); otherwise the old offset is kept and the text moves with the new
        /// base.
        /// </summary>
        public void ChangeOwner(Stream newowner, bool donotmove = false)
        {
            _owner = newowner;
            // need to change base location
            double px = _bx + _x;
            double py = _by + _y;
            _bx = _owner.m_bx[0] + _owner.m_labx[0];
            _by = _owner.m_by[0] + _owner.m_laby[0];
            if (donotmove)
            {
                _x = px - _bx;
                _y = py - _by;
                if (m_kbaseroot != null)
                {
                    UpdateKBaseXml("Position");
                }
            }
        }
        /// <summary>
        /// Reads the program's own Text element. Device coordinates are converted to world
        /// coordinates through env when bDeviceCoordinate is set; the base point comes from the
        /// arguments, not the node. Bold, italic, underscore and diamond count as set whenever
        /// their attribute is present, whatever its value.
        /// </summary>
        internal void LoadXml(XmlNode node0, Pfsenv env, bool annotation, float bx, float by, bool bDeviceCoordinate)
        {
            m_node = node0;
            _annotation = annotation;
            if (annotation)
                _align = 1;       // center align for annotation
            _diamond = (node0.Attributes["diamond"] != null);
            _index = GetInt(node0, "index");
            // for PFD, x, y are in device coordinate
            double dx = GetDouble(node0, "x");
            double dy = GetDouble(node0, "y");
            if (bDeviceCoordinate)
                env.DvcToWc(dx, dy, out _x, out _y);
            else
            {
                _x = dx;
                _y = dy;
            }
            _text = GetText(node0, "text");
            // Undoes one level of escaping, so a stored "&amp;" becomes "&".
            if (_text.Contains("&amp;"))
                _text = _text.Replace("&amp;", "&");
            // Width, height and size are read as stored, with no KBase scaling.
            _width = GetDouble(node0, "width");
            _height = GetDouble(node0, "height");
            _size = GetDouble(node0, "size");
            if (node0.Attributes["color"] != null)
                _color = node0.Attributes["color"].Value;
            if (node0.Attributes["font"] != null)
                _font = node0.Attributes["font"].Value;
            if (node0.Attributes["bold"] != null)
                _bold = true;
            if (node0.Attributes["italic"] != null)
                _italic = true;
            if (node0.Attributes["underscore"] != null)
                _underscore = true;
            _bx = bx;
            _by = by;
        }
        /// <summary>
        /// Replaces the text and mirrors it into the KBase node when one is attached.
        /// </summary>
        public void ChangeText(string text)
        {
            _text = text;
            if (m_kbaseroot != null)
            {
                UpdateKBaseXml("text");
            }
        }
        /// <summary>
        /// Replaces every style value at once, so callers pass unchanged values too; the KBase
        /// style is then rewritten.
        /// </summary>
        public void ChangeAttrib(string color, double size, string font, bool bold, bool italic, bool underscore)
        {
            _color = color;
            _size = size;
            _font = font;
            _bold = bold;
            _italic = italic;
            _underscore = underscore;
            if (m_kbaseroot != null)
            {
                UpdateKBaseXml("attrib");
            }
        }
        /// <summary>
        /// Records a new size; when resized is true and a width was known, the font size scales by
        /// the width ratio, so width 100 to 200 turns size 15 into 30. A zero old width leaves the
        /// size alone.
        /// </summary>
        public void SetDimension(double width, double height, bool resized)
        {
            if (resized && _width != 0.0)
            {
                double ratio = width / _width;
                _size *= ratio;
            }
            _width = width;
            _height = height;
        }
        /// <summary>
        /// Writes the program's own Text element, the inverse of LoadXml: coordinates go to device
        /// space when requested, and style flags are written only when set. The element is kept in
        /// m_node and returned.
        /// </summary>
        public override XmlNode GenXml(XmlDocument doc, string ns, Pfsenv env, bool bDeviceCoordinate)
        {
            m_node = doc.CreateElement("Text", ns);
            if (_diamond)
            {
                AddAttribute(doc, "diamond", "true");
            }
            AddAttribute(doc, "index", _index.ToString());
            // for PFD, use device coordinate system
            double dx = _x, dy = _y;
            if (bDeviceCoordinate)
                env.WcToDvc(_x, _y, out dx, out dy);
            AddAttribute(doc, "x", dx.ToString(CultureInfo.InvariantCulture.NumberFormat));
            AddAttribute(doc, "y", dy.ToString(CultureInfo.InvariantCulture.NumberFormat));
            AddAttribute(doc, "width", _width.ToString(CultureInfo.InvariantCulture.NumberFormat));
            AddAttribute(doc, "height", _height.ToString(CultureInfo.InvariantCulture.NumberFormat));
            AddAttribute(doc, "size", _size.ToString(CultureInfo.InvariantCulture.NumberFormat));
            AddAttribute(doc, "text", _text);
            AddAttribute(doc, "color", _color);
            if (_font != null)
                AddAttribute(doc, "font", _font);
            if (_bold)
                AddAttribute(doc, "bold", "true");
            if (_italic)
                AddAttribute(doc, "italic", "true");
            if (_underscore)
                AddAttribute(doc, "underscore", "true");
            return m_node;
        }
        /// <summary>
        /// Writes one XAML element for the label on a single line: a yy:Label, or a stand-alone
        /// Canvas, whose render transform scales by 0.025 divided by env.m_scale and translates to
        /// the device anchor; inside are an optional diamond polygon, a transparent rectangle of
        /// the label box and a read-only TextBox. Nothing is written when the text is null.
        /// </summary>
        public override void GenXaml(Pfsenv env, StreamWriter writer, bool bStandAlone, bool bReadOnly, bool bSimplified = false, bool bLabelScale = true)
        {
            if (_text == null)
                return;   /* empty text */
            // compute text box
            int cx, cy;
            // The anchor uses the cached absolute point when set, otherwise base plus offset,
            // converted to device pixels.
            if (Double.IsNaN(_px))
            {
                env.WcToDvc((float)(_bx + _x), (float)(_by + _y), out cx, out cy);
            }
            else
            {
                env.WcToDvc((float)_px, (float)_py, out cx, out cy);
            }
            // LabelBox must run before the markup below, since the rectangle and TextBox positions
            // read _labelbox.
            LabelBox(cx, cy);
            string str = "";
            string txt = _text == null ? "" : _text;
            // Ampersands are escaped first so the & inside &lt; and &gt; is not escaped again.
            if (txt.Contains('&'))
            {
                txt = txt.Replace("&", "&amp;");
            }
            if (txt.Contains('<'))
            {
                txt = txt.Replace("<", "&lt;");
            }
            if (txt.Contains('>'))
            {
                txt = txt.Replace(">", "&gt;");
            }
            // CRLF pairs become the two characters backslash and n.
            if (txt.Contains("\r\n"))
                txt = txt.Replace("\r\n", "\\n");
            if (bStandAlone)
            {
                str = "<Canvas xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" ";
            }
            else
            {
                if (_annotation)
                {
                    str = "<yy:Label Index=\"" + _index.ToString() + "\" Annotation=\"true\"";
                }
                else
                {
                    str = "<yy:Label Index=\"" + _index.ToString() + "\"";
                    if (!_id.StartsWith("Text"))
                    {
                        str += " ToolTip=\"" + _id + "\" ";
                    }
                }
                if (_diamond)
                {
                    str += " Diamond=\"true\" ";
                    // Diamond labels carry an offset: 14 up by default, 14 down when flipped, and
                    // for modifiers 3 and 4 a horizontal shift of 12 (9 for one character) to the
                    // right when flipped or to the left otherwise.
                    int x = 0, y = -14;
                    if (_modifier == 3 || _modifier == 4)
                    {
                        int ofs = txt.Length > 1 ? 12 : 9;
                        y = 0;
                        x = _flipped ? ofs : -ofs;
                    }
                    else if (_flipped)
                    {
                        y = 14;
                    }
                    str += "DX=\"" + x.ToString() + "\" DY=\"" + y.ToString() + "\"";
                }
            }
            str += ">";
            // Set scale
            str += "<Canvas.RenderTransform>";
            str += "<TransformGroup>";
            double scale = 1.0;
            // Spread & BkFlow do not change label scale. It seems nice.
            scale = 0.025 / env.m_scale;
            str += "<ScaleTransform ScaleX=\"" + scale.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ScaleY=\"" + scale.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"/>";
            str += "<TranslateTransform X=\"" + cx.ToString() + "\" Y=\"" + cy.ToString() + "\"/>";
            str += "<TranslateTransform X=\"0\" Y=\"0\"/>";
            str += "</TransformGroup>";
            str += "</Canvas.RenderTransform>";
            if (_diamond)
            {
                // The diamond is filled light blue when the owner stream has a Loop and light
                // green otherwise; its half width is 12, or 9 for one-character text.
                String clrname = (_owner.Loop != null) ? "LightBlue" : "LightGreen";
                int len = (txt.Length > 1) ? 12 : 9;
                // For modifiers 3 and 4 the diamond lies on its side, 2*len wide and 28 high,
                // extending right when flipped and left otherwise; for other modifiers it stands
                // 28 high above the anchor, or below it when flipped.
                if (_modifier == 3 || _modifier == 4) /* west or east */
                {
                    if (_flipped)
                        str += "<Polygon Points=\"0,0 " + len.ToString() + ",-14 " + (len * 2).ToString() + ",0 " + len.ToString() + ",14\" Stroke=\"Black\" Fill=\"" + clrname + "\"/>";
                    else
                        str += "<Polygon Points=\"0,0 " + (-len).ToString() + ",-14 -" + (len * 2).ToString() + ",0 " + (-len).ToString() + ",14\" Stroke=\"Black\" Fill=\"" + clrname + "\"/>";
                }
                else
                {
                    if (_flipped)
                        str += "<Polygon Points=\"0,0 " + len.ToString() + ",14 0,28 -" + len.ToString() + ",14\" Stroke=\"Black\" Fill=\"" + clrname + "\"/>";
                    else
                        str += "<Polygon Points=\"0,0 " + len.ToString() + ",-14 0,-28 -" + len.ToString() + ",-14\" Stroke=\"Black\" Fill=\"" + clrname + "\"/>";
                }
            }
            // add background rectangle
            str += "<Rectangle Fill=\"Transparent\" ";
            // The transparent rectangle is offset to sit over the diamond or, for other text, to
            // start a few pixels above and left of the anchor.
            if (_annotation)
            {
                if (_diamond)
                {
                    if (_modifier == 3 || _modifier == 4)
                    {
                        if (_flipped)
                            str += "Canvas.Top=\"-14\" Canvas.Left=\"0\" ";
                        else
                            str += "Canvas.Top=\"-14\" Canvas.Left=\"" + (-_labelbox.Width).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
                    }
                    else if (_flipped)
                    {
                        str += "Canvas.Top=\"0\" Canvas.Left=\"" + (-_labelbox.Width / 2).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
                    }
                    else
                    {
                        str += "Canvas.Top=\"-28\" Canvas.Left=\"" + (-_labelbox.Width / 2).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
                    }
                }
                else
                {
                    // add 2 pixel margin
                    str += "Canvas.Top=\"-5\" Canvas.Left=\"-5\" ";
                }
            }
            else
            {
                // add 2 pixel margin
                str += "Canvas.Top=\"-15\" Canvas.Left=\"-5\" ";
            }
            // The rectangle takes the label box size computed by LabelBox.
            str += "Width=\"" + _labelbox.Width.ToString() + "\" Height=\"" + _labelbox.Height.ToString() + "\" ";
            str += "/>";
            // text
            str += "<TextBox Foreground=\"" + _color + "\" IsReadOnly=\"true\" ";
            str += "Background=\"transparent\" BorderThickness=\"0\" ";
            str += "AcceptsReturn=\"true\" TextWrapping=\"Wrap\" ";
            str += "FontSize=\"" + _size.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
            // TextBox offsets are derived from the label box; for an upright diamond with a 28 by
            // 30 box and two characters, Top is -(30-10)*1.3 = -26 and Left is -(28-(10+4)) = -14.
            if (_annotation)
            {
                if (_diamond)
                {
                    if (_modifier == 3 || _modifier == 4)
                    {
                        if (_flipped)
                        {
                            str += "Canvas.Top=\"" + (-(_labelbox.Height - 10) * 0.5).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
                            str += "Canvas.Left=\"" + ((_labelbox.Width - 10) / 2.5 / _text.Length).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
                        }
                        else
                        {
                            str += "Canvas.Top=\"" + (-(_labelbox.Height - 10) * 0.5).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
                            str += "Canvas.Left=\"" + ((_labelbox.Width - 10) / 2.5 / _text.Length - _labelbox.Width).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
                        }
                    }
                    else if (_flipped)
                    {
                        str += "Canvas.Top=\"" + (-(_labelbox.Height - 10) * 1.3 + _labelbox.Height).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
                        str += "Canvas.Left=\"" + (-(_labelbox.Width - (10 + 2 * _text.Length))).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
                    }
                    else
                    {
                        str += "Canvas.Top=\"" + (-(_labelbox.Height - 10) * 1.3).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
                        str += "Canvas.Left=\"" + (-(_labelbox.Width - (10 + 2 * _text.Length))).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
                    }
                }
                else
                {
                    // place label below the anchor for Annotation
                    str += "Canvas.Top=\"0\" ";
                    str += "Canvas.Left=\"0\" ";
                }
            }
            else
            {
                // Object text is centred vertically on the anchor: with height 30, Top is -15+5 =
                // -10.
                str += "Canvas.Top=\"" + (-_labelbox.Height / 2 + 5).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" Canvas.Left=\"0\" ";
            }
            if (_align == 1)
            {
                str += "TextAlignment=\"Center\" ";
            }
            if (_font != null)
            {
                str += "FontFamily=\"" + _font + "\" ";
            }
            if (_bold)
                str += "FontWeight=\"Bold\" ";
            if (_italic)
                str += "FontStyle=\"Italic\" ";
            if (_underscore)
                str += "TextDecorations=\"underline\" ";

            str += ">";
            str += txt;
            str += "</TextBox>";
            if (bStandAlone)
            {
                str += "</Canvas>";
            }
            else
            {
                str += "</yy:Label>";
            }
            // The whole element is built in one string and written as one line.
            writer.WriteLine(str);
        }
        /// <summary>
        /// Widens the box in xl, yt, xr, yb to include this text's anchor; yt is raised to the
        /// largest y and yb lowered to the smallest y minus 0.5, so y grows upward here. A diamond
        /// annotation's anchor is first raised by 0.5, making the box cover from the anchor to 0.5
        /// above it. Always returns true.
        /// </summary>
        internal override bool GetField(Pfsenv env, ref float xl, ref float yt, ref float xr, ref float yb, bool withoutlabel = false)
        {
            float x, y;
            float yd = 0.5f;
            if (_annotation)
            {
                double px, py;
                GetLocation(out px, out py);
                x = (float)px;
                y = (float)py;

                if (_diamond)
                {
                    y += yd;
                }
            }
            else
            {
                x = (float)_x;  // text location for object
                y = (float)_y;
            }
            if (x < xl) xl = x;
            if (x > xr) xr = x;
            if (y > yt) yt = y;
            if (y - yd < yb) yb = y - yd;
            return true;
        }
        /// <summary>
        /// Sizes the label box. Non-diamond text with a known width keeps its width and height.
        /// Otherwise width is 9/16 of the size per character and height 20/16 of the size, then
        /// padded by 10; size 16 with two characters gives 18 by 20, half_hi 5 and half_w 4, so the
        /// box is 28 by 30 with its corner at (cx-9, cy-9). The result is also kept in _width and
        /// _height.
        /// </summary>
        private void LabelBox(int cx, int cy)
        {
            if (!_diamond && _width != 0) // non-diamond annotation have width
            {
                _labelbox.Width = (int)_width;
                _labelbox.Height = (int)_height;
                return;
            }
            if (_text == null)
            {
                _labelbox.Width = (int)(9 * _size / 16);
            }
            else
            {
                _labelbox.Width = (int)(_text.Length * 9 * _size / 16);
            }
            _labelbox.Height = (int)(20 * _size / 16);
            float half_hi = _labelbox.Height / 4f;
            float half_w = _labelbox.Width / 2f - half_hi;
            _labelbox.X = cx - (int)(half_w + half_hi);
            _labelbox.Y = cy - (int)(half_hi * 1.8f);
            _labelbox.Width = (int)(half_w + half_hi) * 2 + 10;
            _labelbox.Height = (int)(half_hi * 4) + 10;
            _width = _labelbox.Width;
            _height = _labelbox.Height;
        }
        /// <summary>
        /// Copies position, text, modifier, size and flip state out for a later Restore; style is
        /// saved separately by SaveAttrib.
        /// </summary>
        internal void Save(ref double bx, ref double by, ref double x, ref double y, ref double px, ref double py, ref string text, ref int modifier, ref double width, ref double height, ref bool flipped)
        {
            bx = _bx;
            by = _by;
            x = _x;
            y = _y;
            px = _px;
            py = _py;
            text = _text;               // contents of text
            modifier = _modifier;
            width = _width;
            height = _height;
            flipped = _flipped;
        }
        /// <summary>
        /// Puts back the values from Save. Position is always written to the KBase node, text only
        /// when it differs from the current one.
        /// </summary>
        internal void Restore(double bx, double by, double x, double y, double px, double py, string text, int modifier, double width, double height, bool flipped)
        {
            _bx = bx;
            _by = by;
            _x = x;
            _y = y;
            _px = px;
            _py = py;
            _modifier = modifier;
            _width = width;
            _height = height;
            _flipped = flipped;
            if (m_kbaseroot != null)
            {
                UpdateKBaseXml("Position");
            }
            if (text != _text)
            {
                _text = text;
                if (m_kbaseroot != null)
                {
                    UpdateKBaseXml("text");
                }
            }
        }
        /// <summary>
        /// Copies the style out for a later RestoreAttrib.
        /// </summary>
        internal void SaveAttrib(ref string color, ref double size, ref string font, ref bool bold, ref bool italic, ref bool underscore)
        {
            color = _color;
            size = _size;
            font = _font;
            bold = _bold;
            italic = _italic;
            underscore = _underscore;
        }
        /// <summary>
        /// Puts back the style from SaveAttrib and rewrites the KBase style attributes.
        /// </summary>
        internal void RestoreAttrib(string color, double size, string font, bool bold, bool italic, bool underscore)
        {
            _color = color;
            _size = size;
            _font = font;
            _bold = bold;
            _italic = italic;
            _underscore = underscore;

            if (m_kbaseroot != null)
            {
                UpdateKBaseXml("attrib");
            }
        }
    }
}
