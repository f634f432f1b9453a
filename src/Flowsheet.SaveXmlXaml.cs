/*
 * Converts a flowsheet between three forms: the Acs model objects, an XML layout document, and
 * XAML text for a WPF view. LoadAPlusPfdFromAdb walks the model's blocks, streams and annotations.
 * It creates a Pfsobj for each one and takes its geometry from a matching XML element when a root
 * is given, or from the model otherwise, then recurses into subflowsheets. GenXml, GetXml and
 * SaveXml write the viewport, sections, components, objects and subflowsheets back out, and
 * SaveAds pushes every object into the model. The XAML writers emit a root tag, resources, each
 * object's own markup and matching closing tags to a StreamWriter, and most of them recurse
 * through m_subflowsheets after resizing each child to this flowsheet's m_Env size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Globalization;
using pfsicon;
using System.Drawing;
using AspenTech.Adb.Acs;
using AspenTech.Adb.Interfaces;

namespace pfslib
{
    public partial class Flowsheet : BaseObj
    {
        /// <summary>
        /// Builds m_objects from the model flowsheet in m_acsFlowsheet, merging saved layout when
        /// root is given. When root is null, nsmgr stays null and every XML lookup below is
        /// skipped, so each object fills itself through LoadAds. The method is also called on each
        /// subflowsheet with the child's own XML element. That element may be null when the parent
        /// XML has no match, so that child alone falls back to LoadAds.
        /// </summary>
        public void LoadAPlusPfdFromAdb(XmlNode root = null)
        {
            // From root
            XmlNamespaceManager nsmgr=null;
            if (root != null)
            {
                // The "y" prefix maps to the namespace GetXml declares as the document's default.
                // Every XPath query below must carry the y: prefix, because unprefixed names would
                // not match elements in that default namespace.
                nsmgr = new XmlNamespaceManager(root.OwnerDocument.NameTable);
                nsmgr.AddNamespace("y", "http://localhost/pfs");
                
                // The Viewport element and all five attributes are required whenever root is
                // given; GenXml always writes them. Invariant number format makes "12.5" parse the
                // same under every culture, matching how GenXml formats these values.
                XmlNode node = root.SelectSingleNode("y:Viewport",nsmgr);
                // Scroll viewer position
                float left = Single.Parse(node.Attributes["left"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                float top = Single.Parse(node.Attributes["top"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                float right = Single.Parse(node.Attributes["right"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                float bottom = Single.Parse(node.Attributes["bottom"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                float scale = Single.Parse(node.Attributes["scale"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                // The saved viewport is restored before any object is created.
                m_Env.SetViewport(left, top, right, bottom, scale);
            }

            // Load From ADB
            ReferenceArray<string, AcsBlock> _acsBlocks = m_acsFlowsheet.Blocks;
            // These arrays are read again in the subflowsheet pass further down, after blocks,
            // streams and annotations are all in m_objects.
            ReferenceArray<string, AcsStream> _acsStreams = m_acsFlowsheet.Streams;
            ReferenceArray<string, AcsAnnotation> _acsAnnotations = m_acsFlowsheet.Annotations;

            // Block : Combine Block Information, XML
            for (int i = 0; i < _acsBlocks.Length; i++)
            {
                AcsBlock _block = _acsBlocks.ValueAtLocation(i);
                // Each block is registered with m_acsRequest, added to m_objects and linked to its
                // model block before LoadXml or LoadAds runs, so the link is already in place
                // during loading.
                Block b = new Block(false, this, false);
                m_acsRequest.AddNotify(_block, b);                              // Add Block Notify
                m_objects.Add(b);

                b.AcsBlock = _block;
                string id = _block.ID;
                if (root != null)
                {
                    // The XML element is matched by its name attribute equal to the model ID. If
                    // no element matches, blockNode is null and is passed to LoadXml as it is.
                    XmlNode blockNode = root.SelectSingleNode("y:Block[@name='" + id + "']", nsmgr);
                    b.LoadXml(blockNode, m_Env, true, this);
                }
                else
                {
                    b.LoadAds(this);
                }
            }

            // Stream : Combine Stream Information, XML
            for (int i = 0; i < _acsStreams.Length; i++)
            {
                AcsStream _stream = _acsStreams.ValueAtLocation(i);
                // Streams follow the same order as blocks: register, add to m_objects, link
                // AcsStream, then load.
                Stream b = new Stream(false, this);
                m_acsRequest.AddNotify(_stream, b);                              // Add Stream Notify
                // A stream with no substreams gets only the stream-level registration. Otherwise
                // only the substream at index 0 is registered, to the same Stream object.
                if (_stream.Substreams.Length > 0)
                {                    
                    AcsSubstream _subStream = _stream.Substreams.ValueAtLocation(0);  // Hardcoded to 1 Substream
                    m_acsRequest.AddNotify(_subStream, b);                              // Add Stream Notify
                }
                m_objects.Add(b);

                b.AcsStream = _stream;
                string id = _stream.ID;
                if (root != null)
                {
                    XmlNode streamNode = root.SelectSingleNode("y:Stream[@name='" + id + "']", nsmgr);
                    // Unlike blocks, stream loading does not receive the owning flowsheet.
                    b.LoadXml(streamNode, m_Env, true);
                }
                else
                {
                    b.LoadAds();
                }

                // When loading leaves m_nTerminal nonzero, AddTerminal is called for this stream
                // with null and false.
                if (b.m_nTerminal != 0)
                {
                    AddTerminal(b, null, false);
                }
            }

            // Annotation : Combine Block Information, XML
            for (int i = 0; i < _acsAnnotations.Length; i++)
            {
                AcsAnnotation _block = _acsAnnotations.ValueAtLocation(i);
                // Annotations are not registered with m_acsRequest, unlike blocks and streams.
                Annotation b = new Annotation(false, this);
                m_objects.Add(b);

                b.AcsAnnotation = _block;
                string id = _block.ID;
                if (root != null)
                {
                    // Annotations are looked up with the same y:Block pattern as blocks. In the
                    // XML they are stored as Block elements keyed by their model ID, which is how
                    // GenXml writes them.
                    XmlNode blockNode = root.SelectSingleNode("y:Block[@name='" + id + "']", nsmgr);
                    b.LoadXml(blockNode, m_Env, true, this);
                }
                else
                {
                    b.LoadAds(this);
                }
            }

            // New ADB Annotation from PFD
            if (root != null)
            {
                // Block elements marked nomodel='true' exist only in the XML. Each one becomes a
                // new Annotation plus a fresh AcsAnnotation created against AdbTop and added to
                // the model flowsheet under the object's ID.
                XmlNodeList rootNodes = root.SelectNodes("y:Block[@nomodel='true']", nsmgr);
                foreach (XmlNode node in rootNodes)
                {
                    Annotation b = new Annotation(false, this);
                    b.LoadXml(node, m_Env, true, this);
                    m_objects.Add(b);

                    AcsAnnotation ann_inx=new AcsAnnotation(AdbTop);
                    b.AcsAnnotation = ann_inx;
                    m_acsFlowsheet.AddAnnotation(ann_inx, b.GetID());
                }
                // Runs only when XML was supplied. It writes every object of this flowsheet,
                // including the annotations just created, into the model, and returns at once if
                // m_PID is set.
                SaveAds();
            }

            // Load Subflowsheets            
            for (int i = 0; i < _acsBlocks.Length; i++)
            {
                // This second pass over the blocks happens after all objects of this flowsheet
                // exist. Only the first subflowsheet of a block is loaded.
                AcsBlock b = _acsBlocks.ValueAtLocation(i);

                if (b.SubFlowsheets.Length > 0)
                {
                    AcsFlowsheet f = b.SubFlowsheets.ValueAtLocation(0);
                    Flowsheet subfs = new Flowsheet();
                    string id=b.ID;
                    // The block ID becomes the subflowsheet's name and owner. GenXml writes m_name
                    // as the Flowsheet element's name attribute, which the lookup below selects
                    // on, and SaveAds pairs a subflowsheet with its block by comparing block IDs
                    // with the name.
                    subfs.SetName(id, this);
                    subfs.SetOwner(b.ID, this);
                    subfs.AdbTop = m_adbtop;

                    subfs.AcsFlowsheet = f;
                    XmlNode subfsNode = null;
                    if (root != null)
                    {
                        subfsNode = root.SelectSingleNode("y:Subflowsheets/y:Flowsheet[@name='" + id + "']", nsmgr);
                    }
                    // The child gets the parent's canvas size before it loads.
                    subfs.Resize(m_Env.m_width, m_Env.m_height);
                    // Recursion: the child repeats this whole sequence, including its own nested
                    // subflowsheets, before it is added to m_subflowsheets.
                    subfs.LoadAPlusPfdFromAdb(subfsNode);
                    m_subflowsheets.Add(subfs);
                }
            }

            // Connect Port
            ConnectPorts();

            // Calculate MAIN Flowsheet
            if (m_name == "MAIN")
            {
                // Only a flowsheet named MAIN calculates results. Subflowsheets are named after
                // their owner block IDs, so they skip this unless a block is itself called MAIN.
                CalcResult(0);
            }

            // CalcSize and then ZoomFull run last, after ports are connected and results
            // calculated.
            CalcSize();

            m_Env.ZoomFull();
        }

        /// <summary>
        /// Builds a catalogue of model types in doc: one Model element per distinct record type
        /// name, carrying the CLR type GUID and a variable list. Duplicates are detected by XPath
        /// on the name, so the first block or stream of a type decides its variable list. For
        /// example, three blocks of one record type give a single Model element. Subflowsheets
        /// write into the same doc, so this check spans the whole tree. doc must already have a
        /// DocumentElement.
        /// </summary>
        public void ExtractAds(XmlDocument doc)
        {
            ReferenceArray<string, AcsBlock> _acsBlocks = m_acsFlowsheet.Blocks;
            ReferenceArray<string, AcsStream> _acsStreams = m_acsFlowsheet.Streams;

            for (int i = 0; i < _acsBlocks.Length; i++)
            {
                AcsBlock _block = _acsBlocks.ValueAtLocation(i);
                // The type name and GUID come from the record's CLR type, not from the block's ID.
                string BlockType = _block.Record.GetType().Name;
                string BlockGuid = _block.Record.GetType().GUID.ToString();

                // Model elements are created without a namespace, so this unprefixed XPath matches
                // them.
                if (doc.DocumentElement.SelectSingleNode("Model[@name='" + BlockType + "']") == null)
                {
                    XmlNode model = doc.CreateElement("Model");
                    AddAttribute(doc, model, "name", BlockType);
                    AddAttribute(doc, model, "guid", BlockGuid);
                    ExtractAdsBlock(doc, model, _block);
                    doc.DocumentElement.AppendChild(model);
                }
            }
            for (int i = 0; i < _acsStreams.Length; i++)
            {
                AcsStream _stream = _acsStreams.ValueAtLocation(i);
                string StreamType = _stream.Record.GetType().Name;
                string StreamGuid = _stream.Record.GetType().GUID.ToString();
                if (doc.DocumentElement.SelectSingleNode("Model[@name='" + StreamType + "']") == null)
                {
                    XmlNode model = doc.CreateElement("Model");
                    AddAttribute(doc, model, "name", StreamType);
                    AddAttribute(doc, model, "guid", StreamGuid);
                    ExtractAdsStream(doc, model, _stream);
                    doc.DocumentElement.AppendChild(model);
                }
            }

            // Subflowsheet
            foreach (Flowsheet f in m_subflowsheets)
            {
                f.ExtractAds(doc);
            }
        }

        /// <summary>
        /// Walks the block's variables by index from 0 to n-1 and keeps only type codes "r", "c"
        /// and "i". Each kept variable becomes a Variable element with id, guid and type, appended
        /// in index order. When n is 0, the Model element is left with no children.
        /// </summary>
        private void ExtractAdsBlock(XmlDocument doc, XmlNode root, AcsBlock _block)
        {
            int n = _block.NumberOfVariables();
            for (int i = 0; i < n; i++)
            {
                string t = _block.VariableTypeAtLocation(i);
                if (t == "r" || t == "c" || t == "i")
                {
                    string id = _block.IDAtLocation(i);
                    string guid = _block.GuidAtLocation(i);
                    XmlNode var = doc.CreateElement("Variable");

                    AddAttribute(doc, var, "id", id);
                    AddAttribute(doc, var, "guid", guid);
                    AddAttribute(doc, var, "type", t);
                    root.AppendChild(var);
                }
            }
        }
        /// <summary>
        /// Same walk as ExtractAdsBlock, applied to a stream's variables.
        /// </summary>
        private void ExtractAdsStream(XmlDocument doc, XmlNode root, AcsStream _stream)
        {
            int n = _stream.NumberOfVariables();
            for (int i = 0; i < n; i++)
            {
                string t = _stream.VariableTypeAtLocation(i);
                if (t == "r" || t == "c" || t == "i")
                {
                    string id = _stream.IDAtLocation(i);
                    string guid = _stream.GuidAtLocation(i);
                    XmlNode var = doc.CreateElement("Variable");

                    AddAttribute(doc, var, "id", id);
                    AddAttribute(doc, var, "guid", guid);
                    AddAttribute(doc, var, "type", t);
                    root.AppendChild(var);
                }
            }
        }

        /// <summary>
        /// Does nothing unless m_PID is set; otherwise the PID object writes the file.
        /// </summary>
        public void SaveISOfile(string filename)
        {
            if (m_PID != null)
            {
                m_PID.SaveISOfile(filename, false);
            }
        }

        /// <summary>
        /// Fills rootNode in a fixed order: version attribute, optional flag attributes,
        /// OwnerBlock, Coordinate, Viewport, ScaleFactor, Sections, Components, psdinterval,
        /// blocks, other objects, annotations with the drawing, and finally Subflowsheets. The
        /// Hysys and KBase attributes are written only when their flag is true. Called on each
        /// subflowsheet through GenXml2, so nested flowsheets produce nested elements.
        /// </summary>
        public void GenXml(XmlDocument doc, string ns, XmlNode rootNode)
        {
            XmlAttribute a;
            a = doc.CreateAttribute("version");
            a.Value = "2";
            rootNode.Attributes.Append(a);

            // Hysys File?
            if (m_bHysysFlowsheet)
            {
                a = doc.CreateAttribute("Hysys");
                a.Value = "true";
                rootNode.Attributes.Append(a);
            }
            // KBase File?
            if (m_kbase)
            {
                a = doc.CreateAttribute("KBase");
                a.Value = "true";
                rootNode.Attributes.Append(a);
            }            

            if (m_parent != null)
            {
                // OwnerBlock is written only for child flowsheets, those with m_parent set, and
                // holds m_ownerblockid.
                XmlNode node2 = doc.CreateElement("OwnerBlock", ns);
                node2.InnerText = m_ownerblockid;
                rootNode.AppendChild(node2);
            }

            if(true)
            {
                XmlNode node = doc.CreateElement("Coordinate", ns);
                node.AppendChild(doc.CreateTextNode("Device"));
                rootNode.AppendChild(node);

                float l, r, t, b, s;
                // Values are written with the invariant number format so LoadAPlusPfdFromAdb can
                // parse them back under any culture.
                m_Env.GetViewport(out l, out t, out r, out b, out s);
                node = doc.CreateElement("Viewport", ns);
                a = doc.CreateAttribute("left");
                a.Value = l.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                node.Attributes.Append(a);
                a = doc.CreateAttribute("top");
                a.Value = t.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                node.Attributes.Append(a);
                a = doc.CreateAttribute("right");
                a.Value = r.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                node.Attributes.Append(a);
                a = doc.CreateAttribute("bottom");
                a.Value = b.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                node.Attributes.Append(a);
                a = doc.CreateAttribute("scale");
                a.Value = s.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                node.Attributes.Append(a);

                rootNode.AppendChild(node);
            }
            if (m_kbase)
            {
                // <ScaleFactor>0.3406521129608154</ScaleFactor> 
                XmlNode node = doc.CreateElement("ScaleFactor", ns);
                // ScaleFactor is written only in the m_kbase case.
                node.AppendChild(doc.CreateTextNode(m_Env.ScaleFactor.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat)));
                rootNode.AppendChild(node);
            }

            // Sections is gated by the count m_Nsections, while the names come from m_sections.
            if (m_Nsections > 0)
            {
                // Generate Section
                XmlNode node = doc.CreateElement("Sections", ns);

                foreach (string sectionname in m_sections)
                {
                    XmlNode subnode = doc.CreateElement("SectionName",ns);

                    a = doc.CreateAttribute("name");
                    a.Value = sectionname;
                    subnode.Attributes.Append(a);

                    node.AppendChild(subnode);
                }
                rootNode.AppendChild(node);
            }

            if (m_Ncomp > 0)
            {
                // Generate Component
                XmlNode node = doc.CreateElement("Components", ns);

                // index is raised before use, so numbering is 1-based: components A, B and C get
                // index 1, 2 and 3.
                int index = 0;
                foreach (string compname in m_components)
                {
                    index++;
                    XmlNode subnode = doc.CreateElement("Component",ns);

                    a = doc.CreateAttribute("index");
                    a.Value = index.ToString();
                    subnode.Attributes.Append(a);

                    subnode.AppendChild(doc.CreateTextNode(compname));

                    node.AppendChild(subnode);
                }
                rootNode.AppendChild(node);
            }   

            if (m_psdinterval!=null)
            {
                // <psdinterval>1.0 3 3.5 5.0 10.0 100.0
                XmlNode node = doc.CreateElement("psdinterval", ns);
                // Values are space-separated with a trailing space: {1.0, 3.5} gives "1 3.5 "
                // under the invariant format.
                string psdinterval = "";
                for (int i = 0; i < m_psdinterval.Length; i++)
                {
                    psdinterval+=m_psdinterval[i].ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat)+" ";
                }
                node.InnerText = psdinterval;
                rootNode.AppendChild(node);
            }

            // Blocks first then Streams then Annotation
            // Class 0~7
            foreach (Pfsobj b in m_objects)
            {
                // First pass writes only BLOCK-class objects, so every block element comes before
                // stream and other elements. Objects whose GenXml returns null are skipped.
                if (b.m_class == (int)Pfsobj.CLASS.BLOCK)
                {
                    XmlNode node = b.GenXml(doc, ns, m_Env, true);
                    if (node != null)
                    {
                        rootNode.AppendChild(node);
                    }
                }
            }
            foreach (Pfsobj b in m_objects)
            {
                // Second pass takes every class below ANNOTATION except BLOCK. Class ANNOTATION
                // and above are written only in the m_kbase branch, so other flowsheets get no
                // annotation elements from these loops.
                if (b.m_class != (int)Pfsobj.CLASS.BLOCK && b.m_class < (int)Pfsobj.CLASS.ANNOTATION)
                {
                    //<Block name="Table 1">
                    //<Shape type="Polygon" origin="Table 1" clients="Table 1">
                    //<X>110.0146</X><Y>-6.394</Y>
                    //</Block>
                    XmlNode node = b.GenXml(doc, ns, m_Env, true);
                    if (node != null)
                    {
                        rootNode.AppendChild(node);
                    }
                }
            }
            // Annotation
            if (m_kbase)
            {
                // Drawing도 출력
                foreach (Pfsobj b in m_objects)
                {
                    if (b.m_class >= (int)Pfsobj.CLASS.ANNOTATION)
                    {	// Class 8 : Annotation
                        XmlNode node2 = b.GenXml(doc, ns, m_Env, true);
                        if (node2 != null)
                        {
                            rootNode.AppendChild(node2);
                        }
                    }
                }
                // Drawing은 Annotation 다음에...
                {
                    // m_drawing is written only when m_kbase is set.
                    XmlNode node2 = m_drawing.GenXml(doc, ns, m_Env, true);
                    {
                        rootNode.AppendChild(node2);
                    }
                }
            }

            // Subflowsheet
            if (m_subflowsheets.Count > 0)
            {
                // Each child becomes a Flowsheet element named with its m_name, the name
                // LoadAPlusPfdFromAdb selects through y:Subflowsheets/y:Flowsheet.
                XmlNode node = doc.CreateElement("Subflowsheets", ns);

                // Resize Subflowsheet
                foreach (Flowsheet subfs in m_subflowsheets)
                {
                    XmlNode subnode = doc.CreateElement("Flowsheet",ns);
                    a = doc.CreateAttribute("name");
                    a.Value = subfs.m_name;
                    subnode.Attributes.Append(a);

                    // The child is resized to this flowsheet's canvas size before it generates,
                    // and it writes its own version attribute onto its Flowsheet element.
                    subfs.Resize(m_Env.m_width, m_Env.m_height);
                    subfs.GenXml2(doc, ns, subnode);
                    
                    node.AppendChild(subnode);
                }
                rootNode.AppendChild(node);
            }
        }

        /// <summary>
        /// Used only for subflowsheets: runs Draw0 before the same GenXml.
        /// </summary>
        private void GenXml2(XmlDocument doc, string ns, XmlNode rootNode)
        {
            Draw0();
            GenXml(doc, ns, rootNode);
        }

        /// <summary>
        /// Single-object wrappers. They use the same namespace and m_Env as the full document, so
        /// the returned node matches what GenXml would place in the flowsheet.
        /// </summary>
        public XmlNode GenXml(Block block, XmlDocument doc)
        {
            string ns = "http://localhost/pfs";
            return block.GenXml(doc, ns, m_Env, true);
        }

        public XmlNode GenXml(Stream stream, XmlDocument doc)
        {
            string ns = "http://localhost/pfs";
            return stream.GenXml(doc, ns, m_Env, true);
        }

        /// <summary>
        /// Reuses one m_xmlDoc, clearing it with RemoveAll, so every call returns the same instance
        /// and earlier callers see its content replaced. A PID flowsheet gets a root with version
        /// "pid" and no namespace. Otherwise the root declares the default namespace, and since
        /// GenXml creates its elements in that namespace, they are written without prefixes.
        /// </summary>
        public XmlDocument GetXml()
        {
            if (m_xmlDoc == null)
                m_xmlDoc = new XmlDocument();
            else
                m_xmlDoc.RemoveAll();
            
            if (m_PID != null)
            {
                // PID process
                m_xmlDoc.LoadXml("<Flowsheet version=\"pid\" ></Flowsheet>");
                m_PID.GenXml(m_xmlDoc, m_xmlDoc.DocumentElement);
            }
            else
            {
                // Normal process
                string ns = "http://localhost/pfs";
                m_xmlDoc.LoadXml("<Flowsheet xmlns=\"" + ns + "\" ></Flowsheet>");
                GenXml(m_xmlDoc, ns, m_xmlDoc.DocumentElement);
            }

            return m_xmlDoc;
        }

        public void SaveXml(string filename)
        {
            // When m_kbaseroot is set, the document that node belongs to is saved as it stands and
            // nothing is regenerated.
            if (m_kbaseroot != null) {
                m_kbaseroot.OwnerDocument.Save(filename);
                return;
            }
            XmlDocument doc = GetXml();
            if (doc != null)
            {
                doc.Save(filename);
            }
        }

        // Parent flowsheet의 경우, Subflowsheet를 위해 AcsFlowsheet를 생성해줌.
        public void SaveAds()
        {
            // A PID flowsheet writes nothing to the model.
            if (m_PID != null)
            {
                return;
            }
            // Block first then Streams then Annotation
            foreach(Pfsobj b in m_objects)
            {
                // Two passes: every object that is not a Stream is saved before any Stream.
                if (b is Stream)
                    continue;

                b.SaveAds();
            }
            foreach (Pfsobj b in m_objects)
            {
                if (b is Stream)
                    b.SaveAds();
            }

            if (m_subflowsheets.Count > 0)
            {
                // Each subflowsheet is paired with the block whose ID equals its name. A new model
                // flowsheet is created under that block, attached to the child, and the child
                // saves recursively. The inner loop stops at the first match, and a subflowsheet
                // with no matching block is not saved.
                foreach (Flowsheet subfs in m_subflowsheets)
                {
                    foreach (Pfsobj p in m_objects)
                    {
                        if (p is Stream)
                            continue;

                        Block b = (Block)p;
                        if (b.GetID() == subfs.Name)
                        {
                            subfs.AdbTop = m_adbtop;
                            AcsFlowsheet f = b.AcsBlock.CreateFlowsheet(subfs.Name);
                            f.FlowsheetName = subfs.Name;
                            subfs.AcsFlowsheet = f;

                            subfs.SaveAds();
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes one flowsheet as XAML. bStandAlone picks a Page root with a ScrollViewer and
        /// StackPanel, or a bare Canvas. The opening branches here and the closing branches at the
        /// end must stay paired. selected limits which Block objects are written.
        /// </summary>
        public void GenXaml(StreamWriter sw, bool bStandAlone, bool bNonSelectable, List<string> selected, bool bSimplified = false, bool bLabelScale = true)
        {
            // m_initialLoad is cleared before any markup is written.
            m_initialLoad = false;

            string root;
            if (bStandAlone)
            {
                root = "<Page xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"\r\n";
                // Both roots declare the yy prefix that the resource entries below use.
                root += "xmlns:yy=\"clr-namespace:PfsCtrl;assembly=PfsCtrl\"\r\n";
            }
            else
            {
                root = "<Canvas xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"\r\n";
                root += "xmlns:yy=\"clr-namespace:PfsCtrl;assembly=PfsCtrl\"\r\n";
            }
            root += "Width=\"" + m_Env.m_width.ToString() + "\" Height=\"" + m_Env.m_height.ToString() + "\">";
            sw.WriteLine(root);
            
            if (bStandAlone)
            {
                //  $key//PageResource0.xaml
                string resourceKey = pfslib.Properties.Resources.PageResource0;
                sw.WriteLine(resourceKey);
                sw.WriteLine("<ScrollViewer>");
                sw.WriteLine("<StackPanel>");
            }
            else if (!bSimplified)
            {
                sw.WriteLine("<Canvas.Resources>");
                sw.WriteLine("<yy:Multiply x:Key=\"Multiply\" />");
                sw.WriteLine("<yy:Calc x:Key=\"Calc\" />");
                sw.WriteLine("<yy:MCalc x:Key=\"MCalc\" />");
                sw.WriteLine("</Canvas.Resources>");
            }

            // Three modes: a PID flowsheet delegates all object markup to m_PID; an m_kbase
            // flowsheet uses two ordered passes; any other writes m_objects in order with the
            // selected filter.
            if (m_PID != null)
            {
                m_PID.GenXaml(sw, m_Env);
            }
            else if (m_kbase)
            {
                foreach (Pfsobj b in m_objects)
                {
                    if (b.m_class == (int)Pfsobj.CLASS.BLOCK || b.m_class == (int)Pfsobj.CLASS.UNIT)       // Group Container
                    {
                        // Blocks and units that carry a GroupType are not written here; only
                        // ungrouped ones are.
                        if (string.IsNullOrEmpty(((Block)b).GroupType))
                            b.GenXaml(m_Env, sw, bStandAlone, bNonSelectable, bSimplified, true);
                    }
                    else if(b.m_class != (int)Pfsobj.CLASS.ANNOTATION)
                        b.GenXaml(m_Env, sw, bStandAlone, bNonSelectable, bSimplified, true);
                }
                // Draw Annotation (KBase)
                foreach (Pfsobj b in m_objects)
                {
                    // Annotations are written after all other objects, so in the Canvas they
                    // render above them.
                    if (b.m_class == (int)Pfsobj.CLASS.ANNOTATION)
                        b.GenXaml(m_Env, sw, bStandAlone, bNonSelectable, bSimplified, true);
                }
            }
            else
            {
                foreach (Pfsobj b in m_objects)
                {
                    // The filter applies only to objects that are Block instances. A null list
                    // writes all of them, and an empty list writes none of them while other
                    // objects are still written.
                    if (selected != null && b is Block)
                    {
                        Block bb = (Block)b;
                        if (!selected.Contains(bb.GetID())) {
                            continue;
                        }
                  }
                    // This branch passes bLabelScale through, while the m_kbase branch always
                    // passes true.
                    b.GenXaml(m_Env, sw, bStandAlone, bNonSelectable, bSimplified, bLabelScale);
                }
            }

            if (bNonSelectable)
            {
                // The transparent rectangle covers the full canvas and is written after every
                // object, so it lies above all of them.
                root = "<Rectangle Width=\"" + m_Env.m_width.ToString() + "\" Height=\"" + m_Env.m_height.ToString() + "\" Canvas.Top=\"0\" Canvas.Left=\"0\" Fill=\"Transparent\" />";
                sw.WriteLine(root);
            }

            if (bStandAlone)
            {
                sw.WriteLine("</StackPanel>");
                sw.WriteLine("</ScrollViewer>");
                sw.WriteLine("</Page>");
            }
            else
            {
                sw.WriteLine("</Canvas>");
            }
        }

        /// <summary>
        /// Same frame as GenXaml, except the standalone Page root does not declare the yy prefix
        /// and a Canvas root always gets the resources. Only Stream and Block objects are written:
        /// streams first, then blocks that are not streams, so block markup renders above the
        /// streams.
        /// </summary>
        public void GenSankeyXaml(StreamWriter sw, bool bStandAlone)
        {
            string root;
            if (bStandAlone)
            {
                root = "<Page xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"\r\n";
            }
            else
            {
                root = "<Canvas xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"\r\n";
                root += "xmlns:yy=\"clr-namespace:PfsCtrl;assembly=PfsCtrl\"\r\n";
            }
            root += "Width=\"" + m_Env.m_width.ToString() + "\" Height=\"" + m_Env.m_height.ToString() + "\">";
            sw.WriteLine(root);

            if (bStandAlone)
            {
                //  $key//PageResource0.xaml
                string resourceKey = pfslib.Properties.Resources.PageResource0;
                sw.WriteLine(resourceKey);
                sw.WriteLine("<ScrollViewer>");
                sw.WriteLine("<StackPanel>");
            }
            else
            {
                sw.WriteLine("<Canvas.Resources>");
                sw.WriteLine("<yy:Multiply x:Key=\"Multiply\" />");
                sw.WriteLine("<yy:Calc x:Key=\"Calc\" />");
                sw.WriteLine("<yy:MCalc x:Key=\"MCalc\" />");
                sw.WriteLine("</Canvas.Resources>");
            }

            foreach (Pfsobj b in m_objects)
            {
                if (b is Stream)
                    b.GenSankeyXaml(m_Env, sw, bStandAlone);
            }
            foreach (Pfsobj b in m_objects)
            {
                if (b is Block && !(b is Stream))
                    b.GenSankeyXaml(m_Env, sw, bStandAlone);
            }

            if (bStandAlone)
            {
                sw.WriteLine("</StackPanel>");
                sw.WriteLine("</ScrollViewer>");
                sw.WriteLine("</Page>");
            }
            else
            {
                sw.WriteLine("</Canvas>");
            }
        }

        /// <summary>
        /// Writes one hidden UserControl per flowsheet, named NormalizedName, then recurses into
        /// subflowsheets. Children are written after the parent's closing tag, so a tree of
        /// flowsheets becomes a flat run of sibling controls. Draw0 runs first.
        /// </summary>
        public void GenXaml0(StreamWriter sw)
        {
            Draw0();

            // This name is the target GenTrigger's setters make visible. GenFlowsheetButton names
            // its radio button "TV" plus the same NormalizedName, so all three methods must agree
            // on it.
            sw.WriteLine("<UserControl Name=\"" + NormalizedName + "\" Visibility=\"Hidden\">");
            sw.WriteLine("<UserControl.Resources>");

            // The result resources and the composition chart control are written only when
            // Components is not empty.
            if (Components.Count > 0)
            {
                GenResultXaml(sw);
            }
            sw.WriteLine("</UserControl.Resources>");

            sw.WriteLine("<Canvas>");
            // The inner Canvas takes its style from the Tag of an element named ZoomTool, which
            // must exist in the markup that hosts these controls.
            sw.WriteLine("<Canvas Style=\"{Binding ElementName=ZoomTool,Path=Tag}\">");

            foreach (Pfsobj b in m_objects)
            {
                // Every object is written in standalone, non-selectable, non-simplified form with
                // label scaling on, with no filtering by class.
                b.GenXaml(m_Env, sw, true, true, false, true);
            }
            sw.WriteLine("</Canvas>");
            if (Components.Count > 0)
            {
                sw.WriteLine("<UserControl Name=\"Composition" + NormalizedName + "\" Style=\"{StaticResource CompositionChart}\"/>");
            }

            sw.WriteLine("</Canvas>");
            sw.WriteLine("</UserControl>");

            foreach (Flowsheet subfs in m_subflowsheets)
            {
                // Each child is resized to this flowsheet's canvas size before its own control is
                // written.
                subfs.Resize(m_Env.m_width, m_Env.m_height);
                subfs.GenXaml0(sw);
            }
        }
        /// <summary>
        /// Writes only the objects in m_queued inside a bare Canvas root that has no Width or
        /// Height, always as non-standalone and selectable.
        /// </summary>
        public void GenXamlQueued(StreamWriter sw)
        {
            string root = "<Canvas xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"\r\n";
            root += "xmlns:yy=\"clr-namespace:PfsCtrl;assembly=PfsCtrl\">";

            sw.WriteLine(root);

            if (m_kbase)
            {
                foreach (Pfsobj b in m_queued)
                {
                    if (b.m_class == (int)Pfsobj.CLASS.BLOCK || b.m_class == (int)Pfsobj.CLASS.UNIT)       // Group Container
                    {
                        // In the m_kbase case, a grouped block or unit is wrapped in its own
                        // Canvas whose Tag joins GroupType and GroupID with a dot: GroupType "G"
                        // with GroupID 3 gives Tag "G.3". Ungrouped ones are written without a
                        // wrapper.
                        if (!string.IsNullOrEmpty(((Block)b).GroupType))
                            sw.WriteLine("<Canvas Tag=\"" + ((Block)b).GroupType + "." + ((Block)b).GroupID + "\">");
                        b.GenXaml(m_Env, sw, false, false, false, true);
                        if (!string.IsNullOrEmpty(((Block)b).GroupType))
                            sw.WriteLine("</Canvas>");
                    }
                    else
                    {
                        b.GenXaml(m_Env, sw, false, false, false, true);
                    }
                }
            }
            else
            {
                foreach (Pfsobj b in m_queued)
                {
                    b.GenXaml(m_Env, sw, false, false, false, true);
                }
            }
            sw.WriteLine("</Canvas>");
        }
        /// <summary>
        /// Writes a TreeViewItem for this flowsheet and recurses before the closing tag, so the
        /// tree mirrors the subflowsheet hierarchy. For MAIN with child B1, the B1 item is nested
        /// inside the MAIN item. All radio buttons share the group "pfd", so checking one clears
        /// the others.
        /// </summary>
        public void GenFlowsheetButton(StreamWriter sw, bool bTop)
        {
            sw.WriteLine("<TreeViewItem IsExpanded=\"true\"><TreeViewItem.Header>");

            // Only the item for the top-level call starts checked; recursive calls always pass
            // false.
            if (bTop)
            {
                sw.WriteLine("<RadioButton Name=\"TV" + NormalizedName + "\" GroupName=\"pfd\" IsChecked=\"true\">" + m_name + "</RadioButton></TreeViewItem.Header>");
            }
            else
            {
                sw.WriteLine("<RadioButton Name=\"TV" + NormalizedName + "\" GroupName=\"pfd\">" + m_name + "</RadioButton></TreeViewItem.Header>");
            }
            foreach (Flowsheet subfs in m_subflowsheets)
            {
                subfs.GenFlowsheetButton(sw, false);
            }
            sw.WriteLine("</TreeViewItem>");
        }
        /// <summary>
        /// For every flowsheet, checking its "TV" radio button makes its UserControl visible, and a
        /// visible control turns that button's background black. Recursion always passes true, so
        /// only the top-level call decides whether the root flowsheet gets the extra triggers.
        /// </summary>
        public void GenTrigger(StreamWriter sw, bool bSubflowsheet)
        {
            sw.WriteLine("<Trigger SourceName=\"TV" + NormalizedName + "\" Property=\"IsChecked\" Value=\"true\" >");
            sw.WriteLine("<Setter TargetName=\"" + NormalizedName + "\" Property=\"Visibility\" Value=\"Visible\" />");
            sw.WriteLine("</Trigger>");
            sw.WriteLine("<Trigger SourceName=\"" + NormalizedName + "\" Property=\"Visibility\" Value=\"Visible\" >");
            sw.WriteLine("<Setter TargetName=\"TV" + NormalizedName + "\" Property=\"Background\" Value=\"Black\" />");
            sw.WriteLine("</Trigger>");

            // Subflowsheets also respond to elements named with the BUTTON, BLOCK and SCALE
            // suffixes. Checking BUTTON shows the control, and hovering over the tree button or
            // BUTTON colours BLOCK and sets SCALE's Tag to "Grow". These elements must exist in
            // the same namescope for the triggers to resolve.
            if (bSubflowsheet)
            {
                sw.WriteLine("<Trigger SourceName=\"" + NormalizedName + "BUTTON\" Property=\"IsChecked\" Value=\"true\" >");
                sw.WriteLine("<Setter TargetName=\"" + NormalizedName + "\" Property=\"Visibility\" Value=\"Visible\" />");
                sw.WriteLine("</Trigger>");
                sw.WriteLine("<Trigger SourceName=\"TV" + NormalizedName + "\" Property=\"IsMouseOver\" Value=\"true\" >");
                sw.WriteLine("<Setter TargetName=\"" + NormalizedName + "BLOCK\" Property=\"Fill\" Value=\"Pink\" />");
                sw.WriteLine("<Setter TargetName=\"" + NormalizedName + "BLOCK\" Property=\"Stroke\" Value=\"Red\" />");
                sw.WriteLine("<Setter TargetName=\"" + NormalizedName + "SCALE\" Property=\"Tag\" Value=\"Grow\" />");
                sw.WriteLine("</Trigger>");
                sw.WriteLine("<Trigger SourceName=\"" + NormalizedName + "BUTTON\" Property=\"IsMouseOver\" Value=\"true\" >");
                sw.WriteLine("<Setter TargetName=\"" + NormalizedName + "BLOCK\" Property=\"Fill\" Value=\"Pink\" />");
                sw.WriteLine("<Setter TargetName=\"" + NormalizedName + "BLOCK\" Property=\"Stroke\" Value=\"Red\" />");
                sw.WriteLine("<Setter TargetName=\"" + NormalizedName + "SCALE\" Property=\"Tag\" Value=\"Grow\" />");
                sw.WriteLine("</Trigger>");
            }

            foreach (Flowsheet subfs in m_subflowsheets)
            {
                subfs.GenTrigger(sw, true);
            }
        }
    }
}
