/*
 * Turns a flowsheet into markup in two formats: SVG, with or without script hooks, and XAML, as
 * either a whole Page or a bare Canvas. GenSvg writes the root element and metadata, then lets
 * each object draw itself through Pfsobj.GenSvg. In the interactive form it also nests hidden sub
 * flowsheet groups through GenSvg2 and copies in panel markup embedded in the assembly.
 * GenXamlFile stores the PNG flag in m_bPngGeneration before anything else, and GenResultXaml
 * reads that field later, so it must run after the flag is set. TallyStreams walks the objects and
 * recurses into sub flowsheets to mark which kinds of placed stream exist.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using pfslib.Properties;
using System.Reflection;
using pfsicon;


namespace pfslib
{
    public partial class Flowsheet : BaseObj
    {
        /// <summary>
        /// Writes a whole SVG document to sw. With bStandAlone true it embeds the gradients, the
        /// arrow and the block icons in defs and leaves out every script handler. With false it
        /// adds handlers, sub flowsheet layers and the embedded panels. The drawing area is the
        /// device extent plus a 100 unit margin: a right edge of 850.7 becomes (int)850.7 + 100 =
        /// 950.
        /// </summary>
        public void GenSvg(StreamWriter sw, bool bStandAlone)
        {
            double left, top, right, bottom;

            // Only right and bottom feed the size. The background rect always starts at 0,0, so
            // any space left of or above the content is included rather than trimmed.
            GetDeviceSize(out left, out right, out top, out bottom);
            int width =(int)right+100;
            int height=(int)bottom+100;

            // The icon library gets the environment's current view coefficients before any object
            // writes SVG, so icon output during this pass works from the same view as the
            // environment.
            if (!bStandAlone)
            {
                double x1, x2, y1, y2;
                m_Env.GetViewCoeff(out x1, out x2, out y1, out y2);
                m_Env.m_iconlib.SetViewCoeff(x1, x2, y1, y2);
            }

            // Width and height of 100% make the SVG fill whatever hosts it. The root style turns
            // fill and stroke off, so every child element must set its own paint or it draws
            // nothing.
            sw.Write("<svg version=\"1.1\" width=\"100%\" height=\"100%\" draggable=\"false\" style=\"fill:none;stroke:none;\"" +
                " xmlns=\"http://www.w3.org/2000/svg\"");
            sw.Write(" xmlns:xlink=\"http://www.w3.org/1999/xlink\"");
            // init(evt) is named only in the interactive output; the static output carries no
            // script to answer it.
            if (!bStandAlone)
                sw.Write(" onload=\"init(evt)\"");
            sw.WriteLine(">");

            sw.WriteLine("<metadata></metadata>");
            // linked pictograms must be defined ahead of normal use
            if (bStandAlone)
            {
                // Gradients and icons are given ids here so elements written later can refer to
                // them by url or by use.
                sw.WriteLine("<defs>");

                // linearx shades left to right, from black to light grey in the middle band of 45%
                // to 55% and back to black. lineary repeats the same stops top to bottom.
                sw.WriteLine(@"<linearGradient id=""linearx"" x1=""0%"" y1=""0%"" x2=""100%"" y2=""0%"">");
                sw.WriteLine(@"<stop offset=""0%"" style=""stop-color:black;stop-opacity:1"" />");
                sw.WriteLine(@"<stop offset=""45%"" style=""stop-color:rgb(238,238,238);stop-opacity:1"" />");
                sw.WriteLine(@"<stop offset=""55%"" style=""stop-color:rgb(238,238,238);stop-opacity:1"" />");
                sw.WriteLine(@"<stop offset=""100%"" style=""stop-color:black;stop-opacity:1"" />");
                sw.WriteLine("</linearGradient>");
                sw.WriteLine(@"<linearGradient id=""lineary"" x1=""0%"" y1=""0%"" x2=""0%"" y2=""100%"">");
                sw.WriteLine(@"<stop offset=""0%"" style=""stop-color:black;stop-opacity:1"" />");
                sw.WriteLine(@"<stop offset=""45%"" style=""stop-color:rgb(238,238,238);stop-opacity:1"" />");
                sw.WriteLine(@"<stop offset=""55%"" style=""stop-color:rgb(238,238,238);stop-opacity:1"" />");
                sw.WriteLine(@"<stop offset=""100%"" style=""stop-color:black;stop-opacity:1"" />");
                sw.WriteLine("</linearGradient>");
                // Each radial gradient runs from light grey at its focus to black at radius 50%.
                // The variants only move the centre and focus. For example, topradial puts both at
                // 50%,100%, the bottom middle of the box, and leftradial puts them at 100%,50%.
                sw.WriteLine(@"<radialGradient id=""radial"" cx=""50%"" cy=""50%"" r=""50%"" fx=""50%"" fy=""50%"">");
                sw.WriteLine(@"<stop offset=""0%"" style=""stop-color:rgb(238,238,238);stop-opacity:1"" />");
                sw.WriteLine(@"<stop offset=""100%"" style=""stop-color:black;stop-opacity:1"" />");
                sw.WriteLine("</radialGradient>");
                sw.WriteLine(@"<radialGradient id=""topradial"" cx=""50%"" cy=""100%"" r=""50%"" fx=""50%"" fy=""100%"">");
                sw.WriteLine(@"<stop offset=""0%"" style=""stop-color:rgb(238,238,238);stop-opacity:1"" />");
                sw.WriteLine(@"<stop offset=""100%"" style=""stop-color:black;stop-opacity:1"" />");
                sw.WriteLine("</radialGradient>");
                sw.WriteLine(@"<radialGradient id=""bottomradial"" cx=""50%"" cy=""0%"" r=""50%"" fx=""50%"" fy=""0%"">");
                sw.WriteLine(@"<stop offset=""0%"" style=""stop-color:rgb(238,238,238);stop-opacity:1"" />");
                sw.WriteLine(@"<stop offset=""100%"" style=""stop-color:black;stop-opacity:1"" />");
                sw.WriteLine("</radialGradient>");
                sw.WriteLine(@"<radialGradient id=""leftradial"" cx=""100%"" cy=""50%"" r=""50%"" fx=""100%"" fy=""50%"">");
                sw.WriteLine(@"<stop offset=""0%"" style=""stop-color:rgb(238,238,238);stop-opacity:1"" />");
                sw.WriteLine(@"<stop offset=""100%"" style=""stop-color:black;stop-opacity:1"" />");
                sw.WriteLine("</radialGradient>");
                sw.WriteLine(@"<radialGradient id=""rightradial"" cx=""0%"" cy=""50%"" r=""50%"" fx=""0%"" fy=""50%"">");
                sw.WriteLine(@"<stop offset=""0%"" style=""stop-color:rgb(238,238,238);stop-opacity:1"" />");
                sw.WriteLine(@"<stop offset=""100%"" style=""stop-color:black;stop-opacity:1"" />");
                sw.WriteLine("</radialGradient>");

                sw.WriteLine(@"<g id=""arrowicon"">");
                // The arrow tip sits at the origin and the body points toward negative x, so a
                // reference placed at a line end and rotated to the line's angle puts the tip on
                // that point.
                sw.WriteLine(@"<polygon points=""0,0 -10,-5 -5,0 -10,5"" style=""fill:#000000"" /></g>");

                // The same list goes to every SaveSvgIcon call in this loop, so whatever it
                // collects carries over from one block's icon to the next.
                List<string> echo = new List<string>();

                foreach (Pfsobj item in m_objects)
                {
                    // The test skips anything that is not a Block and anything that is a Stream.
                    // Only non-stream blocks add icon definitions.
                    if (!(item is Block) || (item is Stream))
                        continue;
                    Block b = (Block)item;
                    if (b.Icon != null)
                    {
                        string svg = IconLib.SaveSvgIcon(b.Icon, bStandAlone, echo);
                        // A null or empty result from the icon library writes nothing, so blocks
                        // without SVG icon text add no lines to defs.
                        if (!string.IsNullOrEmpty(svg))
                        {
                            sw.WriteLine(svg);
                        }
                    }
                }
                sw.WriteLine("</defs>");
            }
            // The scale factor is the inverse of Scale times 100: a Scale of 0.5 gives 1 / 50 =
            // 0.02. It and the limits below use the invariant culture so the decimal separator is
            // always a period, whatever the locale.
            double factor = 1.0 / (m_Env.Scale * 100.0);

            // only flowsheet and pin g elements have a transform attribute (so they can be dynamically transformed with pan/zoom)
            // Item.svg coordinates are 3 X bigger than drawing area so they can pan/zoom fluidly. Pfsenv.CalcSvgPos accounts for this.

            sw.WriteLine("<g id=\"flowsheet\" transform=\"translate(0 0) scale(1 1)\"" + (bStandAlone ? "" : " onmousewheel=\"zoom()\"") + ">");
            sw.WriteLine("<metadata>");
            // bool.ToString gives "True" or "False", so readers of the hysys tag must expect that
            // capitalisation.
            sw.WriteLine("<hysys>" + m_bHysysFlowsheet.ToString() + "</hysys>"
                         + "<scale>" + factor.ToString(NumberFormatInfo.InvariantInfo) + "</scale>");
            // used by composition legend
            sw.WriteLine("<components>");
            // Empty component names are skipped, so the metadata list can be shorter than
            // Components and its positions need not match component indices.
            for (int i = 0; i < Components.Count; i++)
            {
                string comp = Components[i];
                if (comp != "")
                    sw.WriteLine("<component>" + comp+"</component>");
            }
            sw.WriteLine("</components>");
            //used by timeline checkpoints, temperature/pressure charts
            sw.WriteLine("<mintemp>" + m_minTemperature.ToString(NumberFormatInfo.InvariantInfo) + "</mintemp>");
            sw.WriteLine("<maxtemp>" + m_maxTemperature.ToString(NumberFormatInfo.InvariantInfo) + "</maxtemp>");
            sw.WriteLine("<minpres>" + m_minPressure.ToString(NumberFormatInfo.InvariantInfo) + "</minpres>");
            sw.WriteLine("<maxpres>" + m_maxPressure.ToString(NumberFormatInfo.InvariantInfo) + "</maxpres>");
            sw.WriteLine("</metadata>");

            // This transparent rect covers the whole drawing, so in the interactive output a click
            // on empty space reaches unselected rather than falling through. The static output
            // carries no script, so it names no handler.
            sw.Write("<rect x=\"0\" y=\"0\" width=\"" + width.ToString() + "\" height=\"" + height.ToString() + "\" ");
            sw.WriteLine("fill=\"transparent\"" + (bStandAlone ? "" : " onmousedown=\"unselected(evt)\"") + "/>");    // fewer points hit==easier :-)

            // Objects are written in list order, and in SVG later elements paint over earlier
            // ones, so the order of m_objects sets the stacking.
            foreach (Pfsobj item in m_objects)
            {
                item.GenSvg(m_Env, sw,false,bStandAlone);
            }

            if (!bStandAlone)
            {
                // Each sub flowsheet is written inside the open flowsheet group, so the group's
                // pan and zoom transform also applies to it.
                foreach (Flowsheet sub in m_subflowsheets)
                {
                    // Each sub flowsheet is sized to the environment's current width and height
                    // before it writes, so it lays out against the same area as this one.
                    sub.Resize(m_Env.m_width, m_Env.m_height);
                    sub.GenSvg2(sw);
                }
                // Every panel is read from a resource embedded in this assembly by its full name.
                // If a name is absent, GetManifestResourceStream returns null and the StreamReader
                // constructor throws.
                var currAssem = Assembly.GetAssembly(typeof(Flowsheet));
                StreamReader sr = new StreamReader(currAssem.GetManifestResourceStream("pfslib.dragline.xml"));
                // The drag line and block panel are written before the flowsheet group closes, so
                // they move with pan and zoom. The stream panel, command panel, palette and
                // widgets come after the closing tag and stay outside that transform.
                sw.Write(sr.ReadToEnd());
                    
                sr = new StreamReader(currAssem.GetManifestResourceStream("pfslib.blockpanel.xml"));
                sw.Write(sr.ReadToEnd());

                // drag motion blocker--placed only once so we don't need multiple events to stop drag motion
                // also reduces work recovering select and unselect global state
                sw.Write("<rect id=\"motionpad\" x=\"0\" y=\"0\" width=\"" + width.ToString() + "\" height=\"" + height.ToString() + "\" ");
                // The pad covers the same area as the background rect but starts hidden, so it
                // catches no events until its visibility is changed.
                sw.WriteLine("visibility=\"hidden\" fill=\"transparent\" onmousemove=\"mousemove(evt)\" onmousedown=\"unselected(evt)\" onmouseup=\"deselectElement(evt)\"/>");

                // This closes the flowsheet group opened before the metadata, in the interactive
                // branch. The standalone branch closes it in the else below.
                sw.WriteLine("</g>");

                sr = new StreamReader(currAssem.GetManifestResourceStream("pfslib.streampanel.xml"));
                sw.Write(sr.ReadToEnd());
                    
                sr = new StreamReader(currAssem.GetManifestResourceStream("pfslib.commandpanel.xml"));
                sw.Write(sr.ReadToEnd());

                // Exactly one icon palette is copied, picked by the flowsheet's hysys flag.
                if (m_bHysysFlowsheet)
                {
                    sr = new StreamReader(currAssem.GetManifestResourceStream("pfslib.hysysiconpalette.xml"));
                    sw.Write(sr.ReadToEnd());
                }
                else
                {
                    sr = new StreamReader(currAssem.GetManifestResourceStream("pfslib.aplusiconpalette.xml"));
                    sw.Write(sr.ReadToEnd());
                }
                sr = new StreamReader(currAssem.GetManifestResourceStream("pfslib.widgets.xml"));
                sw.Write(sr.ReadToEnd());
                    
            }
            else
            {
                // closing parens are needed so that legend can be properly inserted.
                sw.WriteLine("</g>");
            }
            // Both branches have closed the flowsheet group by now, so this tag only closes the
            // svg root.
            sw.WriteLine("</svg>");
        }
        /// <summary>
        /// this is for dynamic load of subflowsheet
        /// it'll be saved as a separate sub flowsheet item file
        /// when it is invisible during dynamic load.
        /// this is simply a duplification of GenSvg
        /// </summary>
        private void GenSvg2(StreamWriter sw)
        {
            // Draw0 runs before the size is taken and before any object writes, so whatever it
            // sets up is in place for both. GenSvg does not make this call.
            Draw0();
            double left, top, right, bottom;

            GetDeviceSize(out left, out right, out top, out bottom);
            int width = (int)right + 100;
            int height = (int)bottom + 100;

            // The group id is the prefix "subflowsheet:" followed by the owner block id, so each
            // layer can be found from the block it belongs to. The layer starts hidden.
            sw.WriteLine("<g id=\"subflowsheet:" + m_ownerblockid + "\" transform=\"translate(0 0) scale(1 1)\" visibility=\"hidden\">");
            // The background is white rather than transparent. The layer comes after the parent's
            // objects in document order, so once it is made visible it covers them instead of
            // showing them through.
            sw.WriteLine("<rect x=\"0\" y=\"0\" width=\"" + width.ToString() + "\" height=\"" + height.ToString() + "\" ");
            sw.WriteLine("fill=\"white\" onmousedown=\"unselected(evt)\"/>");    // fewer points hit==easier :-)

            foreach (Pfsobj item in m_objects)
            {
                // Sub flowsheet objects are always written in interactive form, since only the
                // interactive path of GenSvg reaches this method.
                item.GenSvg(m_Env, sw, false, false);
            }
            // Nested sub flowsheets are written inside this group, so they inherit its transform.
            // Unlike in GenSvg, they are not resized first.
            foreach (Flowsheet sub in m_subflowsheets)
            {
                sub.GenSvg2(sw);
            }
            sw.WriteLine("</g>");
        }

        public void GenXamlFile(StreamWriter sw, bool bStandAlone, bool bIndependent,bool bPngGeneration, string griddump = null)
        {
            // Stored in a field rather than passed on, because GenResultXaml and the checks
            // further down read m_bPngGeneration directly.
            m_bPngGeneration = bPngGeneration;
            string header, footer;
            // Standalone output is a full Page holding resources and a templated control.
            // Otherwise it is a Canvas that also maps the PfsCtrl namespace to the yy prefix, for
            // embedding in a host.
            if (bStandAlone)
            {
                // The page is 160 wider than the flowsheet to leave room for the 160 wide side
                // column defined in the grid below. A full width of 1000 gives a page width of
                // 1160.
                header = "<Page xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"\r\n"
 + "Width=\"" + (m_fullwidth + 160).ToString() + "\" Height=\"" + m_Env.m_height.ToString() + "\">";
            }
            else
            {
                header = "<Canvas xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"\r\n"
 + "xmlns:yy=\"clr-namespace:PfsCtrl;assembly=PfsCtrl\"\r\n"
 + "Width=\"" + m_fullwidth.ToString() + "\" Height=\"" + m_Env.m_height.ToString() + "\">";
            }
            sw.WriteLine(header);

            if (bStandAlone)
            {
                sw.WriteLine(@"<Page.Resources>");

                header = Resources.PageResource;
                sw.WriteLine(header);

                // The small stream resource set replaces the normal one when m_bSmallSize is set.
                // Exactly one of the two is written.
                if (m_bSmallSize)
                    header = Resources.StreamResourceSmall;
                else
                    header = Resources.StreamResource;
                sw.WriteLine(header);

                if (!m_bPngGeneration)
                {
                    // The ScaledCanvas style scales around the drawing's centre by the value of
                    // the ZoomScale element, then shifts by the XScroll and YScroll values. A full
                    // width of 1000 and a height of 600 put the centre at 500,300. Doubled braces
                    // in the interpolated string come out as single literal braces in the XAML.
                    sw.WriteLine("<Style x:Key=\"ScaledCanvas\" TargetType=\"{x:Type Canvas}\">");
                    sw.WriteLine("<Setter Property=\"RenderTransform\">");
                    sw.WriteLine("<Setter.Value>");
                    sw.WriteLine("<TransformGroup>");
                    sw.WriteLine(
                        $@"<ScaleTransform CenterX=""{m_fullwidth / 2}"" CenterY=""{m_Env.m_height / 2}"" ScaleX=""{{Binding ElementName=ZoomScale,Path=Value}}"" ScaleY=""{{Binding ElementName=ZoomScale,Path=Value}}""/>");
                    sw.WriteLine(@"<TranslateTransform X=""{Binding ElementName=XScroll,Path=Value}"" Y=""{Binding ElementName=YScroll,Path=Value}""/>");
                    sw.WriteLine("</TransformGroup>");
                    sw.WriteLine("</Setter.Value>");
                    sw.WriteLine("</Setter>");
                    sw.WriteLine("</Style>");
                    // The pie chart template is written only when there are components.
                    // GenResultXaml, which refers to it as a StaticResource, is also called only
                    // in that case.
                    if (m_components.Count > 0)
                    {
                        sw.WriteLine(Resources.PieChartTemplate);
                    }
                    GenLegend(sw);
                }

                // The body sits inside a ControlTemplate, so ShowCompo, Mass, Mole and the
                // flowsheet controls share the template's name scope. The triggers written near
                // the end can then reach them by SourceName and TargetName.
                sw.WriteLine("<Style x:Key=\"AllFlowsheets\" TargetType=\"{x:Type UserControl}\">");
                sw.WriteLine("<Setter Property=\"Template\">");
                sw.WriteLine("<Setter.Value>");
                sw.WriteLine("<ControlTemplate TargetType=\"{x:Type UserControl}\">");
                sw.WriteLine("<Canvas>");


                if (!m_bPngGeneration)
                {
                    if (bStandAlone)
                        sw.WriteLine("<DockPanel Width=\"" + (m_fullwidth + 160).ToString() + "\" Height=\"" + m_Env.m_height.ToString() + "\">");
                    else
                        sw.WriteLine("<DockPanel Width=\"" + (m_fullwidth).ToString() + "\" Height=\"" + m_Env.m_height.ToString() + "\">");

                    // The grid has two columns: column 0 takes the remaining width for the
                    // drawing, and column 1 is the fixed 160 wide side panel.
                    sw.WriteLine("<Grid>");
                    sw.WriteLine("<Grid.ColumnDefinitions>");
                    sw.WriteLine("<ColumnDefinition Width=\"*\"/>");
                    sw.WriteLine("<ColumnDefinition Width=\"160\"/>");
                    sw.WriteLine("</Grid.ColumnDefinitions>");

                    sw.WriteLine("<ScrollViewer Grid.Column=\"1\" HorizontalScrollBarVisibility=\"Auto\" VerticalScrollBarVisibility=\"Hidden\">");
                    sw.WriteLine("<StackPanel Background=\"#f6f6f6\" VerticalAlignment=\"Stretch\">");

                    // The hierarchy tree appears only when there are sub flowsheets, since a
                    // single flowsheet has nothing to switch to.
                    if (m_subflowsheets.Count > 0)
                    {
                        sw.WriteLine("<TextBlock Margin=\"0,4\">Hierarchy:</TextBlock>");
                        sw.WriteLine("<TreeView Background=\"#f6f6f6\" BorderThickness=\"0\">");
                        GenFlowsheetButton(sw, true);
                        sw.WriteLine("</TreeView>");
                    }

                    sw.WriteLine("<UserControl Style=\"{StaticResource Legend}\" />");
                    // adding the composition part in top frame level.
                    if (Components.Count > 0)
                    {
                        // The composition controls need at least one component and at least one of
                        // mass or mole data.
                        if (m_masscomposition || m_molecomposition)
                        {

                            // Mass is selected by default whenever it is available, otherwise
                            // Mole. Each button is enabled only if its own data exists. With mass
                            // false and mole true, Mole is checked and Mass is disabled.
                            bool masscompo = m_masscomposition;

                            {
                                // The check box's Tag starts as the text "Hidden", and the trigger
                                // written later sets it to "Visible" while the box is checked. The
                                // panels bind their Visibility to that Tag, and WPF turns the text
                                // into the Visibility value.
                                sw.WriteLine("<CheckBox Name=\"ShowCompo\" Tag=\"Hidden\" Margin=\"0,4\">Show Composition</CheckBox>");
                                sw.WriteLine("<StackPanel Orientation=\"Horizontal\" Visibility=\"{Binding ElementName=ShowCompo,Path=Tag}\">");
                                sw.WriteLine("<RadioButton Name=\"Mass\" GroupName=\"compo\" IsChecked=\"" + masscompo.ToString()
                                     + "\" Tag=\"Hidden\" Margin=\"4\" IsEnabled=\"" + m_masscomposition.ToString() + "\">Mass</RadioButton>");

                                sw.WriteLine("<RadioButton Name=\"Mole\" GroupName=\"compo\" IsChecked=\"" + (!masscompo).ToString()
                                    + "\" Tag=\"Hidden\" Margin=\"4\" IsEnabled=\"" + m_molecomposition.ToString() + "\">Mole</RadioButton>");
                                sw.WriteLine("</StackPanel>");
                            }

                            sw.WriteLine("<ListBox BorderThickness=\"0\" Background=\"#f6f6f6\" Visibility=\"{Binding ElementName=ShowCompo,Path=Tag}\">");
                            int nCount = 0;
                            for (int i = 0; i < Components.Count; i++)
                            {
                                string comp = Components[i];
                                if (comp != "")
                                {
                                    sw.WriteLine("<ListBoxItem>");
                                    sw.WriteLine("<StackPanel Orientation=\"Horizontal\">");
                                    // Colour numbers start at 21 and wrap within 1 to 26. The
                                    // first component gets (0+20)%26+1 = 21, the sixth gets 26 and
                                    // the seventh gets (6+20)%26+1 = 1. nCount grows only for
                                    // non-empty names, so skipped entries leave no gap in the
                                    // colours.
                                    int n = (nCount + 20) % 26 + 1;
                                    string color = m_Env.GetColor(n);
                                    // Text and background share one colour, so the underscores
                                    // show as a solid swatch instead of readable characters.
                                    sw.WriteLine("<TextBlock Background=\"#" + color + "\" Foreground=\"#" + color + "\">___</TextBlock>");
                                    sw.WriteLine("<TextBlock Margin=\"5,0,0,0\">" + comp + "</TextBlock>");
                                    sw.WriteLine("</StackPanel>");
                                    sw.WriteLine("</ListBoxItem>");
                                    nCount++;
                                }
                            }
                            sw.WriteLine("</ListBox>");
                        }
                    }

                    sw.WriteLine("</StackPanel>");

                    sw.WriteLine("</ScrollViewer>");
                    // The drawing column holds a fixed 1000 wide stack panel, closed after the sub
                    // flowsheet controls.
                    sw.WriteLine("<StackPanel Width=\"1000\" Grid.Column=\"0\">");
                }

                if (!m_bPngGeneration)
                {
                    // When there are sub flowsheets, the top-level view starts hidden and the
                    // hierarchy triggers decide which view shows. A lone flowsheet, or any PNG
                    // render, is visible at once.
                    if (m_subflowsheets.Count > 0)
                    {
                        // NormalizedName becomes a XAML element name, so it must be a valid
                        // identifier and unique among the flowsheets in this template.
                        sw.WriteLine("<UserControl Name=\"" + NormalizedName + "\" Visibility=\"Hidden\">");
                    }
                    else
                    {
                        sw.WriteLine("<UserControl Name=\"" + NormalizedName + "\" Visibility=\"Visible\">");
                    }
                }
                else
                {
                    sw.WriteLine("<UserControl Name=\"" + NormalizedName + "\" Visibility=\"Visible\">");
                }


                // establish resources for this flowsheet
                if (!m_bPngGeneration)
                {
                    sw.WriteLine(@"<UserControl.Resources>");

                    // local resources get injected into model resource dictionary
                    if (m_components.Count > 0)
                    {
                        GenResultXaml(sw);
                    }

                    sw.WriteLine(@"</UserControl.Resources>");
                }
                // This canvas closes after the objects, just before the UserControl. The zoom
                // canvas opened next closes first, after the objects.
                sw.WriteLine("<Canvas>");

                if (!m_bPngGeneration)
                {
                    // The inner canvas takes its style at runtime from the ZoomTool element's Tag,
                    // and its data context from the Attributes resource. That resource must
                    // already be resolvable when the page loads.
                    sw.WriteLine(@"<Canvas Style=""{Binding ElementName=ZoomTool,Path=Tag}"" DataContext=""{Binding Source={StaticResource Attributes}}"">");
                }
            }
            else if (bIndependent)
            {
                // An independent canvas carries its own copy of the canvas resources, so it
                // renders without the page resources.
                sw.WriteLine(@"<Canvas.Resources>");

                header = Resources.CanvasResource;
                sw.WriteLine(header);

                sw.WriteLine(@"</Canvas.Resources>");
            }

            // Standalone output writes every object in list order with no visibility check.
            // Embedded output writes only visible objects: all blocks first, then all streams, so
            // streams come later among the canvas children and draw over blocks.
            if (bStandAlone)
            {
                foreach (Pfsobj item in m_objects)
                {
                    item.GenXaml(m_Env, sw, bIndependent, true, false, true);
                }
            }
            else
            {
                // The grid markup is written before any drawing, so it sits beneath everything
                // else on the canvas.
                if (griddump != null)
                {
                    sw.Write(griddump);
                }
                // The background drawing comes after the grid and before any block.
                if (m_drawing != null)
                {
                    m_drawing.GenXaml(sw,m_Env,true);
                }

                foreach (Pfsobj item in m_objects)
                {
                    if ((item is Block) && !(item is Stream) && item.IsVisible(m_Env)) { item.GenXaml(m_Env, sw, bIndependent, true, false, true); }
                }
                foreach (Pfsobj item in m_objects)
                {
                    if ((item is Stream) && item.IsVisible(m_Env)) { item.GenXaml(m_Env, sw, bIndependent, true, false, true); }
                }
            }

            if (bStandAlone)
            {
                if (!m_bPngGeneration)
                {
                    sw.WriteLine("</Canvas>"); // match closing tag for flowsheet name: Canvas.Style

                    // place composition chart defined for all flowsheets here as a peer to flowsheet visual (so it gets enabled status for ALL flowsheets from its relay)
                    if (m_components.Count > 0)
                    {
                        // The chart control is named "Composition" plus the flowsheet name and
                        // shares the zoom canvas's parent. It picks up the CompositionChart style
                        // defined in this flowsheet's resources.
                        sw.WriteLine(@"<UserControl Name=""Composition" + NormalizedName + @""" Style=""{StaticResource CompositionChart}""/>");
                    }
                }
                sw.WriteLine("</Canvas>"); // match scale canvas start tag 
                sw.WriteLine("</UserControl>");

                if (!m_bPngGeneration)
                {
                    // Sub flowsheet views are written after the top-level view, inside the same
                    // stack panel, each sized to the environment first.
                    foreach (Flowsheet sub in m_subflowsheets)
                    {
                        sub.Resize(m_Env.m_width, m_Env.m_height);
                        sub.GenXaml0(sw);
                    }
                    sw.WriteLine("</StackPanel>");
                    sw.WriteLine("</Grid>");
                    sw.WriteLine("</DockPanel>");
                }

                // flowsheet and components visual elements are placed at top level and relayed a sub flowsheet
                // that way they are always scaled and aligned in the same position for all flowheets regardless
                // of the order they are defined or the amount of detail in each sub flowsheet

                sw.WriteLine("</Canvas>");
                // Triggers exist only in the interactive output, since the PNG output has none of
                // the controls they act on.
                if (!m_bPngGeneration)
                {
                    sw.WriteLine("<ControlTemplate.Triggers>");
                    if (Components.Count > 0)
                    {
                        if (m_masscomposition || m_molecomposition)
                        {

                            // Each trigger sets its control's Tag to "Visible" while checked. When
                            // the control is unchecked the setter no longer applies and the Tag
                            // returns to "Hidden", which hides whatever binds to it.
                            sw.WriteLine("<Trigger SourceName=\"ShowCompo\" Property=\"IsChecked\" Value=\"true\" >");
                            sw.WriteLine("<Setter TargetName=\"ShowCompo\" Property=\"Tag\" Value=\"Visible\" />");
                            sw.WriteLine("</Trigger>");
                            sw.WriteLine("<Trigger SourceName=\"Mole\" Property=\"IsChecked\" Value=\"true\" >");
                            sw.WriteLine("<Setter TargetName=\"Mole\" Property=\"Tag\" Value=\"Visible\" />");
                            sw.WriteLine("</Trigger>");
                            sw.WriteLine("<Trigger SourceName=\"Mass\" Property=\"IsChecked\" Value=\"true\" >");
                            sw.WriteLine("<Setter TargetName=\"Mass\" Property=\"Tag\" Value=\"Visible\" />");
                            sw.WriteLine("</Trigger>");

                        }
                    }
                    if (m_subflowsheets.Count > 0)
                    {
                        // GenTrigger adds the switching between sub flowsheet views, written only
                        // when there are sub flowsheets.
                        GenTrigger(sw, false);
                    }
                    sw.WriteLine("</ControlTemplate.Triggers>");
                }
                sw.WriteLine("</ControlTemplate>");
                sw.WriteLine("</Setter.Value>");
                sw.WriteLine("</Setter>");
                sw.WriteLine("</Style>");
                // Interactive output shows everything through the ScrollFrame style written by
                // GenScrollFrame. PNG output puts the AllFlowsheets control straight onto a plain
                // canvas, with no scrolling or zoom.
                if (!m_bPngGeneration)
                {
                    GenScrollFrame(sw);
                    sw.WriteLine("</Page.Resources>");
                    sw.WriteLine(
                        @"<UserControl Style=""{StaticResource ScrollFrame}"" />");
                }
                else
                {
                    sw.WriteLine("</Page.Resources>");

                    sw.WriteLine("<Canvas>");
                    sw.WriteLine(
                        @"<UserControl Name=""Flowsheets"" Style=""{StaticResource AllFlowsheets}""/>");
                    sw.WriteLine("</Canvas>");
                }

                sw.WriteLine("</Page>");
            }
            else
            {
                // This closes the Canvas opened as the non-standalone header.
                sw.WriteLine("</Canvas>");
            }
        }
        /// <summary>
        /// Puts composition data into resources as inline XML data providers, one each for mole and
        /// mass data when present. It then defines the CompositionChart style, which draws a pie
        /// chart per chart entry. Only streams directly in this flowsheet's object list are
        /// written; sub flowsheet streams are not visited.
        /// </summary>
        public void GenResultXaml(StreamWriter sw)
        {
            if (MoleComposition)
            {
                sw.WriteLine("<XmlDataProvider x:Key=\"Composition\" XPath=\"/Charts\">");
                sw.WriteLine("<x:XData>");
                // The empty xmlns keeps Charts and its Chart children out of any namespace, so the
                // plain XPath expressions "/Charts" and "Chart" match them.
                sw.WriteLine("<Charts xmlns=\"\">");
                // put writing out composition with each sub flowsheet somewhere
                foreach (Pfsobj item in m_objects)
                {
                    // The mole and mass passes differ only in the fourth argument, false here and
                    // true in the mass pass below.
                    if (item is Stream) (item as Stream).PieChartXaml(m_Env, sw, true, false, false, false);
                }
                sw.WriteLine("</Charts>");
                sw.WriteLine("</x:XData>");
                sw.WriteLine("</XmlDataProvider>");
            }
            if (MassComposition)
            {
                sw.WriteLine("<XmlDataProvider x:Key=\"MassComposition\" XPath=\"/Charts\">");
                sw.WriteLine("<x:XData>");
                sw.WriteLine("<Charts xmlns=\"\">");
                // put writing out composition with each sub flowsheet somewhere
                foreach (Pfsobj item in m_objects)
                {
                    if (item is Stream) (item as Stream).PieChartXaml(m_Env, sw, true, true, false, false);
                }
                sw.WriteLine("</Charts>");
                sw.WriteLine("</x:XData>");
                sw.WriteLine("</XmlDataProvider>");
            }

            // place this as a relative peer for every flowsheet template
            // so we don't have to manually apply this everywhere flowsheet is switched
            // and so we don't need to rely on direct even relay   
            sw.WriteLine("<Style x:Key=\"CompositionChart\" TargetType=\"{x:Type UserControl}\">");
            sw.WriteLine("<Setter Property=\"Template\">");
            sw.WriteLine("<Setter.Value>");
            sw.WriteLine("<ControlTemplate TargetType=\"{x:Type UserControl}\">");
            sw.WriteLine("<Canvas>");
            // The whole diagram follows the ShowCompo check box. Each ItemsControl also follows
            // its own radio button's Tag, so only the charts for the chosen basis show.
            sw.WriteLine("<Canvas Name=\"Diagram\" Visibility=\"{Binding ElementName=ShowCompo,Path=Tag}\">");
            // The zoom canvas wrapper is added only outside PNG generation. Its closing tag is
            // written under the same condition below so the three trailing closes stay balanced.
            if (!m_bPngGeneration)
            {
                sw.WriteLine(@"<Canvas Style=""{Binding ElementName=ZoomTool,Path=Tag}"">");
            }
            if (MoleComposition)
            {
                sw.WriteLine(@"<ItemsControl ItemsSource=""{Binding XPath=Chart}"" ItemTemplate=""{StaticResource PieChartTemplate}"" Visibility=""{Binding ElementName=Mole,Path=Tag}"">");
                sw.WriteLine("<ItemsControl.DataContext>");
                sw.WriteLine(@"<Binding Source=""{StaticResource Composition}"" />");
                sw.WriteLine("</ItemsControl.DataContext>");
                sw.WriteLine("</ItemsControl>");
            }
            if (MassComposition)
            {
                sw.WriteLine(@"<ItemsControl ItemsSource=""{Binding XPath=Chart}"" ItemTemplate=""{StaticResource PieChartTemplate}"" Visibility=""{Binding ElementName=Mass,Path=Tag}"">");
                sw.WriteLine("<ItemsControl.DataContext>");
                sw.WriteLine(@"<Binding Source=""{StaticResource MassComposition}"" />");
                sw.WriteLine("</ItemsControl.DataContext>");
                sw.WriteLine("</ItemsControl>");
            }
            if (!m_bPngGeneration)
            {
                sw.WriteLine("</Canvas>");
            }
            sw.WriteLine("</Canvas>");
            sw.WriteLine("</Canvas>");
            sw.WriteLine("</ControlTemplate>");
            sw.WriteLine("</Setter.Value>");
            sw.WriteLine("</Setter>");
            sw.WriteLine("</Style>");
        }


        /// <summary>
        /// Marks which stream kinds exist among placed streams, here and in every nested sub
        /// flowsheet. Stream class 1 sets index 3 and class 2 sets index 4. Other classes map by
        /// phase: 1 to 0, 2 to 1, 3 to 2, 0 to 5 and 4 to 6; any other phase sets nothing. Entries
        /// are only ever set to true, so the caller must pass an array of at least seven entries
        /// cleared beforehand.
        /// </summary>
        protected void TallyStreams(ref bool[] bExists)
        {

            foreach (Pfsobj obj in m_objects)
            {
                if (obj.m_class == Pfsobj.STREAM)
                {
                    Stream str = (Stream)obj;
                    // Unplaced streams are skipped, so they never turn on a flag.
                    if (!str.m_bUnplaced)
                    {
                        // The stream class is checked before the phase: a class 1 stream in phase
                        // 2 sets index 3, not index 1.
                        if (str.m_nStrClass == 1)
                        {
                            bExists[3] = true;
                        }
                        else if (str.m_nStrClass == 2)
                        {
                            bExists[4] = true;
                        }
                        else
                        {
                            switch (str.m_phase)
                            {
                                case 1: bExists[0] = true; break;
                                case 2: bExists[1] = true; break;
                                case 3: bExists[2] = true; break;
                                case 0: bExists[5] = true; break;
                                case 4: bExists[6] = true; break;
                                default:
                                    break;
                            }
                        }
                    }
                }
            }
            // Recursion shares the same array, so one call on the top flowsheet covers the whole
            // hierarchy.
            foreach (Flowsheet sub in m_subflowsheets)
            {
                sub.TallyStreams(ref bExists);
            }
        }
    }
}
