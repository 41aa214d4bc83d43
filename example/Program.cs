using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace Norvano.VW.Exporter.Example
{
    // Exports a CSV file to PDF with the page events, doing the web server's part: an ASP.NET
    // application rooted at example/ and, inside it, the request the web application exports in.
    class Program
    {
        static int Main(string[] args)
        {
            bool pages = args.Length > 0 && args[0] == "--pages";
            string[] rest = pages ? args.Skip(1).ToArray() : args;
            if (rest.Length < 2)
            {
                Console.Error.WriteLine("usage: Example.exe [--pages] INPUT.csv OUTPUT.pdf [SEGMENT]");
                return 2;
            }
            string output = Path.GetFullPath(rest[1]);
            // The program lies in example/bin, the application root is example/.
            string root = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\'));
            var exporter = (PdfExport)ApplicationHost.CreateApplicationHost(typeof(PdfExport), "/", root);
            try
            {
                string message = exporter.Run(File.ReadAllLines(rest[0]), Path.GetFileNameWithoutExtension(rest[0]),
                    output, rest.Length > 2 ? rest[2] : null, pages);
                Console.WriteLine("{0}: {1} pages", output, new PdfReader(output).NumberOfPages);
                if (message.Length > 0)
                    Console.Write(message);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }

    // Lives in the ASP.NET application's domain.
    public class PdfExport : MarshalByRefObject
    {
        // The export page's request: MapPath("..") is then the application root.
        class ExportRequest : SimpleWorkerRequest
        {
            public ExportRequest(string query) : base("Pages/Export.aspx", query, TextWriter.Null) { }
            public override string GetFilePath() { return "/Pages/Export.aspx"; }
            public override string GetPathInfo() { return ""; }
        }

        public static void BeginRequest(string segment)
        {
            HttpContext.Current = new HttpContext(new ExportRequest(segment == null ? "" : "segment=" + segment));
        }

        // A4, margins 36, a table of one header row and the rows, with either event.
        public static byte[] Write(string[][] rows, IPdfPTableEvent tableEvent, IPdfPageEvent pageEvent)
        {
            var stream = new MemoryStream();
            var document = new Document(PageSize.A4, 36, 36, 36, 36);
            PdfWriter writer = PdfWriter.GetInstance(document, stream);
            if (pageEvent != null)
                writer.PageEvent = pageEvent;
            document.Open();
            var table = new PdfPTable(rows[0].Length) { HeaderRows = 1, WidthPercentage = 100, TableEvent = tableEvent };
            foreach (string cell in rows.SelectMany(row => row))
                table.AddCell(cell);
            document.Add(table);
            document.Close();
            return stream.ToArray();
        }

        // Returns the event's Message, each entry ending a line; a failure comes back as its
        // message, since iTextSharp's exceptions do not cross application domains.
        public string Run(string[] lines, string title, string output, string segment, bool pages)
        {
            try
            {
                BeginRequest(segment);
                var storeEvent = new StoreEvent { PageTitle = title, PageNumberFormat = "Page {0} of section {1}", PageSectionStartingValue = 1, WatermarkText = "COPY" };
                var pageEvent = new PdfPageEvent { PageTitle = title, PageNumberFormat = "Page {0}", WatermarkText = "COPY" };
                byte[] pdf = Write(lines.Select(line => line.Split(',')).ToArray(), pages ? null : storeEvent, pages ? pageEvent : null);
                File.WriteAllBytes(output, pdf);
                return pages ? pageEvent.Message : storeEvent.Message;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
    }
}
