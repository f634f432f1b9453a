namespace ISOParser
{
    public class Parser { }
}
