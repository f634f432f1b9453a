/*
 * Declares the flowsheet event delegate and HVector, which bundles a vector's two attribute
 * characters, position and pin flag.
 */
namespace pfslib
{
    public delegate void FlowsheetEventHandler(object sender, FlowsheetEventArgs e);

    #region History & Subhistory
    #region Change Data Class

    internal struct HVector
    {
        internal char attrib;
        internal char portattrib;
        internal float x;
        internal float y;
        internal bool pinned;
    }
    #endregion

    #endregion
}
