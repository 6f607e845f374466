using System;
using System.IO;
using System.Drawing;
using System.Drawing.Printing;
using SMath.Manager;
using SMath.Controls;
using PdfSharp;
using PdfSharp.Pdf;
using PdfSharp.Drawing;

namespace PdfFileType
{
	/// <summary>
	/// If has some problems, see:
	/// https://forum.hp.com/t5/Wireless-Printing-Mobile-Cloud-App/Encountered-an-error-when-Print-PDF-file-to-ENVY-4520-series/m-p/2692188
	/// </summary>
	public class PrintPdf : IExportWorksheet
	{
		PdfDocument doc;
		Stream stream;

		PageModel pageModel;
		RegionsEnumerator enumerator;

		public event PrintPageEventHandler ExportPage;
		/// <summary>
		///	Clients will handle this event if they need parameters setting before printing.
		/// Attention, unhandled exception in here will cause the printing process to fail. 
		/// </summary>	
		public event PrintEventHandler BeginExport;
		/// <summary>
		///	Clients will handle this event if they need to do some cleanup work after an job is completed.
		///	This event only raised when the job is completed successfully.
		/// Attention, unhandled exception in here will cause the printing process to fail.
		/// </summary>		
		public event PrintEventHandler EndExport;

		public PrintPdf()
		{
		}

		public PrintPdf(Stream stream, RegionsEnumerator enumerator, PageModel PageModel)
		{
			this.stream = stream;
			this.pageModel = PageModel;
			this.enumerator = enumerator;

			this.BeginExport += new PrintEventHandler(this.doc_BeginExport);
			this.EndExport += new PrintEventHandler(this.doc_EndExport);
			this.ExportPage += new PrintPageEventHandler(this.doc_ExportPage);
		}

		private void doc_BeginExport(object sender, EventArgs e)
		{
			this.doc = new PdfDocument(stream);
		}

		private void doc_EndExport(object sender, EventArgs e)
		{
			//Write the result to the output stream
			this.doc.Close();
		}

		private void doc_ExportPage(object sender, PrintPageEventArgs e)
		{
		}

		public void Export()
		{
			PrintEventArgs eventArgs = new PrintEventArgs();
			BeginExport(this, eventArgs);

			//Anti aliasing doesn't work for print. If I use 3 it will replace '=' by a '-', '≠' by '-'. I have no idea of the rule
			int antiAliasing = 2;

			bool hasMorePages = true;
			while (hasMorePages)
			{
				// Each page is rendered at twice the page size, so a 800x1100 page gives a
				// 1600x2200 bitmap that is then drawn back into the page's own size.
				Bitmap img = new Bitmap(pageModel.Size.Width * antiAliasing, pageModel.Size.Height * antiAliasing);
				using (Graphics graphics = Graphics.FromImage(img))
				{
					// The scale keeps the page handlers drawing in page units while the extra
					// pixels go to the bitmap.
					graphics.ScaleTransform(antiAliasing, antiAliasing);
					graphics.Clear(Color.White);
					PrintPageEventArgs e = new PrintPageEventArgs(
						graphics,
						new Rectangle(pageModel.Margins.Left, pageModel.Margins.Top, pageModel.Size.Width - pageModel.Margins.Left - pageModel.Margins.Right, pageModel.Size.Height - pageModel.Margins.Top - pageModel.Margins.Bottom),						
						new Rectangle(0, 0, pageModel.Size.Width, pageModel.Size.Height),
						new PageSettings()
						);
					// Throws NullReferenceException if the handler list is empty; the constructor
					// without arguments subscribes nothing.
					ExportPage(this, e);
					// The loop keeps rendering pages until a handler clears HasMorePages; at least
					// one page is always added.
					hasMorePages = e.HasMorePages;
				}
				// doc exists only after BeginExport has run, so Export must not be called before
				// it.
				PdfPage page = doc.AddPage();
				page.Orientation = pageModel.Orientation == SMath.Manager.PageOrientation.Landscape ? PdfSharp.PageOrientation.Landscape : PdfSharp.PageOrientation.Portrait;
				//Convert from pt to pixel. It is the same size but when antialiasing, region is bigger. 
				double d = 3.0 / 4.0;
				// Page size in pixels times 0.75 gives points, so a width of 800 becomes 600 pt.
				page.Width = new XUnit(pageModel.Size.Width * d);
				page.Height = new XUnit(pageModel.Size.Height * d);				
				using (XGraphics graphics = XGraphics.FromPdfPage(page))
				using (MemoryStream png = new MemoryStream())
				{					
					// The bitmap is stretched to the full page with no margins, since the margins
					// are already inside the rendered image.
					img.Save(png, System.Drawing.Imaging.ImageFormat.Png);
					using (XImage image = XImage.FromStream(png))
						graphics.DrawImage(image, new XRect(0, 0, page.Width.Point, page.Height.Point));
				}
				// The page's bitmap is written into the page by now, so it is let go before the next.
				img.Dispose();
			}

			// EndExport closes the document, which writes it to the stream; if a page throws, this
			// is skipped.
			EndExport(this, eventArgs);
		}
	}
}
