/*
 * Builds a flowsheet's objects (blocks, streams, edges, groups, texts, drawings and
 * sub-flowsheets) from one of several sources and then keeps them in step with a live XML
 * document. LoadXml, LoadKBaseXml, LoadABEXml and LoadHysysPfdFromAdb each walk their source,
 * create objects into m_objects (or m_drawing, m_subflowsheets or m_PID), and then connect ports
 * and compute sizes. LoadKBaseXml also subscribes OwnerDocument_NodeChanged and
 * OwnerDocument_NodeRemoved to the document. From then on, edits to the XML record undo paths in
 * m_execHistory while m_externalExecution or m_groupDelete is set, and update group membership,
 * descriptions and display names through ChangeGroup and CreateGroup.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Globalization;

namespace pfslib
{
    // Handler for ADB notifications
    public partial class Flowsheet : BaseObj
    {
        /// <summary>
        /// Loads the Acs flowsheet in three passes over blocks, streams and annotations, then
        /// recurses into sub-flowsheets. Each object is paired with its Acs record in m_acsRequest
        /// and added to m_objects. When bFromAdb is true, data is read from the Acs records and
        /// root is never touched, so null is accepted. Otherwise each block, stream and child
        /// flowsheet is found in root by its name. m_acsFlowsheet and m_acsRequest must already be
        /// set.
        /// </summary>
        private void LoadHysysPfdFromAdb(XmlNode root, bool bFromAdb)
        {
            // The three arrays are read once here and indexed by position with ValueAtLocation in
            // the loops below.
            AspenTech.Adb.Acs.ReferenceArray<string, AspenTech.Adb.Acs.AcsBlock> acsBlocks = m_acsFlowsheet.Blocks;
            AspenTech.Adb.Acs.ReferenceArray<string, AspenTech.Adb.Acs.AcsStream> acsStreams = m_acsFlowsheet.Streams;
            AspenTech.Adb.Acs.ReferenceArray<string, AspenTech.Adb.Acs.AcsAnnotation> acsAnnotations = m_acsFlowsheet.Annotations;

            for (int i = 0; i < acsBlocks.Length; i++)
            {
                // block
                AspenTech.Adb.Acs.AcsBlock acsBlock = acsBlocks.ValueAtLocation(i);
                // Blocks are built without an owner flowsheet here; the flowsheet is handed over
                // later through the LoadHysys calls.
                Block block = new Block(false, null, false);
                // Registration comes before loading, so the Acs block is already paired with its
                // Block while LoadHysysFromAdb or LoadHysys2 runs.
                m_acsRequest.AddNotify(acsBlock, block);
                m_objects.Add(block);
                block.AcsBlock = acsBlock;
                if (bFromAdb)
                {
                    block.LoadHysysFromAdb(this, acsBlock.PfsBlock);
                }
                else
                {
                    string strBlockID = acsBlock.ID;
                    // The XML child is matched by its name element equalling the Acs ID; if none
                    // matches, SelectSingleNode yields null, and that null is passed on to
                    // LoadHysys2.
                    System.Xml.XmlNode xmlBlock = root.SelectSingleNode("Block[name='" + strBlockID + "']");
                    // A block without a Record gets null instead of its PfsBlock, so PfsBlock is
                    // only read when a record exists.
                    block.LoadHysys2(xmlBlock, this, (acsBlock.Record == null) ? null : acsBlock.PfsBlock);
                }
            }
            for (int i = 0; i < acsStreams.Length; i++)
            {
                // stream
                AspenTech.Adb.Acs.AcsStream acsStream = acsStreams.ValueAtLocation(i);
                // Unlike blocks, streams receive this flowsheet's m_bHysysFlowsheet flag at
                // construction.
                Stream stream = new Stream(m_bHysysFlowsheet, this);
                m_acsRequest.AddNotify(acsStream, stream);
                m_objects.Add(stream);
                stream.AcsStream = acsStream;
                if (bFromAdb)
                {
                    stream.LoadHysysFromAdb(this, stream.AcsStream.PfsStream);
                }
                else
                {
                    string strStreamID = acsStream.ID;
                    System.Xml.XmlNode xmlStream = root.SelectSingleNode("Stream[name='" + strStreamID + "']");
                    // Streams pass PfsStream with no Record check, unlike the block branch above.
                    stream.LoadHysys2(xmlStream, this, stream.AcsStream.PfsStream);
                }
            }

            // Annotation
            for (int i = 0; i < acsAnnotations.Length; i++)
            {
                AspenTech.Adb.Acs.AcsAnnotation acsAnnotation = acsAnnotations.ValueAtLocation(i);
                // Annotations load through LoadAds in both modes; root plays no part in this pass.
                Annotation annotation = new Annotation(false, this);
                m_acsRequest.AddNotify(acsAnnotation, annotation);
                m_objects.Add(annotation);
                annotation.AcsAnnotation = acsAnnotation;
                // LoadAds runs after the AcsAnnotation is assigned, which it reads from.
                annotation.LoadAds(this);
            }

            // Subflowsheet
            for (int i = 0; i < acsBlocks.Length; i++)
            {
                AspenTech.Adb.Acs.AcsBlock acsBlock = acsBlocks.ValueAtLocation(i);
                // Only the first sub-flowsheet of a block is loaded; blocks with none are skipped.
                if (acsBlock.SubFlowsheets.Length <= 0) continue;
                AspenTech.Adb.Acs.AcsFlowsheet acsChild = acsBlock.SubFlowsheets.ValueAtLocation(0);
                Flowsheet flowsheet = new Flowsheet();
                m_acsRequest.AddNotify(acsChild, flowsheet);
                string name = acsChild.FlowsheetName;
                flowsheet.SetName(name, this);
                // The child records the owning block's ID, which ties it back to the block that
                // contains it.
                flowsheet.SetOwner(acsBlock.ID, this);
                flowsheet.AdbTop = m_adbtop;
                flowsheet.AcsFlowsheet = acsChild;
                if (bFromAdb)
                {
                    // The child gets default units and the component list from the shared top
                    // record before its own recursive load, which then runs with a null root.
                    AspenTech.Adb.Acs.AcsTopRecord acsTop = new AspenTech.Adb.Acs.AcsTopRecord(m_adbtop);
                    flowsheet.LoadDefaultUnits(acsTop.Case);
                    flowsheet.LoadComponents(acsTop.ComponentList);
                    flowsheet.LoadHysysPfdFromAdb(null, true);
                }
                else
                {
                    // In XML mode the child flowsheet's element is found by FlowSheet name and
                    // passed down as the new root for the recursion.
                    System.Xml.XmlNode xmlFlowsheet = root.SelectSingleNode("FlowSheet[name='" + name + "']");
                    flowsheet.LoadHysysPfdFromAdb(xmlFlowsheet, false);
                }
                m_subflowsheets.Add(flowsheet);
                // The child is sized to this flowsheet's environment width and height only after
                // it has finished loading.
                flowsheet.Resize(m_Env.m_width, m_Env.m_height);
            }
            // Ports are connected once every object on this level exists. Results are calculated
            // only on the flowsheet named MAIN; children skip CalcResult.
            ConnectPorts();
            if (m_name == "MAIN")
                CalcResult(0);
            CalcSize();
        }

        /// <summary>
        /// Prepares a KBase document for loading. If the document is empty it is filled from an
        /// embedded default, then a Size element holding the current viewport is prepended and
        /// LoadKBaseXml runs on the root.
        /// </summary>
        public void InitializeKBaseXml(XmlDocument doc)
        {
            m_kbase = true;
            ZoomView(3);

            // initialize xml data in case empty
            if (doc.DocumentElement == null)
            {
                // The default content comes from the pfslib.EEDefault.xml manifest resource of
                // this assembly.
                System.IO.Stream st = System.Reflection.Assembly.GetAssembly(typeof(Flowsheet)).GetManifestResourceStream("pfslib.EEDefault.xml");
                StreamReader sr = new StreamReader(st);
                doc.LoadXml(sr.ReadToEnd());
            }

            XmlNode xmlroot = doc.DocumentElement;

            float left, right;
            float top, bottom;
            // The fifth out value from GetViewport is discarded; only the four edges go into Size.
            m_Env.GetViewport(out left, out top, out right, out bottom, out _);

            XmlElement xmlSize = doc.CreateElement("Size");
            // The invariant culture keeps a period as the decimal mark, so 12.5 is written as
            // "12.5" whatever the machine locale is.
            AddAttribute(doc, xmlSize, "left", left.ToString(CultureInfo.InvariantCulture.NumberFormat), null);
            AddAttribute(doc, xmlSize, "top", top.ToString(CultureInfo.InvariantCulture.NumberFormat), null);
            AddAttribute(doc, xmlSize, "right", right.ToString(CultureInfo.InvariantCulture.NumberFormat), null);
            AddAttribute(doc, xmlSize, "bottom", bottom.ToString(CultureInfo.InvariantCulture.NumberFormat), null);
            // When the root has no children, FirstChild is null and InsertBefore appends, so Size
            // still ends up as the root's only child. LoadKBaseXml itself skips Size children.
            xmlroot.InsertBefore(xmlSize, xmlroot.FirstChild);

            LoadKBaseXml(doc.DocumentElement);
        }

        /// <summary>
        /// Stores the KBase root and subscribes to the document's change events. It clears undo and
        /// redo, then builds objects from each child by element name and, for Object elements, by
        /// xsi:type. Children are handled in document order, so a View element's scale only affects
        /// Node objects that come after it.
        /// </summary>
        public void LoadKBaseXml(XmlNode root)
        {
            // The flag is set here and is not cleared anywhere in this method.
            m_initialLoad = true;

            m_kbaseroot = root;

            // The manager is built on the owner document's name table and registers the xsi prefix
            // for later namespace-aware queries.
            m_kbasensmgr = new XmlNamespaceManager(root.OwnerDocument.NameTable);
            m_kbasensmgr.AddNamespace("xsi", "http://www.w3.org/2000/10/XMLSchema-instance");

            // NodeInserted shares the NodeChanged handler. These subscriptions are in place before
            // the child loop below, so the implementer rewrite in the View case already reaches
            // OwnerDocument_NodeChanged.
            root.OwnerDocument.NodeChanged += new XmlNodeChangedEventHandler(OwnerDocument_NodeChanged);
            root.OwnerDocument.NodeInserted += new XmlNodeChangedEventHandler(OwnerDocument_NodeChanged);
            root.OwnerDocument.NodeRemoved += new XmlNodeChangedEventHandler(OwnerDocument_NodeRemoved);

            // This is the same IconType value that LoadXml fires for a document flagged KBase.
            FireEvent("IconType", "3");
            FireEvent("History", "UndoClear");
            FireEvent("History", "RedoClear");

            m_kbase = true;
            foreach (XmlNode node in root.ChildNodes)
            {
                switch (node.Name)
                {
                    case "Size":
                        break;
                    case "View":
                        // An implementer attribute with any other value is overwritten with
                        // PIDEditorV1; a View without one is left alone.
                        if (node.Attributes["implementer"] != null)
                            if (node.Attributes["implementer"].Value != "PIDEditorV1")
                                node.Attributes["implementer"].Value = "PIDEditorV1";
                        // The scale attribute is searched relative to the View element, and when
                        // found it is parsed with the invariant culture into
                        // Env.m_kbase_scalefactor, which LoadNodeXml later passes to each block.
                        XmlNode scale = node.SelectSingleNode("Viewport/Size/@scale");
                        if (scale != null)
                        {
                            Env.m_kbase_scalefactor = double.Parse(scale.InnerText, CultureInfo.InvariantCulture.NumberFormat);
                        }
                        break;
                    case "Object":
                        // objID stays null when the attribute is absent. The Text branch calls
                        // StartsWith on it, so Text objects need an objID.
                        string objID = null;
                        if (node.Attributes["objID"] != null)
                            objID = node.Attributes["objID"].Value;
                        // Objects without an xsi:type attribute are ignored. Any type not listed
                        // below is handed to m_drawing together with its type string.
                        if (node.Attributes["xsi:type"] != null)
                        {
                            string type = node.Attributes["xsi:type"].Value;
                            if (type == "Node")
                            {
                                LoadNodeXml(objID, node);
                            }
                            else if (type == "Edge")
                            {
                                LoadEdgeXml(objID, node);
                            }
                            else if (type == "GroupType")
                            {
                                // GroupType objects must carry both groupType and objID. Passing
                                // the node makes CreateGroup load from this XML, and only Pipeline
                                // and Loop produce a group.
                                string grouptype = node.Attributes["groupType"].Value;
                                string id = node.Attributes["objID"].Value;
                                CreateGroup(grouptype, id, node, false);
                            }
                            else if (type == "Text")
                            {
                                // The text index is the larger of the drawing's counter and the
                                // number after Text in objID, and the counter is raised to match.
                                // With a counter of 4, "Text7" gives index 7 and counter 7, while
                                // "Text2" gives index 4. The suffix must be an integer for
                                // int.Parse.
                                int idx = m_drawing.TextCounter;
                                if (objID.StartsWith("Text"))
                                {
                                    int tmpidx = int.Parse(objID.Substring(4));
                                    if (tmpidx > idx)
                                    {
                                        m_drawing.TextCounter = tmpidx;
                                        idx = tmpidx;
                                    }
                                }
                                Text text = new Text(idx);
                                m_drawing.AddText(text);
                                text.LoadKBaseXml(node);
                            }
                            else if (type == "Cloud")
                            {
                                // Clouds need an integer index attribute; their inner XML is
                                // passed as PolyCurve data before the node's own attributes are
                                // loaded.
                                int idx = int.Parse(node.Attributes["index"].Value);
                                string data = node.InnerXml;
                                Cloud cloud = new Cloud(idx, "PolyCurve", data, this);
                                m_drawing.AddElement(cloud);
                                cloud.LoadKBaseXml(node);
                            }
                            else if (type == "Arrow")
                            {
                                // Arrows follow the same pattern as clouds but with Line data.
                                int idx = int.Parse(node.Attributes["index"].Value);
                                string data = node.InnerXml;
                                Arrow arrow = new Arrow(idx, "Line", data, this);
                                m_drawing.AddElement(arrow);
                                arrow.LoadKBaseXml(node);
                            }
                            else
                                m_drawing.LoadKBaseXml(node, type);
                        }
                        break;
                }
            }
            // Ports are connected only after all objects are loaded, and only then are blocks and
            // streams of m_objects placed into their groups, because IntoGroup needs the group
            // objects to exist.
            ConnectKBasePorts();
            foreach (Pfsobj obj in m_objects)
            {
                if (obj.m_class == BaseObj.OBJCLASS_BLOCK || obj.m_class == Pfsobj.STREAM)
                {
                    ((Block)obj).IntoGroup(this, false);
                }
            }
            CalcSize();
            // Stream ports are processed and recalculated after CalcSize, and the view is zoomed
            // last so it fits the final extent.
            ProcessStreamPorts();

            RecalcStreamPorts();
            ZoomView(3);
        }

        /// <summary>
        /// Loads an ABE document. The root's Type attribute must exist. PPID documents are handed
        /// entirely to a new PID object and the method returns; anything else becomes ABEBlock and
        /// ABEStream objects from Equipment and Stream children. Labels and unknown children are
        /// ignored.
        /// </summary>
        public void LoadABEXml(XmlNode root)
        {
            m_abe = true;
            if (root.Attributes["Type"].Value == "PPID")
            {
                FireEvent("PIDOpened", "1");
                FireEvent("IconType", "5");
                m_PID = new PID(this, false);
                m_PID.LoadABEXml(root);
                // For PPID, the view is zoomed to full before RecalcObjects, and no port
                // connection or sizing runs on that path.
                m_Env.ZoomFull();
                RecalcObjects();
                return;
            }
            else
                FireEvent("IconType", "4");

            foreach (XmlNode node in root.ChildNodes)
            {
                switch (node.Name)
                {
                    case "Equipment":
                        // Each object is added to m_objects before it loads, so it is already in
                        // the list while LoadABEXml runs.
                        ABEBlock block = new ABEBlock(false, this);
                        m_objects.Add(block);
                        block.LoadABEXml(node, m_Env, this);
                        break;
                    case "Stream":
                        ABEStream stream = new ABEStream(this);
                        m_objects.Add(stream);
                        stream.LoadABEXml(node, m_Env, this);
                        break;
                    case "Label":
                        break;
                }
            }
            // Ports are joined only after all equipment and streams exist.
            ConnectABEPorts();
            CalcSize();
            ZoomView(3);
        }

        /// <summary>
        /// Records removals as undo paths in m_execHistory, but only while an external execution or
        /// group delete is in progress and a history list exists. The path is
        /// Remove;kind;grandparent;parent;node followed by the removed element's OuterXml, or by
        /// the text or attribute value. For example, removing an Object with objID B1 from a
        /// Flowsheet element directly under the document gives
        /// "Remove;Node;#document;Flowsheet;Object objID=B1;" plus the object's XML. Any exception
        /// is swallowed, so a failure here never reaches the code that edited the document.
        /// </summary>
        private void OwnerDocument_NodeRemoved(object sender, XmlNodeChangedEventArgs e)
        {
            try
            {
                string nodeName = e.Node.Name;
                XmlNode oldParent = e.OldParent;
                string oldParentName = e.OldParent.Name;

                if (m_externalExecution || m_groupDelete)
                {
                    XmlNode oldGrandpa = e.OldParent.ParentNode;
                    if (m_execHistory != null)
                    {
                        bool bskip = false;
                        // During a group delete, only Object elements carrying groupType are
                        // recorded; every other removal is skipped. The path is still built in
                        // both cases.
                        if (m_groupDelete)
                        {
                            bskip = true;
                            if (!(e.Node is XmlAttribute) && !(e.Node is XmlText) && e.Node.Name == "Object"
                                    && e.Node.Attributes["groupType"] != null)
                                bskip = false;
                        }
                        string path = e.Action.ToString() + ";";
                        if (e.Node is XmlAttribute)
                            path += "Attrib;";
                        else if (e.Node is XmlText)
                            path += "Text;";
                        else
                            path += "Node;";
                        // The grandparent segment is left out when the old parent has no parent of
                        // its own, so paths can differ in their number of fields.
                        if (oldGrandpa != null)
                            path += ConvertNode(oldGrandpa) + ";";
                        path += ConvertNode(oldParent, e.Node) + ";";
                        // Elements keep their full OuterXml, which holds enough to rebuild them;
                        // text nodes carry their content through ConvertNode, and attributes have
                        // ":value" appended.
                        if (!(e.Node is XmlText) && !(e.Node is XmlAttribute))
                        {
                            path += ConvertNode(e.Node) + ";";
                            path += e.Node.OuterXml;
                        }
                        else
                        {
                            path += ConvertNode(e.Node);
                            if (e.Node is XmlAttribute)
                                path = path + ":" + e.Node.InnerText;
                        }
                        if (!bskip)
                            m_execHistory.Add(path);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        // The function converting node to the string text of the node
        string ConvertNode(XmlNode node, XmlNode node2 = null)
        {
            // The label is the node name plus identifying attributes: objID and groupType for
            // Object, xsi:type for PrivateData, diamond for Annotation, and a text node's content
            // after a colon (for example "#text:Feed"). Group adds groupType only when node2 is
            // named groupID.
            string path = node.Name;
            if (node.Name == "Object")
            {
                if (node.Attributes["objID"] != null)
                    path += " objID=" + node.Attributes["objID"].Value;
                if (node.Attributes["groupType"] != null)
                    path += " groupType=" + node.Attributes["groupType"].Value;
            }
            else if (node.Name == "PrivateData")
            {
                if (node.Attributes["xsi:type"] != null)
                    path += " xsi:type=" + node.Attributes["xsi:type"].Value;
            }
            else if (node.Name == "#text")
            {
                path += ":" + node.InnerText;
            }
            else if (node.Name == "Annotation")
            {
                if (node.Attributes["diamond"] != null)
                    path += " diamond=" + node.Attributes["diamond"].Value;
            }
            else if (node.Name == "Group" && node2 != null && node2.Name == "groupID")
            {
                if (node.Attributes["groupType"] != null)
                    path += " groupType=" + node.Attributes["groupType"].Value;
            }

            return path;
        }

        // The callback function when there is any modification of the XML document
        void OwnerDocument_NodeChanged(object sender, XmlNodeChangedEventArgs e)
        {
            // Serves both NodeChanged and NodeInserted. It first handles the special state node,
            // then records undo paths as OwnerDocument_NodeRemoved does, then turns specific XML
            // edits into model updates. Exceptions are swallowed.
            try
            {
                string nodeName = e.Node.Name;
                XmlNode newParent = e.NewParent;
                string parentName = e.NewParent.Name;
                XmlNode pparent = null;
                // pparent is the owner element when the changed node sits under an attribute, and
                // otherwise the parent's parent.
                if (e.NewParent is XmlAttribute)
                {
                    if (((XmlAttribute)e.NewParent).OwnerElement != null)
                        pparent = ((XmlAttribute)e.NewParent).OwnerElement;
                }
                else if (e.NewParent.ParentNode != null)
                    pparent = e.NewParent.ParentNode;

                // When a node under state gets the value fired during an external execution, a
                // pending command history with at least one code is committed and external
                // execution ends. State changes always return here, so they are never recorded or
                // dispatched.
                if (parentName == "state")
                {
                    if (e.NewValue == "fired" && m_externalExecution)
                    {
                        if (m_commandHistory != null && ((HistoryExecute)m_commandHistory.Item).Codes.Count > 0)
                        {
                            AddToHistory(m_commandHistory);
                        }
                        m_externalExecution = false;
                    }
                    return;
                }
                // Changes beneath an attribute are never recorded in m_execHistory.
                if (!(e.NewParent is XmlAttribute))
                {
                    if (m_externalExecution || m_groupDelete)
                    {
                        if (m_execHistory != null)
                        {
                            bool bskip = false;
                            if (m_groupDelete)
                            {
                                bskip = true;
                                if (!(e.Node is XmlAttribute) && !(e.Node is XmlText) && e.Node.Name == "Object"
                                        && e.Node.Attributes["groupType"] != null)
                                    bskip = false;
                            }
                            // Only Insert paths carry the Attrib, Text or Node kind segment. For
                            // example, a displayName text under Object B1 changed from Old to New
                            // gives "Change;Object objID=B1;displayName;#text:New:Old".
                            string path = e.Action.ToString() + ";";
                            if (e.Action.ToString() == "Insert")
                            {
                                if (e.Node is XmlAttribute)
                                    path += "Attrib;";
                                else if (e.Node is XmlText)
                                    path += "Text;";
                                else
                                    path += "Node;";
                            }
                            if (newParent.ParentNode != null)
                                path += ConvertNode(newParent.ParentNode) + ";";
                            path += ConvertNode(newParent, e.Node) + ";" + ConvertNode(e.Node);
                            if (e.Node is XmlAttribute)
                            {
                                path = path + ":" + e.Node.InnerText;
                            }
                            else if (e.Action.ToString() == "Insert" && !(e.Node is XmlText))
                                path = path + ";" + e.Node.OuterXml;
                            if (e.Action.ToString() == "Change")
                            {
                                path = path + ":" + e.OldValue;
                            }
                            if (!bskip)
                                m_execHistory.Add(path);
                        }
                    }
                }

                // An edit inside groupID is treated as an edit of groupID itself, moving every
                // name one level up. Text under Object/Group/groupID thus arrives with nodeName
                // groupID, parent Group and pparent Object, which matches the Group case below.
                if (parentName == "groupID" && pparent != null)
                {
                    nodeName = parentName;
                    parentName = pparent.Name;
                    newParent = pparent;
                    pparent = pparent.ParentNode;
                }
                // Any Object directly under Flowsheet ends the handling here. One carrying
                // groupType creates its group when it is not yet known; triggered is true because
                // the XML already exists.
                if (parentName == "Flowsheet" && nodeName == "Object")
                {
                    XmlNode node = e.Node;
                    if (node.Attributes["groupType"] != null)
                    {
                        string groupType = node.Attributes["groupType"].Value;
                        string groupID = node.Attributes["objID"].Value;
                        GroupObj group = SearchObject(groupID, groupType == "Pipeline" ? Pfsobj.OBJCLASS_PIPELINE : Pfsobj.OBJCLASS_LOOP) as GroupObj;
                        if (group == null)
                        {
                            CreateGroup(groupType, groupID, null, true);
                        }
                    }
                    return;
                }
                // Handles Group, PrivateData and objID edits whose owning element is an Object,
                // dispatched by that Object's xsi:type.
                if (parentName == "Group" || parentName == "PrivateData" || parentName == "objID")
                {
                    if (pparent != null && pparent.Name == "Object")
                    {
                        string objID;
                        if (parentName == "objID")
                        {
                            // When objID itself changes, the Object already holds the new value,
                            // so the old value is used to find the model object.
                            objID = e.OldValue;
                        }
                        else
                            objID = pparent.Attributes["objID"].Value;
                        string type = getXsiType(pparent);
                        if (type == "Edge")
                        {
                            // For edges, only a groupID edit with a value different from the
                            // edge's current GroupID moves the edge.
                            string groupname = newParent.Attributes["groupType"].Value;
                            Edge edge = SearchObject(objID, Pfsobj.STREAM) as Edge;
                            if (nodeName == "groupID" && edge.GroupID != e.NewValue)
                                ChangeGroup(edge, e.NewValue, groupname, true);
                        }
                        else if (type == "Node")
                        {
                            string groupname = newParent.Attributes["groupType"].Value;
                            Block block = SearchObject(objID, Pfsobj.OBJCLASS_BLOCK) as Block;
                            if (nodeName == "groupID")
                            {
                                string currentgroup = block.GroupID;
                                // For a Loop edit on a block whose main group is not a loop, the
                                // block's Loop ID is compared instead of GroupID, so an unchanged
                                // loop does not trigger a move.
                                if (groupname == "Loop" && block.GroupType != "Loop")
                                    currentgroup = block.Loop.ID;
                                if (currentgroup != e.NewValue)
                                    ChangeGroup(block, e.NewValue, groupname, true);
                            }
                        }
                        else if (type == "GroupType" && (parentName == "objID" || (parentName == "PrivateData" && getXsiType(e.Node.ParentNode) == "icPIDGrpDesc")))
                        {
                            string grouptype = pparent.Attributes["groupType"].Value;
                            if (grouptype == "Pipeline")
                            {
                                Pipeline pipeline = SearchObject(objID, Pfsobj.OBJCLASS_PIPELINE) as Pipeline;

                                // The description is written and UpdateDescription runs only when
                                // the text differs, so an event carrying the current description
                                // does nothing. Each revised ID gets an UpdateObject event.
                                if (parentName == "PrivateData" && pipeline.Description != e.NewValue)
                                {
                                    pipeline.Description = e.NewValue;
                                    List<string> revIDs = new List<string>();
                                    pipeline.UpdateDescription(ref revIDs);
                                    foreach (string revid in revIDs)
                                        FireEvent("UpdateObject", revid);
                                }
                            }
                            else if (grouptype == "Loop")
                            {
                                Loop loop = SearchObject(objID, Pfsobj.OBJCLASS_LOOP) as Loop;
                                if (parentName == "PrivateData" && loop.Description != e.NewValue)
                                {
                                    loop.Description = e.NewValue;
                                    List<string> revIDs = new List<string>();
                                    loop.UpdateDescription(ref revIDs);
                                    foreach (string revid in revIDs)
                                        FireEvent("UpdateObject", revid);
                                }
                            }
                        }
                    }
                }
                else if (parentName == "displayName" && pparent != null && pparent.Name == "Object")
                {
                    string objID = pparent.Attributes["objID"].Value;
                    string type = getXsiType(pparent);
                    if (type == "Node")
                    {
                        Block block = SearchObject(objID, Pfsobj.OBJCLASS_BLOCK) as Block;
                        if (block != null && block.m_DisplayName != e.NewValue)
                        {
                            block.m_DisplayName = e.NewValue;
                            FireEvent("UpdateBlock", objID);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the value of the first attribute whose qualified name is type or xsi:type, or an
        /// empty string when there is none.
        /// </summary>
        private string getXsiType(XmlNode node)
        {
            foreach (XmlAttribute attr in node.Attributes)
            {
                if (attr.Name == "type" || attr.Name == "xsi:type")
                    return attr.Value;
            }
            return "";
        }

        private void ChangeGroup(Block block, string newgroup, string grouptype, bool triggered)
        {
            // A block mainly in a pipeline keeps its loop apart, so a loop move reports that loop.
            string oldgroup = (grouptype == "Loop" && block.Loop != null) ? block.Loop.ID : block.GroupID;
            // The block fills revIDs with the IDs of every object its move revised.
            List<string> revIDs = new List<string>();

            block.ChangeGroup(grouptype, newgroup, ref revIDs, triggered);
            GroupObj group = null;
            if (grouptype == "Pipeline")
                group = SearchObject(newgroup, Pfsobj.OBJCLASS_PIPELINE) as GroupObj;
            else
                group = SearchObject(newgroup, Pfsobj.OBJCLASS_LOOP) as GroupObj;
            // The destination group refreshes its description; the IDs it reports are not used.
            if (group != null)
            {
                List<string> tmpIDs = new List<string>();
                group.UpdateDescription(ref tmpIDs);
            }
            // The transfer string is "type;old;new:" followed by each revised ID and a semicolon.
            // Moving B1 and S3 from pipeline P1 to P2 gives "Pipeline;P1;P2:B1;S3;".
            String dataStr = String.Format("{0};{1};{2}:", grouptype, oldgroup, newgroup);
            foreach (string revid in revIDs)
            {
                dataStr = dataStr + revid + ";";
                FireEvent("UpdateObject", revid);
            }
            FireEvent("GroupTransfer", dataStr);
        }

        /// <summary>
        /// Only Pipeline and Loop create a group; any other type returns null and adds nothing.
        /// With a node, the group loads from it. Without one, an untriggered call with a KBase root
        /// inserts fresh XML, optionally importing the copied group's KBaseRoot. A triggered call
        /// only adds the object, because its XML already exists.
        /// </summary>
        public GroupObj CreateGroup(string grouptype, string id, XmlNode node, bool triggered, string copying = null)
        {
            GroupObj group = null;
            if (grouptype == "Pipeline")
                group = new Pipeline(id, this);
            else if (grouptype == "Loop")
                group = new Loop(id, this);
            if (group != null)
            {
                m_objects.Add(group);
                if (node != null)
                    group.LoadKBaseXml(node, m_Env, this, 1.0f);
                else if (!triggered && m_kbaseroot != null)
                {
                    group.InsertKBaseXml(this, m_kbaseroot);
                    if (copying != null)
                    {
                        GroupObj otherGroup = SearchObject(copying, grouptype == "Pipeline" ? Pfsobj.OBJCLASS_PIPELINE : Pfsobj.OBJCLASS_LOOP) as GroupObj;
                        // The group named by copying must exist, since its KBaseRoot is read
                        // without a null check.
                        group.ImportKBaseXml(otherGroup.KBaseRoot);
                    }
                }
            }
            return group;
        }

        /// <summary>
        /// Blocks are loaded with the current KBase scale factor. Those that end up in no group are
        /// moved to the front of m_objects.
        /// </summary>
        private void LoadNodeXml(string objID, XmlNode root)
        {
            Block block = new Block(false, this, false);
            block.SetID(objID);
            m_objects.Add(block);
            block.LoadKBaseXml(root, m_Env, this, Env.m_kbase_scalefactor);
            if (!block.IsGroupMember)
            {
                m_objects.Remove(block);
                m_objects.Insert(0, block);
            }
        }

        private void LoadEdgeXml(string objID, XmlNode root)
        {
            // Edges are loaded at scale 1.0, unlike nodes, which use the KBase scale factor.
            Edge edge = new Edge(this, null, null);
            edge.SetID(objID);
            m_objects.Add(edge);
            edge.LoadKBaseXml(root, m_Env, this, 1.0);
        }

        /// <summary>
        /// Loads the native XML format. A version of pid hands the whole root to a new PID object
        /// and returns early. Otherwise the Hysys and KBase attributes set the flavour flags, and
        /// the children are read in document order.
        /// </summary>
        public void LoadXml(XmlNode root)
        {
            bool bDeviceCoordinate = false;
            if (root.Attributes["version"] != null)
            {
                m_version = root.Attributes["version"].Value;
                if (m_version == "pid")
                {
                    m_PID = new PID(this, false);
                    m_PID.LoadXml(root);
                    // The view is zoomed to full both before and after mapping and sizing the PID.
                    m_Env.ZoomFull();
                    m_PID.MapToMesh(null);
                    m_PID.CalcSize(true);
                    m_Env.ZoomFull();
                    RecalcObjects();
                    FireEvent("PIDOpened", "1");
                    FireEvent("IconType", "2");
                    return;
                }
            }
            // Both flags depend only on whether the attribute is present. When both are present,
            // the Hysys icon wins.
            m_bHysysFlowsheet = (root.Attributes["Hysys"] != null);
            m_kbase = (root.Attributes["KBase"] != null);

            if (m_bHysysFlowsheet)
            {
                FireEvent("IconType", "1");
            }
            else if (m_kbase)
            {
                FireEvent("IconType", "3");
            }
            else
            {
                FireEvent("IconType", "0");
            }
            // Coordinate only affects the Block, Stream, Edge, Pipeline, Loop and Text children
            // that follow it, because the flag is read as the loop reaches each of them.
            foreach (XmlNode node in root.ChildNodes)
            {
                string name = node.Name;
                switch (name)
                {
                    case "Coordinate":
                        if (node.InnerText == "Device")
                            bDeviceCoordinate = true;
                        break;
                    case "OwnerBlock":
                        m_ownerblockid = node.InnerText;
                        break;
                    case "ScaleFactor":
                        // This sets the same scale factor that LoadNodeXml uses on the KBase path.
                        Env.m_kbase_scalefactor = double.Parse(node.InnerText, CultureInfo.InvariantCulture.NumberFormat);
                        break;
                    case "Viewport":
                        // A Viewport element must carry all five attributes in invariant-culture
                        // form, or parsing fails.
                        float left = float.Parse(node.Attributes["left"].Value, CultureInfo.InvariantCulture.NumberFormat);
                        float top = float.Parse(node.Attributes["top"].Value, CultureInfo.InvariantCulture.NumberFormat);
                        float right = float.Parse(node.Attributes["right"].Value, CultureInfo.InvariantCulture.NumberFormat);
                        float bottom = float.Parse(node.Attributes["bottom"].Value, CultureInfo.InvariantCulture.NumberFormat);
                        float scale = float.Parse(node.Attributes["scale"].Value, CultureInfo.InvariantCulture.NumberFormat);
                        m_Env.SetViewport(left, top, right, bottom, scale);
                        break;
                    case "Subflowsheets":
                        foreach (XmlNode child in node.ChildNodes)
                        {
                            // Each child flowsheet is resized before it loads, unlike the Adb
                            // path, and it calculates its own results once loaded.
                            Flowsheet flowsheet = new Flowsheet();
                            flowsheet.SetName(child.Attributes["name"].Value, this);
                            flowsheet.Resize(m_Env.m_width, m_Env.m_height);
                            flowsheet.LoadXml(child);
                            flowsheet.CalcResult(0);
                            m_subflowsheets.Add(flowsheet);
                        }
                        break;
                    case "Sections":
                        // The count comes from the number of child nodes, while a name is read
                        // from each child, so every child must have a name attribute.
                        m_Nsections = node.ChildNodes.Count;
                        foreach (XmlNode section in node.ChildNodes)
                        {
                            m_sections.Add(section.Attributes["name"].Value);
                        }
                        break;
                    case "Components":
                        m_Ncomp = node.ChildNodes.Count;
                        foreach (XmlNode component in node.ChildNodes)
                        {
                            m_components.Add(component.InnerText);
                        }
                        break;
                    case "psdinterval":
                        // Values are split on single spaces, so "0.1 0.5 1" gives three intervals.
                        // A double space yields an empty token, which double.Parse rejects.
                        string[] values = node.InnerText.Trim().Split(' ');
                        m_psdinterval = new double[values.Length];
                        for (int i = 0; i < values.Length; i++)
                        {
                            m_psdinterval[i] = double.Parse(values[i], CultureInfo.InvariantCulture.NumberFormat);
                        }
                        break;
                    case "Block":
                        LoadBlockXml(node, bDeviceCoordinate);
                        break;
                    case "Stream":
                    // Stream and Edge elements share a loader, which picks the class by element
                    // name.
                    case "Edge":
                        LoadStreamXml(node, bDeviceCoordinate);
                        break;
                    case "Pipeline":
                        {
                            Pipeline pipeline = new Pipeline(node.Attributes["name"].Value, this);
                            m_objects.Add(pipeline);
                            pipeline.LoadXml(node, m_Env, bDeviceCoordinate, this);
                        }
                        break;
                    case "Loop":
                        {
                            Loop loop = new Loop(node.Attributes["name"].Value, this);
                            m_objects.Add(loop);
                            loop.LoadXml(node, m_Env, bDeviceCoordinate, this);
                        }
                        break;
                    case "Text":
                        {
                            // Texts here go into m_objects with index 0, whereas the KBase path
                            // puts them in m_drawing.
                            Text text = new Text(0);
                            m_objects.Add(text);
                            text.LoadXml(node, m_Env, false, 0, 0, bDeviceCoordinate);
                        }
                        break;
                    case "Drawing":
                        m_drawing.LoadXml(node, m_Env);
                        break;
                }
            }
            // Ports, results, size and zoom run once, after all children.
            ConnectPorts();
            CalcResult(0);
            CalcSize();

            ZoomView(3);
        }

        /// <summary>
        /// A nomodel attribute produces an Annotation instead of a Block. The object is added to
        /// m_objects, loaded and returned to the caller.
        /// </summary>
        public Block LoadBlockXml(XmlNode node, bool bDeviceCoordinate)
        {
            Block block;
            if (node.Attributes["nomodel"] != null)
                block = new Annotation(m_bHysysFlowsheet, this);
            else
                block = new Block(m_bHysysFlowsheet, this, m_kbase);
            m_objects.Add(block);
            block.LoadXml(node, m_Env, bDeviceCoordinate, this);
            return block;
        }

        /// <summary>
        /// An Edge element produces an Edge, and anything else a Stream. When m_version is empty
        /// and the stream has a nonzero m_nTerminal, a terminal is added after loading.
        /// </summary>
        public Stream LoadStreamXml(XmlNode node, bool bDeviceCoordinate)
        {
            Stream stream;
            if (node.Name == "Edge")
                stream = new Edge(this, null, null);
            else
                stream = new Stream(m_bHysysFlowsheet, this);
            m_objects.Add(stream);
            stream.LoadXml(node, m_Env, bDeviceCoordinate);
            if (m_version == "" && stream.m_nTerminal != 0)
                AddTerminal(stream, null, false);
            return stream;
        }
    }
}
