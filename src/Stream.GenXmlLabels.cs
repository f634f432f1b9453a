/*
 * Writes a stream, or its Edge subclass, out as an XML element and keeps the geometry of its route
 * legs, label, icon, attached texts and attachment point in place. The stream has up to three legs
 * in m_Route, indexed 0 to 2, and m_nIndex picks the current one. Each leg has a base point in
 * m_bx/m_by and a label offset from that base in m_labx/m_laby. GetLocationOnStream snaps a device
 * point onto the current leg using each Vector's cached device coordinates, so those must be
 * refreshed (as MoveStreamEnd does with ToDvc) before snapping. FixLabelLoc, FixAttachmentLoc and
 * GetLocationOnSuperStream build on that search, and DefaultLabelLoc is the fallback placement.
 * GenXml writes either world coordinates or device coordinates, and in device mode it also writes
 * the label box that LabelBox last computed.
 */
using System;
using System.Globalization;
using System.Xml;
using System.Drawing;

namespace pfslib
{
    public partial class Stream : Block
    {
        /// <summary>
        /// Builds the element, stores it in m_node and returns it. The private helpers below append
        /// straight to m_node, so the element has to exist before they run. With bDeviceCoordinate
        /// set, positions are written as integer device coordinates; otherwise they are written as
        /// world coordinates in invariant culture.
        /// </summary>
        public override XmlNode GenXml(XmlDocument doc, string ns, Pfsenv env, bool bDeviceCoordinate)
        {
            string elementname;
            // An Edge is written as an "Edge" element and also gets a "model" attribute. Every
            // other stream becomes "Stream".
            if(this is Edge)
                elementname = "Edge";
            else
                elementname = "Stream";

            m_node = doc.CreateElement(elementname, ns);

            AddAttribute(doc, "name", m_ID);

            AddAttribute(doc, "class", m_nStrClass.ToString());
            if(this is Edge)
                AddAttribute(doc, "model", m_ModelName);
            // Optional attributes are written only when they carry information: "terminal" only
            // when it is positive, and "solid" only when it is true.
            if(m_nTerminal > 0)
                AddAttribute(doc, "terminal", m_nTerminal.ToString());
            if(m_bSolid)
                AddAttribute(doc, "solid", m_bSolid.ToString());

            // Written only for a positive m_nFlowSheet. Each of the two sides (0 and 1) whose name
            // is non-null adds a FlowsheetName child, so the connection element can end up with
            // zero, one or two children.
            if(m_nFlowSheet > 0)
            {
                var flowconn = doc.CreateElement("FlowsheetConnection", ns);
                AddAttribute(doc, flowconn, "direction", m_nFlowSheet.ToString());

                for(int i = 0; i < 2; i++)
                {
                    if(m_FlowSheetName[i] != null)
                    {
                        var flownode = doc.CreateElement("FlowsheetName", ns);
                        AddAttribute(doc, flownode, "side", i.ToString());
                        AddAttribute(doc, flownode, "name", m_FlowSheetName[i]);
                        flowconn.AppendChild(flownode);
                    }
                }
                m_node.AppendChild(flowconn);
            }

            // Port slot 0 is written as the source and slot 1 as the sink. A slot is skipped when
            // the slot itself or its Port is null.
            if(m_pPort[0] != null && m_pPort[0].Port != null)
            {
                var node = doc.CreateElement("SourceBlock", ns);
                GenBlockElement(doc, node, m_pPort[0]);
                m_node.AppendChild(node);
            }
            if(m_pPort[1] != null && m_pPort[1].Port != null)
            {
                var node = doc.CreateElement("SinkBlock", ns);
                GenBlockElement(doc, node, m_pPort[1]);
                m_node.AppendChild(node);
            }

            // Must come after m_node is created, because GenConnectionElement appends to m_node
            // directly.
            GenConnectionElement(doc, ns);

            if(m_DisplayName != null)
            {
                var node = doc.CreateElement("DisplayName", ns);
                AddAttribute(doc, node, "name", m_DisplayName);
                m_node.AppendChild(node);
            }

            // Only legs that have at least one point get Location, LabelAt and StreamRoute
            // elements, each tagged with its leg index 0 to 2.
            for(int i = 0; i < 3; i++)
            {
                if(m_Route[i].Count > 0)
                {
                    var node = doc.CreateElement("Location", ns);
                    AddAttribute(doc, node, "index", i.ToString());
                    if(bDeviceCoordinate)
                    {
                        env.WcToDvc(m_bx[i], m_by[i], out var cx, out var cy);
                        AddAttribute(doc, node, "x", cx.ToString());
                        AddAttribute(doc, node, "y", cy.ToString());
                    }
                    else
                    {
                        // Invariant culture keeps the decimal separator a '.', whatever the
                        // machine's locale.
                        AddAttribute(doc, node, "x", m_bx[i].ToString(CultureInfo.InvariantCulture.NumberFormat));
                        AddAttribute(doc, node, "y", m_by[i].ToString(CultureInfo.InvariantCulture.NumberFormat));
                    }
                    m_node.AppendChild(node);
                }
            }

            for(int i = 0; i < 3; i++)
            {
                if(m_Route[i].Count > 0)
                {
                    var node = doc.CreateElement("LabelAt", ns);
                    AddAttribute(doc, node, "index", i.ToString());
                    // The two modes write different things. Device mode writes the absolute label
                    // point (base plus offset), while world mode writes only the offset. For base
                    // (10,5) and offset (2,-1), world mode writes x=2, y=-1, and device mode
                    // writes the device conversion of (12,4).
                    if(bDeviceCoordinate)
                    {
                        env.WcToDvc(m_bx[i] + m_labx[i], m_by[i] + m_laby[i], out var cx, out var cy);
                        AddAttribute(doc, node, "x", cx.ToString());
                        AddAttribute(doc, node, "y", cy.ToString());
                    }
                    else
                    {
                        AddAttribute(doc, node, "x", m_labx[i].ToString(CultureInfo.InvariantCulture.NumberFormat));
                        AddAttribute(doc, node, "y", m_laby[i].ToString(CultureInfo.InvariantCulture.NumberFormat));
                    }
                    m_node.AppendChild(node);
                }
            }

            // Written only in device mode and only for the current leg. It uses
            // m_labelBox[m_nIndex] exactly as LabelBox last left it.
            if(bDeviceCoordinate)
            {
                var node = doc.CreateElement("LabelBox", ns);
                var rect = m_labelBox[m_nIndex];
                AddAttribute(doc, node, "top", rect.Top.ToString());
                AddAttribute(doc, node, "left", rect.Left.ToString());
                AddAttribute(doc, node, "width", rect.Width.ToString());
                AddAttribute(doc, node, "height", rect.Height.ToString());
                m_node.AppendChild(node);
            }

            for(int i = 0; i < 3; i++)
            {
                if(m_Route[i].Count > 0)
                {
                    var node = doc.CreateElement("StreamRoute", ns);

                    var att1 = doc.CreateAttribute("index");
                    att1.Value = i.ToString();
                    node.Attributes.Append(att1);

                    if(bDeviceCoordinate)
                    {
                        // The stroke is added only in device mode.
                        var att2 = doc.CreateAttribute("stroke");
                        att2.Value = GetStroke();
                        node.Attributes.Append(att2);
                    }

                    var att3 = doc.CreateAttribute("points");
                    var att4 = doc.CreateAttribute("portattrib");
                    string svalue1 = "";
                    string svalue2 = "";

                    // "points" is a space-separated list of "x,y" pairs, with a trailing space.
                    // "portattrib" holds only the attributes of the first and last points, as
                    // "first,last". A null attribute is written as "0". With a single point
                    // that point supplies both values, for example "r,r".
                    int np = m_Route[i].Count;
                    for(int j = 0; j < np; j++)
                    {
                        var vec = m_Route[i][j];

                        // Device mode reads the integer device coordinates cached on each Vector
                        // rather than converting m_X/m_Y here, so they must already be current.
                        if(bDeviceCoordinate)
                            svalue1 += vec.m_nX + "," + vec.m_nY + " ";
                        else
                            svalue1 += vec.m_X.ToString(CultureInfo.InvariantCulture.NumberFormat) + "," + vec.m_Y.ToString(CultureInfo.InvariantCulture.NumberFormat) + " ";

                        if(j == 0)
                        {
                            if(vec.m_cPortAttrib == (char)0)
                                svalue2 += "0,";
                            else
                                svalue2 += vec.m_cPortAttrib + ",";
                        }
                        if(j == np - 1)
                        {
                            if(vec.m_cPortAttrib == (char)0)
                                svalue2 += "0";
                            else
                                svalue2 += vec.m_cPortAttrib;
                        }
                    }
                    att3.Value = svalue1;
                    node.Attributes.Append(att3);
                    att4.Value = svalue2;
                    node.Attributes.Append(att4);

                    // With a positive m_flowspeed, for example 3, the dash becomes "3,1".
                    // Otherwise the fixed "5,2" is written.
                    var flow_speed = "5,2";
                    if(m_flowspeed > 0)
                        flow_speed = m_flowspeed + ",1";
                    var att5 = doc.CreateAttribute("strokedash");
                    att5.Value = flow_speed;
                    node.Attributes.Append(att5);

                    m_node.AppendChild(node);
                }
            }

            if(m_phase > 0)
            {
                var node = CreateTextNode(doc, ns, "Phase", m_phase.ToString());
                m_node.AppendChild(node);
            }

            // Flow and composition data is written only for class 0.
            if(m_nStrClass == 0)
            {
                // The globaldata block is written when either composition array exists, and each
                // value comes from GetProperty.
                if(m_flowcomposition_mass != null || m_flowcomposition != null)
                {
                    var node = doc.CreateElement("globaldata", ns);
                    node.AppendChild(CreateTextNode(doc, ns, "temperature", GetProperty("Temperature")));
                    node.AppendChild(CreateTextNode(doc, ns, "pressure", GetProperty("Pressure")));
                    node.AppendChild(CreateTextNode(doc, ns, "massflow", GetProperty("MassFlow")));
                    node.AppendChild(CreateTextNode(doc, ns, "volumeflow", GetProperty("VolumeFlow")));
                    node.AppendChild(CreateTextNode(doc, ns, "molarflow", GetProperty("MolarFlow")));
                    node.AppendChild(CreateTextNode(doc, ns, "vaporfrac", GetProperty("VaporFrac")));
                    m_node.AppendChild(node);
                }

                if(m_flowcomposition_mass != null)
                {
                    var node = doc.CreateElement("masscomposition", ns);
                    // Trailing zero fractions are trimmed. For [0.2, 0.8, 0, 0], last_nonzero is 1
                    // and the text is "0.2 0.8 ". If every entry is zero, last_nonzero stays 0 and
                    // only the first entry is written. Entries whose component name is empty, or
                    // whose index is past Components.Count, are skipped.
                    int last_nonzero = 0;
                    for(int i = m_flowcomposition_mass.Length - 1; i >= 0; i--)
                    {
                        if(m_flowcomposition_mass[i] != 0.0D)
                        {
                            last_nonzero = i;
                            break;
                        }
                    }
                    String svalue = "";
                    for(int i = 0; i <= last_nonzero; i++)
                    {
                        if(i < m_parent.Components.Count && m_parent.Components[i] != String.Empty)
                            svalue += m_flowcomposition_mass[i].ToString(CultureInfo.InvariantCulture.NumberFormat) + " ";
                    }
                    node.InnerText = svalue;
                    m_node.AppendChild(node);
                }

                // Mole fractions are written only when m_phase is non-zero, with the same trimming
                // and skipping as the mass list.
                if(m_phase != 0)
                {
                    if(m_flowcomposition != null)
                    {
                        var node = doc.CreateElement("molecomposition", ns);
                        int last_nonzero = 0;
                        for(int i = m_flowcomposition.Length - 1; i >= 0; i--)
                        {
                            if(m_flowcomposition[i] != 0.0D)
                            {
                                last_nonzero = i;
                                break;
                            }
                        }
                        String svalue = "";
                        for(int i = 0; i <= last_nonzero; i++)
                        {
                            if(i < m_parent.Components.Count && m_parent.Components[i] != String.Empty)
                                svalue += m_flowcomposition[i].ToString(CultureInfo.InvariantCulture.NumberFormat) + " ";
                        }
                        node.InnerText = svalue;
                        m_node.AppendChild(node);
                    }
                }
            }

            // The particle size list is written only for solid streams, in full with no trimming.
            if(m_bSolid && m_psd != null)
            {
                var node = doc.CreateElement("psd", ns);
                String svalue = "";
                for(int i = 0; i < m_psd.Length; i++)
                {
                    svalue += m_psd[i].ToString(CultureInfo.InvariantCulture.NumberFormat) + " ";
                }
                node.InnerText = svalue;
                m_node.AppendChild(node);
            }

            if(m_texts != null)
            {
                foreach(var text in m_texts)
                {
                    // Each attached text produces its own element through its GenXml, using the
                    // same coordinate mode.
                    var tnode = text.GenXml(doc, ns, env, bDeviceCoordinate);
                    m_node.AppendChild(tnode);
                }
            }

            if(!(this is Edge))
            {
                // Streams other than Edge also carry three tooltip strings, produced by
                // ToolTipText with modes 0, 1 and 2.
                m_node.AppendChild(CreateTextNode(doc, ns, "flowtext", ToolTipText(null, 0)));
                m_node.AppendChild(CreateTextNode(doc, ns, "temptext", ToolTipText(null, 1)));
                m_node.AppendChild(CreateTextNode(doc, ns, "prestext", ToolTipText(null, 2)));
            }

            return m_node;
        }

        /// <summary>
        /// Writes the block name and icon port name of a source or sink connection. The offset and
        /// direction attributes are added only when the connection has a non-zero offset.
        /// </summary>
        private void GenBlockElement(XmlDocument doc, XmlNode node, StrConn conn)
        {
            AddAttribute(doc, node, "name", conn.m_BlockName);
            AddAttribute(doc, node, "port", conn.Port.IconPortName);
            if (conn.m_x != 0 || conn.m_y != 0)
            {
                AddAttribute(doc, node, "xoffset", conn.m_x.ToString(CultureInfo.InvariantCulture.NumberFormat));
                AddAttribute(doc, node, "yoffset", conn.m_y.ToString(CultureInfo.InvariantCulture.NumberFormat));
                AddAttribute(doc, node, "direction", conn.m_portdirection.ToString());
            }
        }

        /// <summary>
        /// Port slots 2 and 3 get a Connection element only when they exist and have a non-zero
        /// offset. Slots 0 and 1 are handled by GenBlockElement instead.
        /// </summary>
        private void GenConnectionElement(XmlDocument doc, string ns)
        {
            for (int i = 2; i < 4; i++)
            {
                if (m_pPort[i] != null)
                {
                    if (m_pPort[i].m_x != 0 || m_pPort[i].m_y != 0)
                    {
                        var node = doc.CreateElement("Connection", ns);
                        AddAttribute(doc, node, "index", i.ToString());
                        AddAttribute(doc, node, "xoffset", m_pPort[i].m_x.ToString(CultureInfo.InvariantCulture.NumberFormat));
                        AddAttribute(doc, node, "yoffset", m_pPort[i].m_y.ToString(CultureInfo.InvariantCulture.NumberFormat));
                        AddAttribute(doc, node, "direction", m_pPort[i].m_portdirection.ToString());
                        m_node.AppendChild(node);
                    }
                }
            }
        }

        /// <summary>
        /// Draws every Vector of the given leg with a null Graphics and grows m_region by each
        /// non-empty vector region. m_region is not cleared here, so the union adds to whatever it
        /// held before.
        /// </summary>
        private void DrawLeg0(Pfsenv env, int index)
        {
            // x0/y0 are passed by ref to each Vector.Draw, so they carry state from one vector to
            // the next, starting from -10000.
            int x0 = -10000, y0 = -10000;

            foreach (var vec in m_Route[index])
            {
                vec.Draw(null, env, ref x0, ref y0);
                // When m_region is empty, the vector's region is taken as it is, even if that
                // region is also empty.
                if (m_region.IsEmpty)
                {
                    m_region = vec.Region;
                }
                else
                {
                    if(!vec.Region.IsEmpty)
                        m_region = System.Drawing.Rectangle.Union(m_region, vec.Region);
                }
            }
        }

        /// <summary>
        /// Recomputes the label box of each leg at its device label point (base plus offset).
        /// Nothing happens when labels are hidden.
        /// </summary>
        public void DrawLabelBox(System.Drawing.Graphics g, Pfsenv env)
        {
            if (!env.IsLabelVisible()) return;
            for (int i = 0; i < 3; i++)
            {
                // Leg 0 is always processed, even with no points; legs 1 and 2 only when they have
                // points.
                if (i != 0 && m_Route[i].Count == 0)
                {
                    continue;
                }
                env.WcToDvc(m_bx[i] + m_labx[i], m_by[i] + m_laby[i], out var cx, out var cy);
                LabelBox(g, i, env, cx, cy);
            }
        }

        /// <summary>
        /// Sets m_labelBox[index] to a box centred on (cx, cy). Nothing is stored when the stream
        /// has no ID.
        /// </summary>
        private void LabelBox(System.Drawing.Graphics g, int index, Pfsenv env, int cx, int cy)
        {
            float width, height;
            if (m_ID == null) return;
            // Without a Graphics object the box size is estimated: 8 pixels per character plus 4
            // wide, 15 high. For a 5-character ID the box is 44 by 15, so height is 15/3.5 ≈ 4.29
            // and width is 22 - 4.29 ≈ 17.7. The box then becomes X = cx-21, 42 wide and 15 high,
            // centred on (cx, cy).
            if (g == null)
            {
                // The estimate is made only while no width is set. After that the stored box is
                // fed back in and reproduces itself: 42 by 15 gives height 4.29 and width 16.71,
                // which again yields 42 by 15.
                if (m_labelBox[index].Width == 0)
                {
                    m_labelBox[index].Width = m_ID.Length * 8 + 4;
                    m_labelBox[index].Height = 15;
                }
                height = m_labelBox[index].Height / 3.5f;
                width = m_labelBox[index].Width / 2f - height;
            }
            else
            {
                // The display name, when present, is what gets measured. This differs from the
                // estimate above, which counts characters of m_ID.
                string sname = (m_DisplayName != null) ? m_DisplayName : m_ID;

                System.Drawing.SizeF stringSize = g.MeasureString(sname, env.m_curFont);
                width = stringSize.Width /2;
                height = stringSize.Height /3;
            }

            // The cast happens before the doubling. For a measured 60 by 18 string, width is 30
            // and height is 6, giving X = cx-36, Y = cy-10 (10.8 truncated), width 72 and height
            // 21.
            m_labelBox[index].X = cx - (int)(width + height);
            m_labelBox[index].Y = cy - (int)(height * 1.8f);
            m_labelBox[index].Width = (int)(width + height) * 2;
            m_labelBox[index].Height = (int)(height * 3.6f);
        }

        /// <summary>
        /// Places the leg's label at the midpoint of its route length. For a non-terminal stream,
        /// the base point itself moves there; for a terminal stream, the base goes to the terminal
        /// end and the label offset points to the midpoint.
        /// </summary>
        public virtual void DefaultLabelLoc(Pfsenv env, int index)
        {
            float fx = 0;
            float fy = 0;
            float leng = 0;
            char pos = ' ';

            // Pass 0 sums the length of the whole leg. leng then becomes half of it, and pass 1
            // stops at the first segment where the running length exceeds that half.
            for (int j = 0; j < 2; j++)
            {
                float dist = 0;
                float lastx = 0, lasty = 0;

                foreach (var vec in m_Route[index])
                {
                    bool yequal, xequal;
                    yequal = xequal = false;

                    // The first point only seeds lastx/lasty. The comparison is against
                    // m_Route[index][0], so a repeated first vector inside the route would also be
                    // skipped.
                    if (vec == m_Route[index][0])
                    {
                        lastx = vec.m_X;
                        lasty = vec.m_Y;
                        continue;
                    }

                    // Exactly one flag is set per segment. yequal marks matching X values (a
                    // vertical segment, measured by |dY|), and xequal covers every other segment,
                    // measured by |dX| only.
                    if (yequal = Math.Abs(vec.m_X - lastx) < 1e-7)
                        dist += Math.Abs(vec.m_Y - lasty);
                    else if (xequal = Math.Abs(vec.m_X - lastx) >= 1e-7)
                        dist += Math.Abs(vec.m_X - lastx);

                    // Example: points (0,0), (10,0), (10,4) give a total of 14 and leng 7. The
                    // first segment reaches 10 > 7, so pos is 'r' and the label goes to (5,0).
                    if ((j == 1) && (dist > leng))
                    {
                        if (yequal)
                        {
                            pos = (vec.m_Y < lasty) ? 'd' : 'u';
                            fx = lastx;
                            fy = (vec.m_Y + lasty) * 0.5f;
                        }
                        else if (xequal)
                        {
                            pos = (vec.m_X < lastx) ? 'l' : 'r';
                            fy = lasty;
                            fx = (vec.m_X + lastx) * 0.5f;
                        }
                        break;
                    }
                    lastx = vec.m_X;
                    lasty = vec.m_Y;
                }
                // If no segment passes the half length in pass 1 (a single point, or zero length),
                // fx/fy stay 0 and pos stays ' '.
                leng = dist * 0.5f;
            }

            // A non-terminal stream puts its base point at the midpoint and clears the offset.
            if (m_nTerminal == 0)
            {
                m_bx[index] = fx;
                m_by[index] = fy;
                m_labx[index] = 0;
                m_laby[index] = 0;

                // The icon modifier follows the segment direction: 'u' gives 3, 'd' gives 4, 'l'
                // gives 5, and 'r' or no direction gives 0. GetIconSize is then rerun for that
                // modifier.
                if (m_icon != null)
                {
                    if (pos == 'u')
                        m_modifier = 3;
                    else if (pos == 'd')
                        m_modifier = 4;
                    else if (pos == 'l')
                        m_modifier = 5;
                    else
                        m_modifier = 0;

                    GetIconSize();
                }
            }
            else
            {
                // The terminal end is the first point for an IN terminal and the last point
                // otherwise, so the leg must have points here.
                Vector vec;
                if (m_nTerminal == (int)StreamTerminal.IN) vec = m_Route[index][0];
                else vec = m_Route[index][m_Route[index].Count - 1];
                m_bx[index] = vec.m_X;
                m_by[index] = vec.m_Y;
                // For a Hysys block the existing label offset is left as it is, and only the base
                // moves.
                if (!m_bHysysBlock)
                {
                    m_labx[index] = fx - m_bx[index];
                    m_laby[index] = fy - m_by[index];
                }
            }
        }

        /// <summary>
        /// Snaps the current leg's base point, and then its label point, back onto the route after
        /// the route has changed.
        /// </summary>
        public virtual void FixLabelLoc(Pfsenv env)
        {
            int cx, cy;

            env.WcToDvc(m_bx[m_nIndex], m_by[m_nIndex], out cx, out cy);

            float dcx = 0, dcy = 0;
            int dist;

            // The base point is snapped first, so the label point computed next moves with the new
            // base.
            if (GetLocationOnStream(cx, cy, ref dcx, ref dcy, out dist))
            {
                m_bx[m_nIndex] = dcx;
                m_by[m_nIndex] = dcy;

                if (m_icon != null)
                {
                    env.WcToDvc(m_bx[m_nIndex], m_by[m_nIndex], out cx, out cy);
                    char dx, dy;
                    int m = GetOrientation(ref cx, ref cy, out dx, out dy, 1);
                    if (m != m_modifier)
                    {
                        m_modifier = m;
                        GetIconSize();
                    }
                }
            }

            // The label position is re-read from the updated base plus the old offset, and the
            // snapped result is stored back as an offset relative to the base.
            env.WcToDvc(m_bx[m_nIndex] + m_labx[m_nIndex], m_by[m_nIndex] + m_laby[m_nIndex], out cx, out cy);

            dcx = 0; dcy = 0;
            if (GetLocationOnStream(cx, cy, ref dcx, ref dcy, out dist))
            {
                m_labx[m_nIndex] = dcx - m_bx[m_nIndex];
                m_laby[m_nIndex] = dcy - m_by[m_nIndex];
            }
            else
            {
                // If the label point lies beside no straight segment, the whole base and label
                // placement is reset to the midpoint default.
                DefaultLabelLoc(env, m_nIndex);
            }
        }

        /// <summary>
        /// Moves the base location of every attached text by the same world delta. Nothing happens
        /// when there are no texts.
        /// </summary>
        public void ShiftTextLoc(float dx, float dy)
        {
            if (m_texts == null) return;
            foreach (var text in m_texts)
            {
                text.ShiftBaseLocation(dx, dy);
            }
        }

        /// <summary>
        /// Re-places the attached texts against leg 0's label point or the stream, then snaps the
        /// attachment point of the current leg onto the route.
        /// </summary>
        public void FixAttachmentLoc(Pfsenv env, bool shiftOnly, bool noLocChange = false, bool fromhistory = false)
        {
            if(m_texts != null)
            {
                // Texts are left alone for an Edge when the call comes from history.
                if(!fromhistory || !(this is Edge))
                {
                    foreach(var text in m_texts)
                    {
                        // For a KBaseFlowsheet parent, only Diamond texts move during the initial
                        // load. Outside the initial load, noLocChange skips every text.
                        if(m_parent.KBaseFlowsheet)
                        {
                            if(m_parent.m_initialLoad)
                            {
                                if(!text.Diamond)
                                    continue;
                            }
                            else if(noLocChange)
                                continue;
                        }

                        // shiftOnly moves the text's base to leg 0's label point (base plus
                        // offset) instead of snapping it.
                        if(shiftOnly)
                            text.ChangeBaseLocation(m_bx[0] + m_labx[0], m_by[0] + m_laby[0], -1);
                        else
                        {
                            text.GetLocation(out var xd, out var yd);
                            float dx = (float)xd;
                            float dy = (float)yd;

                            env.WcToDvc(dx, dy, out var cx, out var cy);
                            // The text is snapped onto this stream or its split parts. If that
                            // fails, it falls back to leg 0's label point, unless noLocChange
                            // holds and the text is not a Diamond.
                            if(GetLocationOnSuperStream(cx, cy, ref dx, ref dy))
                                text.SetLocation(m_parent, dx, dy, true);
                            else if(!noLocChange || text.Diamond)
                                text.ChangeLocation(env, m_bx[0] + m_labx[0], m_by[0] + m_laby[0], 0, 0);
                        }
                    }
                }
            }

            // A NaN x marks that there is no attachment point. When the point cannot be snapped,
            // it stays where it is.
            if (float.IsNaN(m_attachx[m_nIndex])) return;

            env.WcToDvc(m_attachx[m_nIndex], m_attachy[m_nIndex], out var acx, out var acy);

            float dax = 0, day = 0;
            if (GetLocationOnStream(acx, acy, ref dax, ref day, out _))
            {
                m_attachx[m_nIndex] = dax;
                m_attachy[m_nIndex] = day;
            }

        }

        /// <summary>
        /// Finds the point on the current leg nearest to device point (ix, iy), searching only
        /// horizontal and vertical segments that span it. The result is returned in world
        /// coordinates. It returns false, leaving fx/fy untouched and distance at 10000, when no
        /// such segment is closer than 10000.
        /// </summary>
        public bool GetLocationOnStream(int ix, int iy, ref float fx, ref float fy, out int distance)
        {
            const int MAX_DISTANCE_FROM_STREAM = 10000;
            var minDist = MAX_DISTANCE_FROM_STREAM;

            float x = 0.0f;
            float y = 0.0f;

            int x2;
            int y2;
            int lastx = 0;
            int lasty = 0;
            float lastx2 = 0.0f;
            float lasty2 = 0.0f;
            Vector lastvec = null;

            foreach (var vec in m_Route[m_nIndex])
            {
                x2 = vec.m_nX;
                y2 = vec.m_nY;

                if (lastvec != null)
                {
                    // Segments of zero device length are skipped, and so are diagonal ones:
                    // neither branch below matches them.
                    if (lastvec.m_nY != vec.m_nY || lastvec.m_nX != vec.m_nX)
                    {
                        if (lastvec.m_nY == vec.m_nY)
                        {
                            // A product of zero or less means ix lies between the segment ends,
                            // ends included.
                            if ((ix - x2) * (ix - lastx) <= 0.0D)
                            {
                                // The comparison is strict, so on a tie the earlier segment wins.
                                if (Math.Abs(y2 - iy) < minDist)
                                {
                                    minDist = Math.Abs(y2 - iy);
                                    if (lastx == x2)
                                        x = vec.m_X;
                                    else
                                        x = (float)(ix - x2) / (lastx - x2) * (lastx2 - vec.m_X) + vec.m_X;

                                    y = vec.m_Y;
                                }
                            }
                        }
                        else
                        {
                            if (lastvec.m_nX == vec.m_nX)
                            {
                                if ((iy - y2) * (iy - lasty) <= 0.0D)
                                {
                                    if (Math.Abs(x2 - ix) < minDist)
                                    {
                                        minDist = Math.Abs(x2 - ix);
                                        x = vec.m_X;
                                        if (lasty == y2)
                                            y = vec.m_Y;
                                        else
                                            y = (float)(iy - y2) / (lasty - y2) * (lasty2 - vec.m_Y) + vec.m_Y;
                                    }
                                }
                            }
                        }
                    }
                }
                lastx = x2;
                lasty = y2;
                lastx2 = vec.m_X;
                lasty2 = vec.m_Y;
                lastvec = vec;
            }
            if (minDist < MAX_DISTANCE_FROM_STREAM)
            {
                fx = x;
                fy = y;
                distance = minDist;
                return true;
            }
            distance = minDist;
            return false;
        }

        /// <summary>
        /// The search always starts from the root stream, since any split part defers to its
        /// m_baseStream. It then checks the root's own current leg and each split stream, and keeps
        /// the nearest result.
        /// </summary>
        public bool GetLocationOnSuperStream(int ix, int iy, ref float fx, ref float fy)
        {
            if (m_baseStream != null)
            {
                return m_baseStream.GetLocationOnSuperStream(ix, iy, ref fx, ref fy);
            }
            bool found = GetLocationOnStream(ix, iy, ref fx, ref fy, out var dist);

            if (m_splitStreams != null)
            {
                foreach (var stream in m_splitStreams)
                {
                    float dfx = 0f, dfy = 0f;
                    // A failed search reports distance 10000, which is never below dist, so only
                    // successful hits can replace fx/fy.
                    if (stream.GetLocationOnStream(ix, iy, ref dfx, ref dfy, out var d))
                        found = true;
                    if (d < dist)
                    {
                        dist = d;
                        fx = dfx;
                        fy = dfy;
                    }
                }
            }

            // A hit farther than 60 device units is rejected, but fx/fy may already hold that hit.
            if (dist > 60)
                return false;
            else
                return found;
        }

        /// <summary>
        /// Moves one end of leg 0, and the matching end of the joined leg if that leg has points,
        /// to world point (x, y) with a lower-cased port attribute. Leg 0 must have points.
        /// </summary>
        public void MoveStreamEnd(int side, float x, float y, char attrib)
        {
            Vector vecr, vecf;
            vecr = vecf = null;
            // Side 0 moves the last point of leg 0 together with the last point of leg 1. Any
            // other side moves the first point of leg 0 together with the first point of leg 2.
            // m_RerouteIndex is set only when the joined leg exists.
            if (side == 0)
            {
                vecr = m_Route[0][m_Route[0].Count - 1];
                if (m_Route[1].Count > 0)
                {
                    vecf = m_Route[1][m_Route[1].Count - 1];
                    m_RerouteIndex = 1;
                }
            }
            else
            {
                vecr = m_Route[0][0];
                if (m_Route[2].Count > 0)
                {
                    vecf = m_Route[2][0];
                    m_RerouteIndex = 2;
                }
            }

            vecr.m_X = x;
            vecr.m_Y = y;

            // The cached device coordinates are refreshed at once because GetLocationOnStream and
            // GenXml read them.
            vecr.ToDvc(m_parent.Env);
            if (vecf != null)
            {
                vecf.m_X = x;
                vecf.m_Y = y;
                vecf.ToDvc(m_parent.Env);
            }
            // For example, 'R' is stored as 'r', so the same attribute always compares equal
            // regardless of case.
            attrib = char.ToLower(attrib);

            if (vecr.m_cPortAttrib != attrib)
            {
                vecr.m_cPortAttrib = attrib;
            }
            if ((vecf != null) && (vecf.m_cPortAttrib != attrib))
            {
                vecf.m_cPortAttrib = attrib;
            }
        }

        /// <summary>
        /// Appends a copy of every leg-0 point to the current leg, then moves that leg's base to
        /// one of its ends. The offset is set so that the label still sits on leg 0's base point.
        /// </summary>
        private void InitializeBoundaryStream()
        {
            foreach (var v in m_Route[0])
            {
                var nv = new Vector(v);
                m_Route[m_nIndex].Add(nv);
            }
            Vector vec;

            // Leg 1 uses its first point and any other leg its last point.
            if (m_nIndex == 1)
                vec = m_Route[m_nIndex][0];
            else
                vec = m_Route[m_nIndex][m_Route[m_nIndex].Count - 1];

            vec.m_cAttrib = 'r';
            // Example: with leg-0 base x 5 and end x 12, labx becomes -7 and bx becomes 12, so bx
            // + labx is still 5.
            m_labx[m_nIndex] = m_bx[0] - vec.m_X;
            m_laby[m_nIndex] = m_by[0] - vec.m_Y;
            m_bx[m_nIndex] = vec.m_X;
            m_by[m_nIndex] = vec.m_Y;
        }

        /// <summary>
        /// Computes the world bounding box of the current leg, its icon, terminal boxes and, unless
        /// withoutlabel is set, its label and texts. It returns false for invisible streams and
        /// also when none of the base point, icon or route points contributed.
        /// </summary>
        internal override bool GetField(Pfsenv env, ref float xl, ref float yt, ref float xr, ref float yb, bool withoutlabel = false)
        {
            if (!IsVisible(env))
                return false;

            bool valid = false;
            // The bounds start inverted so that the first point sets them. yt tracks the largest Y
            // and yb the smallest.
            xl = 1.0E+30f;
            xr = -1.0E+30f;
            yt = -1.0E+30f;
            yb = 1.0E+30f;

            // A non-Hysys stream with an empty current leg is bounded by its base point alone.
            if (m_Route[m_nIndex].Count == 0 || (m_bHysysBlock && m_nStrClass != (int)StreamClass.INFORMATION))
            {
                if (!m_bHysysBlock) 
                {
                    valid = true;
                    xl = m_bx[m_nIndex];
                    xr = m_bx[m_nIndex];
                    yb = m_by[m_nIndex];
                    yt = m_by[m_nIndex];
                }
            }
            if (m_icon != null)
            {
                valid = true;
                base.GetField(env, ref xl, ref yt, ref xr, ref yb);
            }

            foreach (var vec in m_Route[m_nIndex])
            {
                valid = true;
                if (vec.m_X < xl)
                {
                    xl = vec.m_X;
                }
                if (vec.m_X > xr)
                {
                    xr = vec.m_X;
                }
                if (vec.m_Y > yt)
                {
                    yt = vec.m_Y;
                }
                if (vec.m_Y < yb)
                {
                    yb = vec.m_Y;
                }
            }

            // Terminal boxes count only for terminal streams or legs other than 0, and empty boxes
            // are skipped.
            if (m_nTerminal != 0 || m_nIndex != 0)
            {
                for (int i = 0; i < 2; i++)
                {
                    if (!m_TerminalBox[i].IsEmpty)
                    {
                        env.CheckBound(m_TerminalBox[i], ref xl, ref yt, ref xr, ref yb);
                    }
                }
            }

            // Labels and texts widen the box but do not set valid on their own.
            if (!withoutlabel)
            {
                GetLabelField(ref xl, ref yt, ref xr, ref yb);
                if (m_texts != null)
                {
                    foreach (var text in m_texts)
                    {
                        text.GetField(env, ref xl, ref yt, ref xr, ref yb);
                    }
                }
            }
            return valid;
        }
    }
}
