using System;
using System.IO;
using System.Xml;
using pfslib;
using Xunit;

// The icon library is static in Flowsheet, so tests that load different libraries must not run
// side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Does the host program's part for the tests: a Flowsheet with its icon library and size, and
/// the files the tests read.
/// </summary>
static class Host
{
    public static string Data(string name)
    {
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);
    }

    public static Flowsheet NewFlowsheet(string icons = "pfslib.APlusIcons.xml", int width = 1000, int height = 700)
    {
        var fs = new Flowsheet();
        fs.IconLib.LoadIcons(new StreamReader(typeof(Flowsheet).Assembly.GetManifestResourceStream(icons)));
        fs.Resize(width, height);
        return fs;
    }

    /// <summary>The layout document as SaveXml writes it to a file.</summary>
    public static XmlDocument Saved(Flowsheet fs)
    {
        string file = Path.GetTempFileName();
        var doc = new XmlDocument();
        try
        {
            fs.SaveXml(file);
            doc.Load(file);
        }
        finally
        {
            File.Delete(file);
        }
        return doc;
    }

    /// <summary>A copy of GetXml, which reuses one document on every call.</summary>
    public static XmlDocument Copy(Flowsheet fs)
    {
        var doc = new XmlDocument();
        doc.LoadXml(fs.GetXml().OuterXml);
        return doc;
    }

    /// <summary>Opens a backup file as the host does.</summary>
    public static Flowsheet OpenBkp(string name)
    {
        var fs = NewFlowsheet();
        string path = Data(name);
        var xml = new BkpParser().Open(path);
        fs.LoadPFD(new PfsStreamReader(path), xml, "bkp");
        fs.Draw0();
        return fs;
    }
}
