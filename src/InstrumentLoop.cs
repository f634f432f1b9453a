/*
 * Groups instrument blocks into a named loop. It holds associations naming member tags and signal
 * lines drawn within the loop. The loop is loaded from and written to the P&ID XML form, built
 * from a PFD loop with one association per member, and written as XAML and as ISO, where only the
 * common data and the associations appear.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;

namespace pfslib
{
    public class InstrumentLoop : PIDBlock
    {
        /// <summary>
        /// Each association refers to a member by tag rather than by object.
        /// </summary>
        private List<Association> _associations;
        private List<SignalLine> _signallines;

        public InstrumentLoop(PID parent) : base(parent)
        {
            _associations = new List<Association>();
            _signallines = new List<SignalLine>();
        }

        public string Tag { get { return _common.Tag; } }

        public override void LoadXml(XmlNode root, ShapeCatalog catalog)
        {
            // Unlike other blocks, base loading is skipped: the element name and common data are
            // read here, and any child that is not an Association or a SignalLine is ignored.
            _type = root.Name;

            // Common
            _common.LoadXml(root);

            // indivisual data
            foreach (XmlNode child in root.ChildNodes)
            {
                string name = child.Name;
                switch (name)
                {
                    case "Association":
                        Association asso = new Association();
                        asso.LoadXml(child);
                        _associations.Add(asso);
                        break;

                    case "SignalLine":
                        SignalLine signal = new SignalLine(_parent);
                        // The signal line is listed before it loads, so it is kept even if it is
                        // only partly read.
                        _signallines.Add(signal);
                        signal.LoadXml(child, catalog);
                        break;
                }
            }
        }

        /// <summary>
        /// The version="pid" form, read back by LoadXml.
        /// </summary>
        public override void GenXml(XmlDocument doc, XmlNode rootNode)
        {
            XmlElement loop = AddElement(doc, "InstrumentLoop", rootNode);
            _common.GenXml(doc, loop);
            foreach (Association asso in _associations)
                asso.GenXml(doc, loop);
            foreach (SignalLine signalline in _signallines)
                signalline.GenXml(doc, loop);
        }

        public void ConvertFromPFD(Loop loop, PID pid)
        {
            // ID and Tag take the loop's ID, and every member becomes an association with the same
            // fixed relation text.
            _common.Tag = _common.ID = loop.GetID();

            foreach (Block member in loop.Members)
            {
                Association asso = new Association();
                _associations.Add(asso);
                asso.Tag = member.GetID();
                asso.Type = "is a collection including";
            }
        }

        public override void GenXaml(Pfsenv env, StreamWriter writer)
        {
            // XAML lists only the association tags, followed by each signal line's own markup.
            writer.WriteLine("<yy:InstrumentLoop ID=\"" + _common.ID + "\">");

            foreach (Association asso in _associations)
            {
                writer.WriteLine("<yy:Association ID=\"" + asso.Tag + "\"/>");
            }

            foreach (SignalLine signalline in _signallines)
            {
                signalline.GenXaml(env, writer);
            }

            writer.WriteLine("</yy:InstrumentLoop>");
        }

        /// <summary>
        /// Signal lines are not written to ISO, only the common data and the associations.
        /// </summary>
        public void SaveISO(XmlDocument doc, XmlNode root)
        {
            XmlElement loop = AddElement(doc, "InstrumentLoop", root, false);
            _common.SaveISO(doc, loop);

            foreach (Association asso in _associations)
            {
                asso.SaveISO(doc, loop);
            }
        }
    }
}
