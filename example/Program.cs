// Does the host program's part: opens a simulator backup file and writes the stand-alone XAML
// page, the SVG or the layout XML, chosen by the output file's ending.
using System;
using System.IO;
using pfslib;

class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: Example <file.bkp> <output.xaml|.svg|.xml>");
            return 1;
        }
        var fs = new Flowsheet();
        fs.IconLib.LoadIcons(new StreamReader(typeof(Flowsheet).Assembly.GetManifestResourceStream("pfslib.APlusIcons.xml")));
        fs.Resize(1000, 700);
        var xml = new BkpParser().Open(args[0]);
        fs.LoadPFD(new PfsStreamReader(args[0]), xml, "bkp");
        fs.Draw0();

        string output = args[1];
        switch (Path.GetExtension(output).ToLowerInvariant())
        {
            case ".xml":
                fs.SaveXml(output);
                break;
            case ".svg":
                using (var sw = new StreamWriter(output))
                    fs.GenSvg(sw, true);
                break;
            default:
                using (var sw = new StreamWriter(output))
                    fs.GenXamlFile(sw, true, true, false);
                break;
        }
        Console.WriteLine("wrote " + output);
        return 0;
    }
}
