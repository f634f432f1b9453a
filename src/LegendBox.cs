/*
 * Represents a legend box read from the line-based backup format. LoadBkp reads an optional
 * Version line, stops on Unfixed, then takes corner coordinates from a Dim line and a scale from a
 * Size line, each optional and in that order. GenXaml writes nothing, so a legend box adds no XAML
 * output.
 */
using System;
using System.IO;


namespace pfslib
{
    class LegendBox:Display
    {
        /// <summary>
        /// Defaults to 1 when the backup has no Size line; nothing else in this class reads it.
        /// </summary>
        private float m_scale = 1.0f;

        public LegendBox()
        {
            m_class = (int)CLASS.LEGENDBOX;
        }

        public override void LoadBkp (PfsStreamReader sr, Flowsheet flowsheet)
        {
            string line = sr.ReadLine();     

            int index;

            // A positive index from MatchLine means the keyword matched; the version line is
            // skipped and the next line is examined.
            if ((index = Flowsheet.MatchLine(line, "Version:")) > 0)
            {
                line = sr.ReadLine();                   
            }


            if ((index = Flowsheet.MatchLine(line, "Unfixed")) > 0)
            {
                // An unfixed legend box keeps its default position and scale.
                return;
            }

            // Display area is similar but not exactly same as room outline
            if ((index = Flowsheet.MatchLine(line, "Dim:")) > 0)
            {
                // The four floats are read in order from the same running index, giving two
                // opposite corners.
                m_x = Flowsheet.GetFloat(line, ref index);
                m_y = Flowsheet.GetFloat(line, ref index);        
                m_x2 = Flowsheet.GetFloat(line, ref index);
                m_y2 = Flowsheet.GetFloat(line, ref index);           
                line = sr.ReadLine();
            }

            if ((index = Flowsheet.MatchLine(line, "Size:")) > 0)
            {
                m_scale = Flowsheet.GetFloat(line, ref index);
                line = sr.ReadLine();
            }
        }

        #region Xaml
        public override void GenXaml(Pfsenv env, StreamWriter writer, bool bStandAlone, bool bReadOnly, bool bSimplified = false, bool bLabelScale = true)
        {
        }
        #endregion Xaml
    }
}
