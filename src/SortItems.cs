/*
 * Declares two internal structs, each pairing an index or port reference with a double measure.
 */
namespace pfslib
{
    internal struct compoindex
    {
        internal int ith;
        internal double percent;
    }

    internal struct portinfo
    {
        internal Port port;
        internal Tee tee;
        internal double distance;
    }

}
