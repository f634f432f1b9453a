using System;
using System.Reflection;
using System.Xml;
using System.IO;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using System.Diagnostics;
using System.Text;
using System.Globalization;

namespace pfslib
{
	public class BkpParser
	{
        protected StreamReader _reader;             //current input for backup parsing
        protected XmlDocument _xmlDoc;              //XML for the backup file
        private XmlElement _curRoot;                //Current XML element for adding lines
        private string _curPath;                    //Path for the current root
        private bool _bSummarySection;              //Sections after this are to be ignored
        private Dictionary<string,BkpUnit> _units;       //List of unit categories
        private Dictionary<string,BkpFormat> _formats;   //List of known display formats
        private Dictionary<string,string> _properties;   //Static rcpropnu data (Aliases, physprop)
        private StreamReader _unitreader;           //File reader for rcunits

        private char[] badchars = new char[] { '/','+','(','*','=','$',',',')',':' };

        /// <summary>
        /// BkpParser CTOR
        /// </summary>

		public BkpParser()
		{
        
        }

        /// <summary>
        /// Opens a text backup file and parses it, returning an XmlDocument
        /// representation of the file
        /// </summary>
        /// <param name="filename">the basename of the file</param>
        /// <returns>An XML Document representation of the backup file</returns>
        public virtual XmlDocument Open(string filename)
        {
            using (_reader = new StreamReader(filename))
            {
                _xmlDoc = new XmlDocument();
                _xmlDoc.LoadXml("<Root></Root>");

                Scan();
                ScanResults();

                if (_unitreader != null)
                    _unitreader.Dispose();

                _reader.Close();
                _reader.Dispose();
            }

            return _xmlDoc;
        }

        /// <summary>
        /// Primary backup scan which is used to read the text backup file data
        /// generating the appropriate XML elements and attributes along the way
        /// </summary>
        protected void Scan()
        {
            _bSummarySection = false;

            _units = new Dictionary<string, BkpUnit>();
            _formats = new Dictionary<string, BkpFormat>();
            _properties = new Dictionary<string, string>();

            ReadUnits();

            string line;
            line = _reader.ReadLine();
            if (line == null)       //If nothing in the file, return
                return;

            int line_pos=0;
            string delimiter;
            string group;
            string section;

            XmlElement oSectNode=null;

            //Set the current root path to the top
            _curPath = "";

            //Setup the header section
            ScanFirstLine(ref line);

            bool bIgnoreItems = false;

            //Continue until end of file
            do
            {
                //See if the group is a section group (beginning with ?) or a
                //property group (beginning with \).
                delimiter = NextDelimiter(ref line, ref line_pos);
                if (delimiter == "$CONFIG")
                {
                    ScanConfigSection();
                    return;
                }
                else
                if (delimiter == "?")   //Section heading
                {
                    group = NextGroup(ref line, ref line_pos, "?");
                    if (!(group.StartsWith("COMPONENTS ") ||
                        group.StartsWith("FLOWSHEET ") ||
                        group.StartsWith("STREAM ") ||
                        group.StartsWith("STREAM-CLASS ") ||
                        group.StartsWith("SETUP GLOBAL") ||
                        group.StartsWith("CALCULATOR ") ||
                        group.StartsWith("DESIGN-SPEC ") ||
                        group.StartsWith("MEASUREMENT ") ||
                        group.StartsWith("TRANSFER ")))
                    {
                        bIgnoreItems = true;
                        goto done;
                    }
                    if (group.StartsWith("HIDE_BUFFER "))
                    {
                        //Hidden section, skip to the end of it
                        SkipTo("END_HIDEBUF", ref line, ref line_pos);
                        goto done;
                    }
                    if (group == "PASTE_ITEMS" || group == "PASTE_PARAMS")
                    {
                        SkipToNext("?", ref line, ref line_pos);
                        goto done;
                    }
                    if (group.StartsWith("STYLESHEET "))
                    {
                        bIgnoreItems = true;
                        SkipTo("\\", ref line, ref line_pos);
                        goto done;
                    }
                    if (group.StartsWith("EOBUFFER"))
                    {
                        while ((line = _reader.ReadLine()) != null)
                        {
                            if (line.Contains(@"\@"))
                            {
                                XmlElement oElem = CreateElement("EOBUFFER", "");
                                _xmlDoc.DocumentElement.AppendChild(oElem);
                                line = _reader.ReadLine();
                                line_pos = 0;
                                goto done;
                            }

                        }
                        goto done;
                    }

                    bIgnoreItems = false;
                    oSectNode = CreateSection(group);
                }
                else
                if (delimiter == @"\")  //Label/Value
                {
                    section = NextGroup(ref line, ref line_pos, @"\");
                    if (_bSummarySection)
                        break;

                    if (!bIgnoreItems)
                    {
                        if (section != "")
                            ReadItem(section, oSectNode);
                    }

                }
done:
                ;
            } while (delimiter != "" && line != null);

        }

        /// <summary>
        /// Parses the first line of the backup creating the HEADER element adding
        /// it and its children to the XML document
        /// </summary>
        /// <param name="line">The first line from the backup file</param>
        private void ScanFirstLine(ref string line)
        {
            if (line.Length > 200)      // Overly long...not a valid first line
                return;

            XmlElement oNode = CreateSection("HEADER");

            int pos=0;
            bool mm = true;
            while (true)
            {
                string word = NextWord(ref line, ref pos);
                if (word == "" || word == ";" || word == "?" || (mm && (word != "MM" && word != "ASPEN")))
                    break;
                mm = false;
                string value = NextWord(ref line, ref pos);
                XmlElement oChild = CreateElement(word, "");
                oChild.InnerText = value;
                oNode.AppendChild(oChild);
            }
        }

        /// <summary>
        /// Parses the config section for certain configuration values that
        /// will be used later. The following tags are read:
        /// 
        /// purebank:
        ///   The value that follows (skipping a leading word starting with APV).
        ///   
        /// initializeicarus:
        ///   The value that follows.
        ///   
        /// submitdata:
        ///   The value that follows "dlopt".
        /// </summary>
        private void ScanConfigSection()
        {
            int line_pos;
            XmlElement oNode = CreateSection("CONFIG");
            while (true)
            {
                string line = _reader.ReadLine();
                line_pos = 0;
                string word = NextWord(ref line, ref line_pos);
                if (word == "" || word == "#")
                    break;

                if (word == "purebank")
                {
                    string value = NextWord(ref line, ref line_pos);
                    if (value.StartsWith("APV"))
                        value = NextWord(ref line, ref line_pos);
                    XmlElement oChild = CreateElement(word, "");
                    oChild.InnerText = value;
                    oNode.AppendChild(oChild);
                    continue;
                }

                if (word == "initializeicarus")
                {
                    string value = NextWord(ref line, ref line_pos);
                    XmlElement oChild = CreateElement(word, "");
                    oChild.InnerText = value;
                    oNode.AppendChild(oChild);
                    continue;
                }

                if (word == "submitdata")
                {
                    string value = NextWord(ref line, ref line_pos);
                    if (value == "dlopt")
                    {
                        value = NextWord(ref line, ref line_pos);
                        XmlElement oChild = CreateElement(word, "");
                        oChild.InnerText = value;
                        oNode.AppendChild(oChild);
                        continue;
                    }
                }

            }
        }

        /// <summary>
        /// Scans the results section (after a specific identifying line
        /// of "$_SUMMARY_FILE magic). Anything after that line is ignored by Aspen...but
        /// we want to use the data
        /// </summary>
        protected void ScanResults()
        {
            string line;
            if (_bSummarySection == false)
            {
                while ((line = _reader.ReadLine()) != null)
                {
                    if (line.StartsWith("$_SUMMARY_FILE"))
                    {
                        _bSummarySection = true;
                        break;
                    }
                }
            }
            if (_bSummarySection == false)
                return;

            int line_pos;

            // Create a node for the Results directly
            XmlElement oResultNode = CreateElement("Results","");
            _xmlDoc.DocumentElement.AppendChild(oResultNode);

            XmlElement dataNode;
            XmlAttribute oAttrib;
            while ((line = _reader.ReadLine()) != null)
            {
                line_pos = 0;
                if (!line.StartsWith(" DSET "))
                    continue;

                line_pos=6;
                string type, model, ID, section, format;
                if (!ParseDSET(line, ref line_pos, out type, out model, out ID, out section, out format))
                    continue;

                XmlElement rootNode = CreateElement(type,ID);
                oResultNode.AppendChild(rootNode);
                oAttrib = _xmlDoc.CreateAttribute("model");     //To refer to the node
                oAttrib.Value = model;
                rootNode.Attributes.Append(oAttrib);

                dataNode = CreateElement(section,ID);
                rootNode.AppendChild(dataNode);
                oAttrib = _xmlDoc.CreateAttribute("format");     //To refer to the node
                oAttrib.Value = format;
                dataNode.Attributes.Append(oAttrib);
                if (!_formats.ContainsKey(format))      //Mark it as a top level definition
                    _formats.Add(format, new BkpFormat(format,1));

                //Process the vector data on the line
                ExtractVectorData(line, ref line_pos, dataNode);
            }

            // Now scan to get those formats and how they were defined
            ScanLSET();
            ScanIDSET(oResultNode);
            ConvertFormat();
            TranslateResults();
        }

        /// <summary>
        /// Parses the first line of a DSET element which identifies that there
        /// is some summary file data that applies
        /// </summary>
        /// <param name="line">The current line</param>
        /// <param name="pos">The character position within the line.
        /// This value will have changed on return</param>
        /// <param name="type">The type of DSET</param>
        /// <param name="model">The model associated with the DSET</param>
        /// <param name="ID">The ID of the DSET, as defined in the Text Backup file</param>
        /// <param name="section">The section of data in the Text Backup</param>
        /// <param name="format">The format used to layout the data</param>
        /// <returns>True if the DSET carries results that are read</returns>
        private bool ParseDSET(string line, ref int pos, out string type, out string model, out string ID, out string section, out string format)
        {
            model = "";
            ID = "";
            section = "";
            format = "";

            type = GetString(ref line, ref pos, false);
            if (type != "BLOCK" && type != "STREAM")
                return false;
            model = GetString(ref line, ref pos, false);
            ID = GetString(ref line, ref pos, false);
            section = GetString(ref line, ref pos, false);

            bool bComputed = false;
            if (type=="BLOCK")
            {
            }
            else
            if (type=="STREAM")
            {
                if (section == "STR_MAIN")
                    bComputed = true;
                else
                if (section == "SUBSATT")
                    bComputed = true;
            }
            if (bComputed)
            {
                format = GetString(ref line, ref pos, false);
                // Throw away the leading @ -- it just means it was user-specified
                if (format[0] == '@')
                    format = format.Substring(1);

                return true;
            }
            return false;
        }

        /// <summary>
        /// Given one of the DSET results lines, adds the XML child elements (value)
        /// that are holding the vector data for the results. A unit reference
        /// between a pair of &lt;&gt; is attached as the Unit attribute of the
        /// preceding value.
        /// </summary>
        /// <param name="line">The current line of output</param>
        /// <param name="pos"></param>
        /// <param name="root"></param>
        private void ExtractVectorData(string line, ref int pos, XmlNode root)
        {
            string word = NextWord(ref line, ref pos);
            if (word != "(")        // The vector data must start with a parenthesis
                return;

            XmlElement parent = null;
            while (true)
            {
                word = NextWord(ref line, ref pos);
                if (word == "" || word == ")")
                    break;
                if (word[0] == '<')
                {
                    int endpos = word.IndexOf('>');
                    if (endpos > 0)
                    {
                        string unit = word.Substring(1, endpos - 1);
                        if (parent != null)
                        {
                            XmlAttribute oAttr = _xmlDoc.CreateAttribute("Unit");    //Name the data value as we know it - force to be the correct #
                            oAttr.Value =  unit;
                            parent.Attributes.Append(oAttr);
                        }
                    }
                    continue;
                }

                XmlElement element = CreateElement("value"," ");
                XmlAttribute attribute = _xmlDoc.CreateAttribute("Value");
                if (word == "0.D0")
                    word = "0.0";
                else
                if (word.Contains("D+") || word.Contains("D-"))
                {
                    try
                    {
                        word=double.Parse(word.Replace("D","e"),CultureInfo.InvariantCulture.NumberFormat).ToString("F6",CultureInfo.InvariantCulture.NumberFormat);
                    }
                    catch { }
                }
                attribute.Value = word;
                element.Attributes.Append(attribute);
                root.AppendChild(element);
                parent = element;
            }
        }

        /// <summary>
        /// The line format doesn't provide enough information on how to unravel
        /// the results if there are nested sets, or variables names. To clean that
        /// up, once the format is known, we have to go scan the backup file for certain
        /// keywords which will tell us what to do to unravel the results.
        /// </summary>
        private void ScanLSET()
        {
            //Start over at the beginning of the file
            _reader.BaseStream.Seek(0, SeekOrigin.Begin);
            _reader.DiscardBufferedData();

            string line;
            string prefix = " LSET ";
            int line_skip;
            while((line = _reader.ReadLine()) != null)
            {
                if (line.StartsWith(prefix))
                {
                    line_skip = prefix.Length;
                    string id = NextWord(ref line, ref line_skip);     //Get Name (an ID)
                    if (_formats.ContainsKey(id))
                    {
                        BkpFormat oFormat = _formats[id];
                        string setline="";
                        int level=0;
                        while (true)
                        {
                            string word = NextWord(ref line, ref line_skip);
                            if (word == "")
                                break;
                            setline += word + " ";
                            if (word == "(") { level += 1; continue; }
                            if (word == @")") if ((level -= 1) == 0) break; else continue;
                            if (word[0] == '%')         // Pointer to another format
                            {
                                word = word.Substring(1);
                                if (!_formats.ContainsKey(word))
                                    _formats.Add(word,new BkpFormat(word,2));
                            }

                        }
                        oFormat.Definition = setline;
                    }
                    //continue with the other lines in the file
                }
            }
        }

        /// <summary>
        /// Scans the file for the IDSET entries. These entries tell what information
        /// the LSET refers to for figuring out which vector value apply to what F/S Class
        /// or substream, or the names of those classes.
        /// </summary>
        /// <param name="root">root from which to cascade</param>
        private void ScanIDSET(XmlNode root)
        {
            //Start over at the beginning of the file
            _reader.BaseStream.Seek(0, SeekOrigin.Begin);
            _reader.DiscardBufferedData();

            string line;
            string prefix = " IDSET ";
            int line_skip;
            while((line = _reader.ReadLine()) != null)
            {
                if (line.StartsWith(prefix))
                {
                    line_skip = prefix.Length;

                    //Get Name (an ID)
                    string id = NextWord(ref line, ref line_skip);

                    //Get the word within the first group to see if it is COMPONENTS or PROPERTIES
                    int level = 0;
                    string type="";
                    while (true)
                    {
                        string word = NextWord(ref line, ref line_skip);
                        if (word == "")
                            break;
                        if (word == "(") { level += 1; continue; }
                        if (word == @")") break;
                        if (level == 1)
                            type = word;

                    }
                    if (type == "TRAY_NO" && !_formats.ContainsKey(id))      //Mark it as a top level definition
                        _formats.Add(id, new BkpFormat(id, 2));

                    if (_formats.ContainsKey(id))
                    {
                        BkpFormat oFormat = _formats[id];
                        oFormat.Category = type;
                        string setline="";
                        int index=0;
                        while (true)
                        {
                            string word = NextWord(ref line, ref line_skip);
                            if (word == "")
                                break;
                            if (word == "(") { level += 1; continue; }
                            if (word == @")") if (level != 2) continue; else break;
                            if (oFormat.Category == "COMPONENTS" || oFormat.Category=="SUBSTREAM")
                            {
                                oFormat.AddItem(word);
                                ++index;
                            }
                            else
                            if (oFormat.Category == "TRAY_NO")
                            {
                                if (word != "0")
                                {
                                    XmlNode oNode = _xmlDoc.CreateElement("TRAY-NO");
                                    XmlAttribute oAttr = _xmlDoc.CreateAttribute("ID");
                                    oAttr.Value = oFormat.Name;
                                    oNode.Attributes.Append(oAttr);
                                    root.AppendChild(oNode);
                                }
                            }
                            else
                            if (oFormat.Category == "PROPERTIES" && word[0] != '*')
                            {
                                if (word[0] == '<')     //Unit reference
                                {
                                    int endpos = word.IndexOf('>');
                                    if (endpos > 0)
                                    {
                                        // Set the unit code of the current item
                                        // we'll later need to convert it
                                        string unit = word.Substring(1, endpos - 1);
                                        oFormat.SetUnit(index, unit);
                                    }
                                }
                                else
                                {
                                    if (!_properties.ContainsKey(word))
                                        _properties.Add(word,"");
                                    oFormat.AddItem(word);
                                    ++index;
                                }
                            }
                            setline += word + " ";
                        }
                        oFormat.Definition = setline;
                    }
                    //continue with the other lines in the file
                }
            }
        }

        /// <summary>
        /// Reads the unit of measure file for aspen thermodynamic, economic, physical, etc.
        /// documenting all of the possible unit bases that Aspen can use. Along withe those names,
        /// this settings file also includes the ID that the summary file refers to with the <ID> that
        /// helps us locate the right units to use for translation and naming
        /// </summary>
        private void ReadUnits()
        {
            Assembly execAssembly = Assembly.GetCallingAssembly();
            _unitreader = new StreamReader(execAssembly.GetManifestResourceStream("pfslib.rcunits.dat"));

            string line;
            int line_skip;
            int linecount=0;

            int skip = 0;
            String unittype;
            string preskip;

            while ((line = _unitreader.ReadLine()) != null)
            {
                if (line.StartsWith("/*"))
                    continue;
                if (++linecount<3)          // Skip the read info comment
                    continue;

                //Each detail line is given in a category and a display unit.
                //Create an appropriate lookup table for a display unit to
                //the index

                //First for the category
                if (skip > 0)   //Skip over related subcategories of that category which are not for display
                {
                    skip -= 1;                        
                    continue;                      
                }          
                line_skip=0;
                preskip = GetString(ref line, ref line_skip, false);
                //Look for the end table
                if (preskip == "ENDTABLE")
                        break;
                preskip = Int32.Parse(preskip).ToString();
                unittype = GetString(ref line, ref line_skip, false);
                string predesc = GetString(ref line, ref line_skip, false);
                skip = Int32.Parse(unittype);            // Skip after a number

                _units.Add(preskip,new BkpUnit(preskip,predesc,linecount,skip));


                //Skip over the rest as they are not necessary for our
                // purposes -- just look for matches on what we did read.
            }
        }

        /// <summary>
        /// The rcpropnu file reads the various properties (descriptions) from the
        /// database and associates them with a longer description, the units, etc.
        /// this will be used later in the result translation process, by name, so that
        /// we can convert to English for the user. Unfortunately due to the variable
        /// nature of the runtime results (categories, etc.), we can't do this in advance.
        /// </summary>
        private void ConvertFormat()
        {
            Assembly execAssembly = Assembly.GetCallingAssembly();
            StreamReader oReader = new StreamReader(execAssembly.GetManifestResourceStream("pfslib.rcpropnu.dat"));

            string line;
            int line_skip;
            int linecount=0;

            //Load up rcpropnu
            while ((line = oReader.ReadLine()) != null)
            {
                if (line.StartsWith("/*"))
                    continue;
                if (++linecount<3)          // Skip the read info comment
                    continue;

                line_skip= 0;
                string preskip = GetString(ref line, ref line_skip, false);
                if (_properties.ContainsKey(preskip))
                {
                    string s = GetString(ref line, ref line_skip, false);
                    _properties[preskip] = s;
                    continue;
                }
            }

            //Convert the properties
            foreach (KeyValuePair<string,BkpFormat> pair in _formats)
            {
                string name = pair.Key;
                BkpFormat f = pair.Value;
                int itemcount = f.Items;
                string itemname, unitcode;
                for (int i = 0; i < itemcount; ++i)
                {
                    itemname = f.GetItem(i, out unitcode);
                    if (_properties.ContainsKey(itemname))
                        itemname = _properties[itemname];
                    if (_units.ContainsKey(unitcode))
                    {
                        BkpUnit unit = _units[unitcode];
                        unitcode = unit.Category;
                        unit.Referenced = true;
                    }
                }
            }
            _unitreader.BaseStream.Seek(0, SeekOrigin.Begin);
            _unitreader.DiscardBufferedData();

            //Load up a reference to the different units that we'll be using
            linecount = 0;
            foreach (KeyValuePair<string, BkpUnit> pair in _units)
            {
                string key = pair.Key;
                BkpUnit bkpunit = pair.Value;
                if (bkpunit.Referenced && !bkpunit.Loaded)
                {
                    LoadUnit(bkpunit, ref linecount);
                }
            }

            oReader.Dispose();

        }

        /// <summary>
        /// Given the list of basic units, loads a reference to the full category
        /// set of units so that we can convert them properly
        /// </summary>
        /// <param name="unit">The list of basis</param>
        /// <param name="linecount">The current line position of the reader</param>
        private void LoadUnit(BkpUnit unit,ref int linecount)
        {
            string line;
            int line_pos;

            //Skip down to the current line
            int skip = unit.Position;
            while (linecount < skip)
            {
                line = _unitreader.ReadLine();
                if (line.StartsWith("/*"))
                    continue;
                linecount +=1;
            }

            //Now load it up
            int rules = unit.Count;
            for (int i = 0;i < rules; ++i)
            {
                line = _unitreader.ReadLine();
                linecount += 1;
                line_pos = 0;
                string preskip = GetString(ref line, ref line_pos, false);
                unit.AddUnit(i,preskip);
            }

            unit.Loaded=true;
        }

        /// <summary>
        /// Once we have gathered the information from the rest of
        /// the backup file, we need to translate the contents of
        /// each of the results nodes in the XML file by
        /// using the available units, the coding associated with
        /// those units, and the description information.
        /// </summary>
        private void TranslateResults()
        {
            XmlNodeList nl;
            nl = _xmlDoc.SelectNodes("/Root/Results/*/*");
            foreach (XmlNode nd in nl)
            {
                // Retrieve the format that was identified
                string prefix = nd.Attributes["format"].Value;
                if (_formats.ContainsKey(prefix))
                {
                    string blockid = nd.Attributes["Name"].Value;
                    try
                    {
                        BkpFormat bkpformat = _formats[prefix];
                        if (!bkpformat.Parsed)          //Not previously parsed - may have been parsed when a substream link requires it
                            ParseLSET(bkpformat, nd);

                        //Now we'll walk the XML values and update the name, and convert the value
                        XmlNodeList recs = nd.SelectNodes(@"value");
                        int max = bkpformat.Items;
                        int ipos = 0;
                        foreach (XmlNode record in recs)
                        {
                            if (ipos < max)
                            {
                                try
                                {
                                    string newname, unitcode;
                                    //Get the name of the attribute from the format definition list
                                    newname = bkpformat.GetItem(ipos, out unitcode);
                                    record.Attributes["Name"].Value = newname;              //It might be a COMPONENT's name as well
                                    //It might have a units attribute - if it does, we have to convert it to a name that we can use with
                                    //the units conversion information
                                    //unitcode is the reference into the _rcunits data for getting the right units to use in conversion
                                    string conv;
                                    if (unitcode != "" && record.Attributes["Unit"] != null)
                                    {
                                        //lookup unitcode to see the separated unit code and unitref (position in format)
                                        BkpUnit unit = (BkpUnit)_units[unitcode];
                                        int unitref = Int32.Parse(record.Attributes["Unit"].Value);     //Because there are no attributes in the engineering backup
                                        //Convert it to the string of the unit to use
                                        record.Attributes["Unit"].Value = unit.GetUnit(unitref - 1);
                                    }

                                    conv = bkpformat.GetComponent(ipos);
                                    if (conv != "")
                                    {
                                        XmlAttribute oAttr=_xmlDoc.CreateAttribute("Component");
                                        oAttr.Value = conv;
                                        record.Attributes.Append(oAttr);
                                    }
                                    conv = bkpformat.GetSubstream(ipos);
                                    if (conv != "")
                                    {
                                        XmlAttribute oAttr=_xmlDoc.CreateAttribute("Substream");
                                        oAttr.Value = conv;
                                        record.Attributes.Append(oAttr);
                                    }
                                }
                                catch { }

                            }
                            ++ipos;
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// As there may have been follow-on line length setups, the LSET reported
        /// on the data that is described with the IDSET sections. The word order
        /// determines how to break it down and parse through it until we know how
        /// to describe it in our own XML file
        /// </summary>
        /// <param name="bkpformat">The definition structure (LSET)</param>
        /// <param name="root">The root node provide the vector content</param>
        private void ParseLSET(BkpFormat bkpformat, XmlNode root)
        {
            string line = bkpformat.Definition;

            int line_pos=0;
            int level = 0;
            int start_pos=0;
            BkpFormat oCompFormat = null;
            bool bFlag = false;      // Since this is not using scope, should be OK...
            while (true)
            {
                string word = GetString(ref line, ref line_pos, false);
                if (word == "")
                    break;
                if (word == "(")
                {
                    level += 1;
                    start_pos = bkpformat.Items;
                    continue;
                }
                if (word == @")")
                {
                    level -= 1;
                    continue;
                }
                if (word == "&")
                {
                    bFlag = true;
                    continue;
                }
                if (word[0]=='%')
                {
                    word = word.Substring(1);
                    if (_formats.ContainsKey(word))
                    {
                        BkpFormat itemformat = _formats[word];
                        if (itemformat.Category == "COMPONENTS")
                        {
                            oCompFormat = itemformat;
                            continue;
                        }
                        if (itemformat.Category == "SUBSTREAM")
                        {
                            string preskip;
                            string subname = itemformat.GetItem(0, out preskip);
                            int max=bkpformat.Items;
                            for (int i = start_pos; i<max;)
                                bkpformat.SetSubstream(++i, subname);
                            continue;
                        }
                        if (itemformat.Category == "PROPERTIES")
                        {
                            if (bFlag && oCompFormat != null)
                            {
                                LoadLSETItem(bkpformat, itemformat, oCompFormat);
                                bFlag=false;
                                oCompFormat = null;
                            }
                            else
                                LoadLSETItem(bkpformat, itemformat, null);
                            continue;
                        }
                    }
                    continue;
                }

            }
            bkpformat.Parsed = true;
        }

        /// <summary>
        /// Given the LSET reference, load the appropriate formats, adding each component
        /// as we want to view the results in a grid by component, substream
        /// </summary>
        /// <param name="lsetformat">LSET format</param>
        /// <param name="itemformat">The PROPERTIES format with one or more items</param>
        /// <param name="componentformat">The optional COMPONENTS format with one or more items</param>
        private void LoadLSETItem(BkpFormat lsetformat, BkpFormat itemformat, BkpFormat componentformat)
        {
            int max = itemformat.Items;
            string name, unitRef;
            for (int j = 0; j < max; ++j)
            {
                name = itemformat.GetItem(j, out unitRef);
                if (_properties.ContainsKey(name))
                    name = _properties[name];
                if (componentformat == null)
                {
                    lsetformat.AddItem(name);
                    int k = lsetformat.Items;
                    if (unitRef != "")
                        lsetformat.SetUnit(k, unitRef);
                }
                else
                {
                    XmlNode componentRoot=_xmlDoc.SelectSingleNode("/Root/COMPONENTS/MAIN/COMPONENTS");
                    int max1 = componentformat.Items;
                    string cid, dbname;
                    for (int i = 0; i < max1; ++i)
                    {
                        cid = componentformat.GetItem(i, out dbname);
                        string path = "/Root/COMPONENTS/MAIN/COMPONENTS/Element[CID='" + cid + @"']/DBNAME1/text()";
                        XmlNode cidnode=_xmlDoc.SelectSingleNode(path);
                        if (cidnode!=null)
                            cid = cidnode.InnerText;
                        else
                        if (componentRoot!=null)
                        {
                            XmlNode newnode=_xmlDoc.CreateElement("Element");
                            XmlNode childnode = _xmlDoc.CreateElement("DBNAME1");
                            childnode.InnerText=cid;
                            newnode.AppendChild(childnode);
                            componentRoot.AppendChild(newnode);
                        }
                        lsetformat.AddItem(name);
                        int k = lsetformat.Items;
                        if (unitRef != "")
                            lsetformat.SetUnit(k, unitRef);
                        lsetformat.SetComponent(k, cid);
                    }
                }
            }

        }
        /// <summary>
        /// Create a new XML element based upon the line from the line file
        /// </summary>
        /// <param name="line">The full line from the input file</param>
        /// <returns>The new XML element</returns>
        private XmlElement CreateSection(string line)
        {
            //First create the name and the section
            string streamname = "";
            string element;
            string prefix="";
            if (line.StartsWith("%M "))
            {
                line=line.Substring(3);
            }
            int pos;

            pos=line.Length-1;
            bool inWord = false;
            while (pos >= 0)
            {
                char c = line[pos];
                if (c == '"')
                {
                    if (inWord) break;
                        inWord = true; 
                }
                else
                    if (!inWord && c == ' ')
                        break;
                pos -= 1;
            }
            if (pos < 0)
                element = line;
            else
            {
                element = line.Substring(pos + 1);     // Skip over space
                if (inWord)                               // Remove quotes
                    element = element.Substring(0,element.Length-1).Trim();

                prefix = line.Substring(0, pos);       // Section without leaf node name
            }
            if (prefix.StartsWith("STREAM "))
            {
                streamname = element;
                element = "Stream";
            }

            XmlElement oNode = CreateElement(element, streamname);

            if (pos < 0)            // Top level section
            {
                _curRoot = null;
                AddToRoot(oNode);
            }
            else
            if (prefix == _curPath) // Same level -- just add it to the current tree
            {
                AddToRoot(oNode);
            }
            else if (_curPath == "") // First time also just add it top level
            {
                CreatePrefix(prefix);
                AddToRoot(oNode);
            }
            else                    // Backtrack as necessary to add it in the right place
            {
                BacktrackPrefix(prefix);
                AddToRoot(oNode);
            }

            //Set the current root path
            _curRoot = oNode;
            _curPath = line;

            return oNode;
        }

        /// <summary>
        /// Given a prefix, the child tags that were not yet created should be created
        /// before they can be used
        /// </summary>
        /// <param name="prefix">The prefix line of a text file"</param>
        private void CreatePrefix(string prefix)
        {
            int pos;
            pos=0;
            while (true)
            {
                string element = GetString(ref prefix, ref pos,false);
                if (element == "")      // Shouldn't really happen...
                {
                    break;
                }
                XmlElement oNode = CreateElement(element,"");
                if (_curRoot == null)
                    AddToRoot(oNode);
                else
                    AddToRoot(oNode);
                _curRoot = oNode;
            }

        }

        private void BacktrackPrefix(string prefix)
        {
            string leaf = "";
            while (true)
            {
                XmlElement oNode = _curRoot.ParentNode as XmlElement;
                if (oNode == null || oNode.Name == "Root")
                {
                    // Need to add a prefix
                    _curRoot = null;
                    if (leaf != "")
                        prefix = prefix + " " + leaf;
                    CreatePrefix(prefix);
                    return;
                }

                string oldpath = oNode.Attributes["Path"].Value;
                if (oldpath == prefix)
                {
                    // Found the prefix node, setup the new prefix
                    _curRoot = oNode;
                    if (leaf != "")
                        CreatePrefix(leaf);
                    return;
                }
                //Don't backtrack too far
                if (prefix.StartsWith(oldpath+" "))
                {
                    //The new path is a child of the old path
                    prefix = prefix.Substring(oldpath.Length + 1);
                    _curRoot = oNode;
                    if (leaf != "")
                        prefix = prefix + " " + leaf;
                    CreatePrefix(prefix);
                    return;
                }

                while (oldpath.StartsWith(prefix + " "))     //Old path is below the new prefix. We'll keep going up
                {
                    _curRoot = oNode;
                    oNode = _curRoot.ParentNode as XmlElement;
                    oldpath = oNode.Attributes["Path"].Value;
                    if (oldpath == prefix)
                    {
                        //Found matching prefix
                        _curRoot = oNode;
                        return;
                    }
                }

                int separator = prefix.LastIndexOf(' ');
                if (separator < 0)
                {
                    _curRoot = null;
                    if (leaf != "")
                        prefix = prefix + " " + leaf;
                    CreatePrefix(prefix);
                    return;
                }
                if (leaf != "")
                    leaf = " " + leaf;
                leaf = prefix.Substring(separator + 1) + leaf;
                prefix = prefix.Substring(0, separator);
                _curRoot = oNode;
            }
        }

        /// <summary>
        /// Verify the name is a valid XML element name
        /// </summary>
        /// <param name="name">The full string value to test</param>
        /// <returns>True if it is invalid</returns>
        private bool InvalidName(string name)
        {
            if (Char.IsDigit(name[0]))
                return true;
            if (name.IndexOfAny(badchars) >= 0)
                return true;
            return false;

        }

        /// <summary>
        /// Create an XML Element node in the XML Backup file
        /// </summary>
        /// <param name="element">The name of the element to create</param>
        /// <param name="name">The name attribute of the element to create</param>
        /// <returns></returns>
        protected XmlElement CreateElement(string element,string name)
        {
            XmlElement oNode;

            try
            {
                // This brute-force method seems to be the best way to verify invalid names...
                if (InvalidName(element))
                {
                    name = element;
                    element = "ESCAPE";
                }

                oNode = _xmlDoc.CreateElement(element);
                if (name!="")
                {
                    XmlAttribute oAttr=_xmlDoc.CreateAttribute("Name");
                    oAttr.Value = name;
                    oNode.Attributes.Append(oAttr);
                }

            }
            catch
            {
                oNode = null;
            }

            return oNode;
        }

        /// <summary>
        /// Add a node to the tree by replacing it in the hierarchy by the parent
        /// </summary>
        /// <param name="oNode">The node to add</param>
        private void AddToRoot(XmlElement oNode)
        {
            string element = oNode.Name;
            string prefix;
            if (_curRoot == null)
                prefix = element;
            else
                prefix = _curRoot.Attributes["Path"].Value + " " + element;
            XmlAttribute oAttr;
            oAttr=_xmlDoc.CreateAttribute("Path");
            oAttr.Value = prefix;
            oNode.Attributes.Append(oAttr);

            if (_curRoot == null)
                _xmlDoc.DocumentElement.AppendChild(oNode);
            else
                _curRoot.AppendChild(oNode);
        }

        /// <summary>
        /// Parse one line of the backup file. This represents a data element value pair.
        /// </summary>
        /// <param name="line">The line to parse</param>
        /// <param name="oRoot">The root node in which to add the child value</param>
        private void ReadItem(string line,XmlElement oRoot)
        {
            bool bComponents = false;
            if (line.IndexOf(" / ") >= 0 || line.StartsWith(@"COMPONENTS "))
            {
                bComponents = true;
            }
            //First take off all of the keywords and continue to parse until we reach the end of the line
            int pos=0;
            string name;
            name = GetString(ref line, ref pos, false);

            XmlElement oAttrib = CreateElement(name,"");
            oRoot.AppendChild(oAttrib);
            XmlElement componentroot = null;
            if (bComponents)
            {
                componentroot = CreateElement("Element", "");
                oAttrib.AppendChild(componentroot);
            }

            string subval;
            XmlElement actualnode = null;
            while (true)    // While more data on the line
            {
                string word = GetString(ref line, ref pos, false);
                if (word == "/")    // Another component
                {
                    componentroot = CreateElement("Element", "");
                    oAttrib.AppendChild(componentroot);
                    word = GetString(ref line, ref pos, false);
                }

                if (word == "")
                    break;
                name = word;
                word = GetString(ref line, ref pos, false);
                if (word == "=")
                {
                    XmlElement dataElement;
                    if (name == "DESCRIP")
                    {
                        //Looking for the closing paranthesis
                        int parenEnd = line.LastIndexOf(')');
                        if (parenEnd > 0)
                        {
                            subval = line.Substring(pos + 3, parenEnd - pos - 3);
                            pos = parenEnd + 1;
                        }
                        else
                            subval = "None";
                    }
                    else
                        subval=GetString(ref line, ref pos, true);

                    dataElement = CreateElement(name, "");
                    if (bComponents)
                    {
                        componentroot.AppendChild(dataElement);
                    }
                    else
                        oAttrib.AppendChild(dataElement);

                    if (subval.StartsWith("\"") && subval.EndsWith("\""))
                        subval = subval.Substring(1,subval.Length-2);
                    
                    if (subval!="{empty}")
                        dataElement.InnerText = subval;
                    actualnode = dataElement;
                    continue;
                }

                if (!name.StartsWith("<"))
                    continue;
                if (!name.EndsWith(">"))
                    continue;
                if (!word.StartsWith("<"))
                    continue;
                if (!word.EndsWith(">"))
                    continue;

                if (actualnode==null)
                    continue;
                //Add the attribute of <unit> to CategoryName
                string unitkey = name.Substring(1, name.Length - 2);
                if (unitkey == "-89")
                   unitkey = "11";
                else
                if (unitkey == "-80")
                   unitkey = "10";
                else
                if (unitkey == "-99")
                   unitkey = "12";


                try
                {
                    BkpUnit unit = (BkpUnit)_units[unitkey];
                    if (unit == null)
                        continue;
                    if (!unit.Loaded)       //Not loaded yet, so load it up from the unit category file
                    {
                        _unitreader.BaseStream.Seek(0, SeekOrigin.Begin);
                        _unitreader.DiscardBufferedData();
                        int linecount = 0;
                        unit.Referenced = true;
                        LoadUnit(unit, ref linecount);
                    }
                    int unitref = Int32.Parse(word.Substring(1,word.Length-2));     //Because there are no attributes in the engineering backup
                    XmlAttribute oAttr;
                    oAttr=_xmlDoc.CreateAttribute("Unit");    //Name the data value as we know it - force to be the correct #
                    oAttr.Value =  unit.GetUnit(unitref - 1);
                    actualnode.Attributes.Append(oAttr);
                }
                catch { }
            }
        }

        /// <summary>
        /// Helper function, when we don't need to parse (only discard) data in the
        /// input file
        /// </summary>
        /// <param name="keyword">The keyword to search for</param>
        /// <param name="line">The current line being scanned</param>
        /// <param name="pos">The position within the line</param>
        private void SkipTo(string keyword, ref string line,ref int pos)
        {
            string word;
            while (true)
            {
                word = NextWord(ref line, ref pos);
                if (word == "")
                    break;
                if (word == keyword)
                    break;
            } ;
        }

        /// <summary>
        /// Helper function which is used to skip until another known element
        /// is found. This is important because sometimes the sections before the
        /// data is where the memory reference data is located, and that seems to
        /// be deprecated information. The next level that really has the data we
        /// are seeking are the "?" that can be found.
        /// </summary>
        /// <param name="keyword">The text to search for</param>
        /// <param name="line">The current line (will be updated)</param>
        /// <param name="pos">The position within the current line(will be updated)</param>
        private void SkipToNext(string keyword, ref string line, ref int pos)
        {
            while ((line=_reader.ReadLine())!=null)
            {
                if (line.Contains(keyword))
                {
                    pos=line.IndexOf(keyword);
                    break;
                }
            }
        }

        /// <summary>
        /// Parse the line to see if there is more information. The information is
        /// based upon a delimiter the separates it.
        /// </summary>
        /// <param name="line">The current line being scanned</param>
        /// <param name="pos">The position within the line</param>
        /// <returns></returns>
        private string NextDelimiter(ref string line,ref int pos)
        {
            string word;
            string retVal="";
            while (true)
            {
                word = NextWord(ref line, ref pos);
                if (word == "")
                    break;
                if (word=="?" || word=="\\" || word == @"$CONFIG")
                {
                    retVal=word;
                    break;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Scan a series of words up to, but not including a delimter.
        /// This will return a string of words up until the point where the
        /// delimiter given is found
        /// </summary>
        /// <param name="line">The current line being scanned</param>
        /// <param name="pos">The position within the line</param>
        /// <param name="delimiter">The delimiter to search for</param>
        /// <returns></returns>
        private string NextGroup(ref string line, ref int pos, string delimiter)
        {
            string word;
            string retVal = "";
            int pos1 = 0;
            while (true)
            {
                if (retVal == "DESCRIP DESCRIP =")
                    word = NextText(ref line, ref pos);
                else
                    word = NextWord(ref line, ref pos);
                if (word == "")
                    break;
                if (word == delimiter)
                {
                    if (pos1 == 0)
                        continue;
                    break;
                }
                if (pos1++ > 0)
                    retVal += " ";
                retVal += word;
            }
            return retVal;
        }

        /// <summary>
        /// Return the text up to the next backslash, leaving out any quotes.
        /// 
        /// The text may continue over several lines; when the line ends the
        /// next line of the file is read
        /// </summary>
        /// <param name="line">The current line data</param>
        /// <param name="pos">The position of the text parser</param>
        /// <returns>The text found</returns>
        private string NextText(ref string line, ref int pos)
        {
            StringBuilder sb = new StringBuilder();

            while (pos < line.Length)
            {
                if (line[pos] == '\\')
                    break;
                if (line[pos] != '"')
                    sb.Append(line[pos]);
                ++pos;
                if (pos == line.Length)
                {
                    //Read the next line in the file and start over
                    line = _reader.ReadLine();
                    if (line == null)
                        break;
                    pos = 0;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Return the next word which is not enclosed by quotes. It will parentheses,
        /// unless they are quoted. The point of this function is to trim out strings that
        /// are known to be quote delimited from other output
        /// 
        /// In addition, the parser can scan multi-lines if the line ends while scanning
        /// for parenthesis
        /// </summary>
        /// <param name="line">The current line data</param>
        /// <param name="pos">The position of the nextword parser</param>
        /// <returns>The next word or "" if at the end of the line & no more words</returns>
        private string NextWord(ref string line, ref int pos)
        {
            string word;
            while (true)
            {
                word = GetString(ref line, ref pos, false);     //Get the next value in the file
                if (word!="")       // But scan until we have a word, 
                    break;
                line = _reader.ReadLine();      //Read the next line in the file and start over
                if (line == null)
                    return "";
                if (line.StartsWith("$_SUMMARY_FILE"))
                {
                    _bSummarySection = true;     // Quit scanning if we find this keyword
                    return "";
                }
                pos = 0;
                continue;
            }
            if (word.StartsWith("GRAPHICS_BACKUP"))     //Old file format; quit here
            {
                if ((line = _reader.ReadLine()) != null)
                    if ((line = _reader.ReadLine()) != null)
                        if (line.StartsWith("$CONFIG"))
                            return "$CONFIG";
                return "";
            }
            return word;
        }

        /// <summary>
        /// Given the line and the position within it, skip over spaces
        /// and scan the next word off of the line. IF bGrouped is true and
        /// the next character is a parenthesis, consider that part of the
        /// word provided for the line. 
        /// </summary>
        /// <param name="line">The string</param>
        /// <param name="pos">The position on the line</param>
        /// <param name="bGrouped">How to handle parenthesis</param>
        /// <returns>The word, or "" if there is none or the line can't be read</returns>
        private string GetString(ref string line, ref int pos,bool bGrouped)
        {
            int orig;
            try
            {
                if (pos >= line.Length)
                    return "";
                while (pos<line.Length && line[pos] == ' ')
                    pos += 1;
                if (pos >= line.Length)
                    return "";
                orig=pos;

                char ch = line[pos];
                if (bGrouped && line[pos] == '(')
                {
                    pos = (orig = pos + 1);
                    int parens=0;
                    while (pos<line.Length)
                    {
                        char c=line[pos];
                        if (c == '(')
                            ++parens;
                        if (c == ')')
                            if (parens-- == 0)
                                break;
                        pos += 1;
                    }
                    pos += 1;
                    return line.Substring(orig, pos-orig-1);
                }
                if (line[pos]== '"')
                {
                    string output = "";
                    pos+=1;

                    bool bAdded = false;
                    while (pos < line.Length)
                    {
                        //Next quote...
                        if (line[pos] == '"')
                        {
                            if (pos+1 < line.Length && line[pos+1] == '"')
                                ++pos;
                            else
                                break;
                        }

                        if (line[pos] == ' ')
                            bAdded = true;

                        pos+=1;
                        if (pos >= line.Length)
                        {
                            int len=pos-orig+1;
                            if (bAdded)
                            {
                                if (orig < 0)
                                    orig = 0;
                                if (len+orig >= line.Length)
                                    len = line.Length - orig;
                                output += line.Substring(orig, len);
                            }
                            else
                            {
                                if (len+orig+1 >= line.Length)
                                    len = line.Length - orig - 1;
                                output += line.Substring(orig+1, len);
                            }


                            //Go to the next line
                            line = _reader.ReadLine();
                            orig = -1;
                            pos = 0;
                            bAdded = false;
                            continue;
                        }
                    }
                    pos += 1;

                    if (bAdded)
                    {
                        if (orig < 0)
                            orig = 0;

                        int len;

                        len = pos - orig;
                        if (len+orig >= line.Length)
                            len = line.Length - orig;

                        
                        output += line.Substring(orig, len);
                    }
                    else
                    {
                        int len;
                        len = pos-2-orig;
                        if (len+orig+1 >= line.Length)
                            len = line.Length-orig-1;
                        output += line.Substring(orig + 1, len);
                    }

                    if (output == "")
                        output = "{empty}";
                    else
                    if (output[0]=='"' && output[output.Length-1] != '"')
                        output += "\"";

                    return output;
                }

                if (line[pos] == '(' || line[pos] == ')')
                {
                    pos++;
                    return line.Substring(orig, pos - orig);
                }

                int parencount=0;
                while(pos < line.Length)
                {
                    if (line[pos] == ' ')
                        break;
                    if (line[pos] == '(')
                        ++parencount;
                    if (line[pos] == ')')
                        if (parencount-- == 0)
                            break;
                    pos += 1;
                }

                return line.Substring(orig, pos - orig);
            }
            catch (Exception)
            {
                return "";
            }
        }
	}
}
