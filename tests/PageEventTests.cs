/*
 * Tests the page events by exporting a fixed table inside an ASP.NET application domain and
 * searching each page's raw content stream for PDF operators such as Tj, rg, re, Tm and cm.
 * ExportHost runs in that domain: it sets up the request through PdfExport.BeginRequest so the
 * segment query reaches the events, writes the PDF with one event, and returns strings. Every test
 * shares one host, created lazily, and Pages drops the first two entries to keep the per-page
 * content.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Hosting;
using iTextSharp.text.pdf;
using Norvano.VW.Exporter.Example;
using Xunit;

namespace Norvano.VW.Exporter.Tests
{
    // Lives in the tests' ASP.NET application, rooted at tests/, and exports as the example does.
    public class ExportHost : MarshalByRefObject
    {
        // Returns the event's Message, the whole file, then each page's content, as code page 1252.
        public string[] Export(string segment, bool pageEvent, string titleFormat, string numberFormat, int start, int section, int total)
        {
            try
            {
                PdfExport.BeginRequest(segment);
                // Row 0 is the header; rows 1 to 60 are "S1" to "S60" with sales i*10, so row 3 is
                // "S3", "30". The tests expect this to fill two pages.
                string[][] rows = Enumerable.Range(0, 61).Select(i => i == 0 ? new[] { "Store", "Sales" } : new[] { "S" + i, (i * 10).ToString() }).ToArray();
                var store = new StoreEvent { PageTitle = "Stores", PageTitleFormat = titleFormat, PageNumberFormat = numberFormat, PageNumberStartingValue = start, PageSectionStartingValue = section, PagesTotal = total, WatermarkText = "COPY" };
                var page = new PdfPageEvent { PageTitle = "Stores", PageTitleFormat = titleFormat, PageNumberFormat = numberFormat, PageSectionStartingValue = section, PagesTotal = total, WatermarkText = "COPY" };
                // Only one event is passed and the other is null, so a test sees either the table
                // event or the page event, never both.
                byte[] pdf = PdfExport.Write(rows, pageEvent ? null : store, pageEvent ? page : null);
                var reader = new PdfReader(pdf);
                // Decodes the bytes so that operators and literal strings can be matched as text.
                Encoding cp1252 = Encoding.GetEncoding(1252);
                return new[] { pageEvent ? page.Message : store.Message, cp1252.GetString(pdf) }
                    .Concat(Enumerable.Range(1, reader.NumberOfPages).Select(n => cp1252.GetString(reader.GetPageContent(n)))).ToArray();
            }
            catch (Exception ex)
            {
                // Keeps only the message, so the failure can reach the test's domain as Run's
                // does.
                throw new Exception(ex.Message);
            }
        }
    }

    public class PageEventTests
    {
        /// <summary>
        /// The parent of the binaries' directory, so that the application root and the PLF_DATA
        /// path sit one level above bin.
        /// </summary>
        static readonly string Root = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\'));
        /// <summary>
        /// Created on first use and then shared by all tests, so the application domain is set up
        /// only once.
        /// </summary>
        static readonly Lazy<ExportHost> host = new Lazy<ExportHost>(() => (ExportHost)ApplicationHost.CreateApplicationHost(typeof(ExportHost), "/", Root));

        static string[] Pages(string[] export) { return export.Skip(2).ToArray(); }

        [Fact]
        public void PageEvent_DrawsTitleNumberAndLightWatermarkUnderEveryPage()
        {
            string[] pages = Pages(host.Value.Export(null, true, "{0}", "Page {0}", 0, 0, 2));

            Assert.Equal(2, pages.Length);
            for (int n = 1; n <= 2; n++)
            {
                string page = pages[n - 1];
                Assert.Contains("(Stores)Tj", page);
                Assert.Contains("(Page " + n + " of 2)Tj", page);
                int watermark = page.IndexOf("(COPY)Tj");
                // The light grey fill comes before the watermark, and the watermark before the
                // first header cell, so it lies under the table.
                Assert.InRange(page.IndexOf("0.93725 0.93725 0.93725 rg"), 0, watermark);
                Assert.InRange(watermark, 0, page.IndexOf("(Store)Tj"));
            }
        }

        [Fact]
        public void StoreEvent_WithoutConfiguration_DrawsFormattedTitleSectionNumbersHeaderShadingAndWatermark()
        {
            string[] pages = Pages(host.Value.Export(null, false, "Report: {0}", "Page {0} of section {1}", 10, 3, 0));

            Assert.Equal(2, pages.Length);
            for (int n = 1; n <= 2; n++)
            {
                string page = pages[n - 1];
                Assert.Contains("(Report: Stores)Tj", page);
                // With start 10, page n shows 10 + n, and section 3 fills {1}.
                Assert.Contains("(Page " + (10 + n) + " of section 3)Tj", page);
                // A rectangle at x 36 and 523 wide (595 minus both 36 margins) followed by a 0.8
                // grey fill is the header shading.
                Assert.Matches(@"36 \S+ 523 \S+ re\s+0.8 0.8 0.8 rg", page);
                Assert.Contains("(COPY)Tj", page);
            }
        }

        // The first head element's first attribute is not its title: only the title takes a slot.
        [Fact]
        public void StoreEvent_WithSegmentConfiguration_StacksEachTitleInItsFontAndDrawsTheLogo()
        {
            // Segment "north" makes the events read PLF_DATA/north; the empty message means
            // nothing failed.
            string[] export = host.Value.Export("north", false, "{0}", "Page {0}", 0, 0, 0);

            Assert.Equal("", export[0]);
            Assert.Contains("/BaseFont/Helvetica-Bold", export[1]);
            Assert.Contains("/BaseFont/Times-Roman", export[1]);
            foreach (string page in Pages(export))
            {
                // Titles are stacked downward, 14 points at y 820 and 10 points at y 802.
                Assert.Matches(@"/F\d+ 14 Tf\s+1 0 0 1 \S+ 820 Tm\s+\(North Stores\)Tj", page);
                Assert.Matches(@"/F\d+ 10 Tf\s+1 0 0 1 \S+ 802 Tm\s+\(Weekly sales\)Tj", page);
                Assert.Matches(@" 36 808 cm /img\d+ Do", page);
                Assert.DoesNotContain("(Stores)Tj", page);
            }
            // Opening with FileShare.None succeeds only if the event has closed the configuration
            // file.
            File.Open(Path.Combine(Root, "PLF_DATA", "north", "pdf_export_config.xml"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PageNumberFormat_BeginningWithTheSection_GetsTheSectionAndTheNumber(bool pageEvent)
        {
            // With start 0 the pages are numbered 1 and 2, so "{1}.{0}" with section 3 gives "3.1"
            // and "3.2".
            string[] pages = Pages(host.Value.Export(null, pageEvent, "{0}", "{1}.{0}", 0, 3, 0));

            Assert.Contains("(3.1)Tj", pages[0]);
            Assert.Contains("(3.2)Tj", pages[1]);
        }

        [Fact]
        public void StoreEvent_EmptyPageNumberFormat_DrawsNoPageNumber()
        {
            // No text is set in 8 point, the size the test takes for the page number.
            foreach (string page in Pages(host.Value.Export(null, false, "{0}", "", 0, 0, 2)))
                Assert.DoesNotContain(" 8 Tf", page);
        }

        // An unknown font fails a title; an arithmetic-coded JPEG, which iTextSharp does not read, fails the logo.
        [Theory]
        [InlineData("badfont", "Futura-Book")]
        [InlineData("badlogo", "unsupported JPEG marker")]
        public void StoreEvent_TitleOrLogoThatFailsToDraw_EndsInMessageAndTheDocumentIsComplete(string segment, string message)
        {
            string[] export = host.Value.Export(segment, false, "{0}", "Page {0}", 0, 0, 0);

            Assert.Contains(message, export[0]);
            // Two pages remain after the failure, and page 2 still carries its number.
            Assert.Equal(2, export.Length - 2);
            Assert.Contains("(Page 2)Tj", export[3]);
        }
    }
}
