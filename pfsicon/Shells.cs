namespace pfsicon
{
    public class PfsIcon { }
    public class Icon { }
    public class IOPort { }
    public class SVGConverter { }
}
