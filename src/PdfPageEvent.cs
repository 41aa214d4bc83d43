/*
 * Draws page decorations on PDF output built with iTextSharp: a centred title, a page-number line
 * at the bottom, a 45-degree watermark and, for StoreEvent, a grey band behind a table's header
 * rows. StoreEvent is a table event. Each TableLayout call increments its own page counter and
 * measures the page. It then draws the title and number on the table's text canvas, and the header
 * background and watermark on its base canvas. When pdf_export_config.xml exists under PLF_DATA,
 * StoreEvent takes several title lines, their fonts and a logo image from that file instead of
 * PageTitle. PdfPageEvent is a page event that draws the same title, number and watermark at the
 * end of every page, using the writer's page number. Both classes depend on shared fields that
 * their entry method sets before the drawing steps run.
 */
using System;
using System.IO;
using System.Xml;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace Norvano.VW.Exporter
{
    /// <summary>
    /// State carries across calls: mnPageNumber and j keep their values between TableLayout calls,
    /// so reusing an instance continues its numbering.
    /// </summary>
    class StoreEvent : IPdfPTableEvent
    {
        /// <summary>
        /// Zero until TableLayout runs, so every drawing method relies on TableLayout having set
        /// these first.
        /// </summary>
        private float mPageW = 0;
        private float mPageH = 0;
        /// <summary>
        /// Shared current font. TableLayout sets Helvetica, and the title step may replace it, so
        /// the page number and watermark are drawn in whatever font the title left behind.
        /// </summary>
        private BaseFont mBaseFont;
        /// <summary>
        /// Rebuilt on each PdfPageTitle call with five slots each; entry i of the title array pairs
        /// with entry i of the font family and size arrays.
        /// </summary>
        private string[] arrTitle;
        private string[] arrFontfamily;
        private Int32[] arrsize;
        #region Properties
        // starting value of Page Number property
        public int PageNumberStartingValue
        {
            // Reads and writes the same counter that TableLayout increments before drawing, so a
            // value of 0 prints 1 on the first layout, and afterwards this returns the last number
            // drawn.
            get { return mnPageNumber; }
            set { mnPageNumber = value; }
        }

        public int PageSectionStartingValue
        {
            // Printed only when PageNumberFormat contains "{1}".
            get { return mnPageSection; }
            set { mnPageSection = value; }
        }

        public string PageNumberFormat
        {
            // The default empty string turns off page-number drawing in StoreEvent.
            get { return msPageNumFormat; }
            set { msPageNumFormat = value; }
        }

        public int PagesTotal
        {
            // When non-zero, " of N" is appended: format "Page {0}", page 3 and total 10 give
            // "Page 3 of 10".
            get { return mnPagesTotal; }
            set { mnPagesTotal = value; }
        }

        public string PageTitle
        {
            // In StoreEvent this is overwritten from the config file's first title whenever that
            // file exists.
            get { return msPageTitle; }
            set { msPageTitle = value; }
        }

        public string PageTitleFormat
        {
            // Applied with string.Format, with the title as {0}.
            get { return msPageTitleFormat; }
            set { msPageTitleFormat = value; }
        }

        public string WatermarkText
        {
            // Drawn at 72 points, centred and rotated 45 degrees.
            get { return msWatermarkText; }
            set { msWatermarkText = value; }
        }

        public string WatermarkFile
        {
            get { return msWatermarkFile; }
            set { msWatermarkFile = value; }
        }

        public string Message
        {
            // Collects DocumentException messages, each followed by a newline; this class never
            // clears it.
            get { return msMsg; }
            set { msMsg = value; }
        }
        #endregion Properties

        #region member variables
        private string msMsg = "";
        private string msEOL = Environment.NewLine;
        private string msPageTitle = "";
        private string msPageTitleFormat = "{0}";
        private int mnPagesTotal = 0;
        private int mnPageNumber = 0;
        private int mnPageSection = 0;
        private string msPageNumFormat = "";
        private string msWatermarkText = "";
        private string msWatermarkFile = "";
        int j = 1;
        #endregion member variables

        public StoreEvent()
        {
        }

        /// <summary>
        /// The first number drawn is nStartPageNum + 1, because TableLayout increments before
        /// drawing.
        /// </summary>
        public StoreEvent(int nStartPageNum)
        {
            mnPageNumber = nStartPageNum;
        }

        /**
    * @see com.lowagie.text.pdf.PdfPTableEvent#tableLayout(com.lowagie.text.pdf.PdfPTable, float[][], float[], int, int, com.lowagie.text.pdf.PdfContentByte[])
    */
        public void TableLayout(PdfPTable table, float[][] width, float[] heights, int headerRows, int rowStart, PdfContentByte[] canvases)
        {
            // Row 0's entry holds the absolute x positions of the column borders, one more value
            // than there are columns.
            float[] widths = width[0];
            PdfContentByte cb;

            cb = canvases[PdfPTable.BASECANVAS];
            // The content edge plus its margin gives the page's right edge: on a 595-wide page
            // with 36-point margins, Right is 559 and the sum is 595.
            mPageW = cb.PdfDocument.Right + cb.PdfDocument.RightMargin;
            mPageH = cb.PdfDocument.Top + cb.PdfDocument.TopMargin;
            // Incremented on every call, that is, each time a part of the table is laid out,
            // before the number is drawn.
            mnPageNumber++;
            // Reset to Helvetica on each call, so a bold or configured font from the previous
            // page's title does not persist when no title is drawn.
            mBaseFont = BaseFont.CreateFont("Helvetica", BaseFont.CP1252, false);

            cb = canvases[PdfPTable.TEXTCANVAS];
            // The Save/Restore pair keeps the font and colour changes made by the title and number
            // steps off the rest of the canvas.
            cb.SaveState();
            DoDrawPageTitle(cb);
            DoDrawPageNumber(cb);
            cb.RestoreState();

            // The base canvas lies under the cell text, so the grey header fill and the watermark
            // do not cover table contents.
            cb = canvases[PdfPTable.BASECANVAS];
            cb.SaveState();
            DoDrawHeaderBackground(cb, widths, heights, headerRows, rowStart);
            // Runs after the background inside the same saved state, so the watermark is filled
            // with the 0.8 grey the background step set.
            DoDrawWatermarkText(cb);
            cb.RestoreState();
        }

        /// <summary>
        /// Returns bRetVal, which stays false on every path. Uses the configured multi-line title
        /// when the config file exists, and otherwise a single line from PageTitle.
        /// </summary>
        private bool DoDrawPageTitle(PdfContentByte canvas)
        {
            bool bRetVal = false;
            
            // The leading backslash is concatenated straight after the segment: segment "east"
            // gives "~/PLF_DATA/east\pdf_export_config.xml".
            string strPDFFileName = @"\pdf_export_config.xml";
            string strdeploymentseg = string.Empty;
            string strCongfigSeg = string.Empty;
            object recievedValue = null;
            try
            {
                // The session manager is created by assembly and type name through reflection. Any
                // failure, including a missing assembly or method, leaves the segment empty and
                // falls back to the unsegmented path.
                object objSessionManager = Activator.CreateInstance("Norvano.VW.RT.Web.Core", "Norvano.VW.RT.Web.Core.SessionManager").Unwrap();
                Type type = objSessionManager.GetType();
                recievedValue = type.InvokeMember("GetDeploymentSegmentationName", System.Reflection.BindingFlags.InvokeMethod, null, objSessionManager, null);
                if (recievedValue != null)
                    strdeploymentseg = Convert.ToString(recievedValue);
            }
            catch
            {
                try
                {
                    recievedValue = Activator.CreateInstance("Norvano.VW.RT.Web.Core", "Norvano.VW.RT.Web.Core.SessionManager").Unwrap();
                }
                catch { }
            }

            if (!string.IsNullOrEmpty(strdeploymentseg))
            {
                // Requires a current HTTP request; HttpContext.Current is null outside one.
                strCongfigSeg = (System.Web.HttpContext.Current.Server.MapPath("~/PLF_DATA/" + strdeploymentseg + strPDFFileName));
            }
            else
            {                
                strCongfigSeg = (System.Web.HttpContext.Current.Server.MapPath("~/PLF_DATA/" + strPDFFileName));
            }

            // With a config file, PdfPageTitle does all the drawing, and PageTitle is replaced by
            // the file's first title.
            if (File.Exists(strCongfigSeg))
            {
                PdfPageTitle(canvas);
                return bRetVal;
            }
            else
            {
                // An empty title draws nothing, and mBaseFont stays the Helvetica that TableLayout
                // set.
                if (msPageTitle.Length > 0)
                {
                    try
                    {
                        canvas.BeginText();
                        // Replaces the shared font, so the page number drawn next also uses bold
                        // oblique.
                        mBaseFont = BaseFont.CreateFont("Helvetica-BoldOblique", BaseFont.CP1252, false);
                        string sOut = string.Format(msPageTitleFormat, msPageTitle);
                        canvas.SetFontAndSize(mBaseFont, 12);
                        // take into account current canvas's orgin is the Bottom,Left of the page
                        float x = mPageW / 2;
                        // With a top margin of 36, y is page height minus 28, so the baseline sits
                        // 8 points above the content area.
                        float y = mPageH - ((canvas.PdfDocument.TopMargin) - 8);
                        canvas.ShowTextAligned(Element.ALIGN_CENTER, sOut, x, y, 0);

                        canvas.EndText();
                    }
                    catch (DocumentException ex)
                    {
                        Message += ex.Message + msEOL;
                    }
                }
                return bRetVal;
            }
        }

        /// <summary>
        /// Returns bRetVal, which stays false. Re-reads the config file, fills the title, font and
        /// size arrays in document order, draws one centred line per head element stacking down
        /// from the page top, and then places the logo image.
        /// </summary>
        private bool PdfPageTitle(PdfContentByte canvas)
        {          
            bool bRetVal = false;               
            string strImage = string.Empty;
            arrTitle = new string[5];
            arrFontfamily = new string[5];
            arrsize = new int[5];
            float sizeValue = 0;

            int left = 0;
            int top = 0;
            int scale = 0;
            int nTitle = 0;
            // nTitle counts title attributes and s counts fonts elements independently, so a title
            // pairs with a font only by its position among its own kind.
            int s = 0;
            
            string strPDFFileName = @"\pdf_export_config.xml";
            string strdeploymentseg = string.Empty;
            string strCongfigSeg = string.Empty;
            object recievedValue = null;
            try
            {
                object objSessionManager = Activator.CreateInstance("Norvano.VW.RT.Web.Core", "Norvano.VW.RT.Web.Core.SessionManager").Unwrap();
                Type type = objSessionManager.GetType();
                recievedValue = type.InvokeMember("GetDeploymentSegmentationName", System.Reflection.BindingFlags.InvokeMethod, null, objSessionManager, null);
                if (recievedValue != null)
                    strdeploymentseg = Convert.ToString(recievedValue);
            }
            catch
            {
                try
                {
                    recievedValue = Activator.CreateInstance("Norvano.VW.RT.Web.Core", "Norvano.VW.RT.Web.Core.SessionManager").Unwrap();
                }
                catch { }
            }

            if (!string.IsNullOrEmpty(strdeploymentseg))
            {
                strCongfigSeg = (System.Web.HttpContext.Current.Server.MapPath("~/PLF_DATA/" + strdeploymentseg + strPDFFileName));
            }
            else
            {                
                strCongfigSeg = (System.Web.HttpContext.Current.Server.MapPath("~/PLF_DATA/" + strPDFFileName));
            }

            if (File.Exists(strCongfigSeg))
            {
                XmlTextReader reader = new XmlTextReader(strCongfigSeg);
                // A null resolver stops the reader from fetching external resources such as DTDs.
                reader.XmlResolver = null;
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element: // The node is an element.
                            // Only elements that carry attributes are examined; text nodes are
                            // ignored.
                            if (reader.HasAttributes)
                            {
                                // Any element whose name contains "head" counts. Only a title
                                // attribute takes a slot in arrTitle.
                                if (reader.Name.IndexOf("head") != -1)
                                {
                                    for (int i1 = 0; i1 < reader.AttributeCount; i1++)
                                    {
                                        reader.MoveToAttribute(i1);
                                        // Each title attribute takes the next of the five slots; a
                                        // sixth would index past the array.
                                        if (reader.Name == "title")
                                            arrTitle[nTitle++] = reader.Value;
                                    }
                                    // j counts head elements plus one. It is a field, so the count
                                    // carries across pages until it is reset after the draw below,
                                    // whether that draw succeeds or fails.
                                    j++;
                                }
                                else if (reader.Name == "fonts")
                                {
                                    for (int i1 = 0; i1 < reader.AttributeCount; i1++)
                                    {
                                        reader.MoveToAttribute(i1);
                                        // A fonts element without family leaves that slot null,
                                        // but s still advances, so later fonts keep their
                                        // positions.
                                        if (reader.Name == "family")
                                            arrFontfamily[s] = reader.Value;
                                        if (reader.Name == "size")
                                            arrsize[s] = Convert.ToInt32(reader.Value);
                                    }
                                    s++;
                                }
                                else if (reader.Name == "image")
                                {
                                    for (int i1 = 0; i1 < reader.AttributeCount; i1++)
                                    {
                                        reader.MoveToAttribute(i1);
                                        // If several image elements appear, the last one's
                                        // attributes win; any missing attribute stays 0.
                                        if (reader.Name == "name")
                                            strImage = reader.Value;
                                        if (reader.Name == "left")
                                            left = Convert.ToInt32(reader.Value);
                                        if (reader.Name == "top")
                                            top = Convert.ToInt32(reader.Value);
                                        if (reader.Name == "scale")
                                            scale = Convert.ToInt32(reader.Value);
                                    }

                                }

                            }
                            break;
                        case XmlNodeType.Text:
                            break;
                    }

                }
                reader.Close();
            }
            // arrTitle[0] is null when the file has no title attribute. The Length check below
            // then throws NullReferenceException.
            msPageTitle = arrTitle[0];
        
            // An empty first title skips both the title lines and the logo.
            if (msPageTitle.Length > 0)
            {
                // take into account current canvas's orgin is the Bottom,Left of the page
                float x = mPageW / 2;
                // Lines stack downward from the page's top edge.
                float y = mPageH;

                try
                {
                    // Runs j - 1 times, once per head element read from the file.
                    for (int i = 0; i < j - 1; i++)
                    {
                        // A null or unknown family name makes CreateFont throw, so every head
                        // entry needs a matching fonts element. The text block opens only after
                        // the font is made, so that failure leaves no block open.
                        mBaseFont = BaseFont.CreateFont(arrFontfamily[i], BaseFont.CP1252, false);
                        canvas.BeginText();
                        msPageTitle = arrTitle[i];
                        sizeValue = arrsize[i];
                        // Each configured line still passes through PageTitleFormat.
                        string sOut = string.Format(msPageTitleFormat, msPageTitle);
                        canvas.SetFontAndSize(mBaseFont, sizeValue);
                        // Each baseline drops by its font size plus 8: on an 842-high page with
                        // sizes 14 and 10, the baselines are 820 and then 802.
                        y = y - sizeValue - 8;
                        canvas.ShowTextAligned(Element.ALIGN_CENTER, sOut, x, y, 0);
                        canvas.EndText();
                    }

                    string strImageFolder = @"\resources\images\application\";
                    // The logo path is resolved from the parent of the current request folder, not
                    // from PLF_DATA. A missing file or an empty name makes Image.GetInstance
                    // throw, and that is not caught here.
                    string fullPath = System.Web.HttpContext.Current.Server.MapPath("..") + strImageFolder + strImage;

                    iTextSharp.text.Image image = iTextSharp.text.Image.GetInstance(fullPath);
                    // SetAbsolutePosition places the image's lower-left corner, so "top" is
                    // measured up from the page bottom.
                    image.SetAbsolutePosition(left, top);
                    // The value is a percentage: 100 keeps the image at its natural size.
                    image.ScalePercent(scale);
                    canvas.AddImage(image);
                    // j is reset here, and in the catch below when a title or the image fails, so
                    // the next page counts head elements again from 1.
                    j = 1;
                }
                catch (DocumentException ex)
                {
                    Message += ex.Message + msEOL;
                    j = 1;
                }
            }
            return bRetVal;
        }

        /// <summary>
        /// Returns bRetVal, which stays false. Draws the page line at 8 points, centred 20 points
        /// above the page bottom.
        /// </summary>
        private bool DoDrawPageNumber(PdfContentByte canvas)
        {
            bool bRetVal = false;
            try
            {
                // An empty format skips the whole block, including any " of N" suffix.
                if (msPageNumFormat.Length > 0)
                {
                    canvas.BeginText();
                    string sOut;
                    // A format that holds "{1}" anywhere gets the page number and the section.
                    if (msPageNumFormat.IndexOf("{1}") >= 0)
                        sOut = string.Format(msPageNumFormat, mnPageNumber, mnPageSection);
                    else
                        sOut = string.Format(msPageNumFormat, mnPageNumber);
                    if (mnPagesTotal != 0)
                        sOut += " of " + mnPagesTotal.ToString();

                    // Uses the shared font as left by the title step: Helvetica, bold oblique, or
                    // the last configured family.
                    canvas.SetFontAndSize(mBaseFont, 8);
                    // take into account current canvas's orgin is the Bottom,Left of the page
                    float ang = 0;
                    float x = mPageW / 2;
                    float y = 20;
                    canvas.ShowTextAligned(Element.ALIGN_CENTER, sOut, x, y, ang);

                    canvas.EndText();
                }
            }
            catch (DocumentException ex)
            {
                Message += ex.Message + msEOL;
            }
            return bRetVal;
        }

        /// <summary>
        /// Returns bRetVal, which stays false. Text is drawn even when WatermarkText is empty, and
        /// it takes the canvas's current fill colour.
        /// </summary>
        private bool DoDrawWatermarkText(PdfContentByte canvas)
        {
            bool bRetVal = false;
            try
            {
                canvas.BeginText();
                // set up watermark
                canvas.SetFontAndSize(mBaseFont, 72);
                float ang = 45;
                // Centring on the page midpoint with a 45-degree angle runs the text diagonally
                // across the page.
                float x = mPageW / 2;
                float y = mPageH / 2;
                canvas.ShowTextAligned(Element.ALIGN_CENTER, msWatermarkText, x, y, ang);

                canvas.EndText();
            }
            catch (DocumentException ex)
            {
                Message += ex.Message + msEOL;
            }
            return bRetVal;
        }

        /// <summary>
        /// Fills one rectangle covering all header rows, from the first to the last column border.
        /// </summary>
        private void DoDrawHeaderBackground(PdfContentByte canvas, float[] colWidths, float[] heights, int headerRows, int rowStart)
        {
            int totalWidths = colWidths.Length;
            int firstDocCol = 0;
            int firstDocRow = 0;
            int totalDocWidths = totalWidths - 1;

            float pptX = colWidths[firstDocCol];
            // heights holds row-border y positions, so heights[headerRows] is the bottom of the
            // last header row; with headerRows 0 the rectangle has zero height.
            float pptY = heights[headerRows];
            // Example: borders [36, 200, 559] and heights [800, 780, ...] with one header row give
            // x 36, y 780, width 523 and height 20.
            float pptWidth = colWidths[totalDocWidths] - colWidths[firstDocCol];
            float pptHeight = heights[firstDocRow] - heights[headerRows];

            // Rectangle(x, y, w, h);
            canvas.Rectangle(pptX, pptY, pptWidth, pptHeight);
            // color of rectangle
            canvas.SetRgbColorFillF(0.8f, 0.8f, 0.8f);//r, g, b
            // Fills with the grey set above and strokes the outline in the canvas's current stroke
            // colour.
            canvas.FillStroke();
        }
    }

    /// <summary>
    /// A page event: OnEndPage runs once per finished page and draws the number from
    /// writer.PageNumber, so PageNumberStartingValue does not affect the output.
    /// </summary>
    class PdfPageEvent : PdfPageEventHelper
    {
        private float mPageW = 0;
        private float mPageH = 0;
        #region Properties
        // starting value of Page Number property
        public int PageNumberStartingValue
        {
            get { return mnPageNumber; }
            set { mnPageNumber = value; }
        }

        public int PageSectionStartingValue
        {
            get { return mnPageSection; }
            set { mnPageSection = value; }
        }

        public string PageNumberFormat
        {
            get { return msPageNumFormat; }
            set { msPageNumFormat = value; }
        }

        public int PagesTotal
        {
            get { return mnPagesTotal; }
            set { mnPagesTotal = value; }
        }

        public string PageTitle
        {
            get { return msPageTitle; }
            set { msPageTitle = value; }
        }

        public string PageTitleFormat
        {
            get { return msPageTitleFormat; }
            set { msPageTitleFormat = value; }
        }

        public string WatermarkText
        {
            get { return msWatermarkText; }
            set { msWatermarkText = value; }
        }

        public string WatermarkFile
        {
            get { return msWatermarkFile; }
            set { msWatermarkFile = value; }
        }

        public string Message
        {
            get { return msMsg; }
            set { msMsg = value; }
        }
        #endregion Properties

        #region member variables
        private string msMsg = "";
        private string msEOL = Environment.NewLine;
        private string msPageTitle = "";
        private string msPageTitleFormat = "{0}";
        /// <summary>
        /// Both are reassigned on every OnEndPage call and used only within it.
        /// </summary>
        private PdfContentByte cb = null;
        private iTextSharp.text.pdf.BaseFont helv = null;
        private int mnPagesTotal = 0;
        private int mnPageNumber = 0;
        private int mnPageSection = 0;
        private string msPageNumFormat = "";
        private string msWatermarkText = "";
        private string msWatermarkFile = "";
        #endregion member variables

        public PdfPageEvent()
        {
        }

        //write on top of document
        // where writer is an PdfWriter
        public override void OnEndPage(PdfWriter writer, iTextSharp.text.Document document)
        {
            // DirectContent is drawn above the page's regular content.
            cb = writer.DirectContent;

            mPageW = cb.PdfDocument.Right + cb.PdfDocument.RightMargin;
            mPageH = cb.PdfDocument.Top + cb.PdfDocument.TopMargin;

            cb.BeginText();

            helv = BaseFont.CreateFont("Helvetica-BoldOblique", BaseFont.CP1252, false);

            // Unlike StoreEvent, the title is always drawn, even when PageTitle is empty.
            string sOut = string.Format(msPageTitleFormat, msPageTitle);
            cb.SetFontAndSize(helv, 12);
            // take into account current canvas's orgin is the Bottom,Left of the page
            float x = mPageW / 2;
            // Same placement as StoreEvent: 8 points above the content area's top edge.
            float y = mPageH - ((cb.PdfDocument.TopMargin) - 8);
            cb.ShowTextAligned(Element.ALIGN_CENTER, sOut, x, y, 0);
            cb.EndText();

            helv = BaseFont.CreateFont("Helvetica", BaseFont.CP1252, false);

            cb.BeginText();

            // The same "{1}" rule as in StoreEvent applies. An empty PageNumberFormat
            // still draws an empty string, or " of N" when a total is set.
            if (msPageNumFormat.IndexOf("{1}") >= 0)
                sOut = string.Format(msPageNumFormat, writer.PageNumber, mnPageSection);
            else
                sOut = string.Format(msPageNumFormat, writer.PageNumber);
            if (mnPagesTotal != 0)
                sOut += " of " + mnPagesTotal.ToString();

            cb.SetFontAndSize(helv, 8);
            // take into account current canvas's orgin is the Bottom,Left of the page
            float ang = 0;
            x = mPageW / 2;
            y = 20;
            cb.ShowTextAligned(Element.ALIGN_CENTER, sOut, x, y, ang);

            cb.EndText();

            #region watermark
            // DirectContentUnder lies beneath the page content, so the watermark sits behind the
            // text.
            cb = writer.DirectContentUnder; // content under document
            // These setters take 0 to 255 components, so 239 is a light grey; fill and stroke
            // match, so the outlined glyphs look solid.
            cb.SetRgbColorFill(239, 239, 239);
            cb.SetRgbColorStroke(239, 239, 239);

            helv = BaseFont.CreateFont("Helvetica", BaseFont.CP1252, false);

            cb.BeginText();

            cb.SetFontAndSize(helv, 72);
            ang = 45;
            x = mPageW / 2;
            y = mPageH / 2;
            // Fill-and-stroke mode draws each glyph's body and outline, making the 72-point text
            // slightly bolder.
            cb.SetTextRenderingMode(PdfContentByte.TEXT_RENDER_MODE_FILL_STROKE);
            cb.ShowTextAligned(Element.ALIGN_CENTER, msWatermarkText, x, y, ang);
            cb.EndText();
            #endregion watermark
        }
    }
}
