using CALTADEX.GxP.Client;
using CALTADEX.GxP.Lib;
using PdfSharp.Fonts;
using PdfSharp.Pdf.IO;
using Xunit;

public class OutputPdfTests
{
    /// <summary>Every family the report asks for is drawn with this machine's DejaVu Sans.</summary>
    class MachineFont : IFontResolver
    {
        const string dir = "/usr/share/fonts/truetype/dejavu/";
        public FontResolverInfo ResolveTypeface(string family, bool bold, bool italic) => new(bold ? "DejaVuSans-Bold.ttf" : "DejaVuSans.ttf");
        public byte[] GetFont(string face) => File.ReadAllBytes(dir + face);
    }

    [Fact]
    public async Task ProjectLogBecomesAPagedPdf()
    {
        if (GlobalFontSettings.FontResolver == null) GlobalFontSettings.FontResolver = new MachineFont();
        var ops = Enumerable.Range(0, 80).Select(i => new GxPOperation(i % 2 == 0 ? GxPProjectEvent.Checkout : GxPProjectEvent.Checkin,
            "ann", new DateTime(2024, 1, 1).AddHours(i), "pay" + (i + 1) / 2, "p1", "note " + new string('x', i * 3), "m", "os", "", "")).ToArray();
        var doc = await OutputPDF.projectHistory("ann", new GxPProjectLog(new GxPProject { id = "p1", name = "gel study" }, ops));
        var file = Path.GetTempFileName();
        try
        {
            doc.Save(file);
            var read = PdfReader.Open(file, PdfDocumentOpenMode.Import);
            Assert.True(read.PageCount > 1);
            Assert.True(read.Pages[0].Width.Point > read.Pages[0].Height.Point);
        }
        finally { File.Delete(file); }
    }
}
