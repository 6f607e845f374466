using System;
using System.IO;
using System.Collections.Generic;
using SMath.Controls;
using SMath.Manager;
using System.Windows.Forms;
using System.Drawing;

namespace PdfFileType
{
	public class SavePageToPdf : IPluginSaveFileTypes
	{
		private FileType[] fileTypesHandled;
		public bool SaveFileType(Stream stream, RegionsManager manager, FileContext context)
		{			
			// Only ".pdf" is handled; returning false lets other plugins try the file.
			if (context.Extension == ".pdf")
			{
				PrintPdf printation = new PrintPdf(stream, manager.Content, context.PageModel);				
				Exporting<PrintPdf> export = new Exporting<PrintPdf>(
					new Font(FontFamily.GenericMonospace, 10.0f), printation
					);
				export.QuickExport(new ExportContext(context.SessionProfile, context.GenerateMetaContext(), manager, context.PageModel, context.PagesOptions, context.MetaData));
				return true;
			}
			return false;
		}

		public bool OpenFileType(Stream stream, List<RegionsList> regionsLists, FileContext context)
		{
			if (context.Extension == ".pdf")
			{
				// A file-time suffix gives each open its own temporary folder, so two opens at
				// different times do not share files.
				string path = Path.Combine(GlobalProfile.SettingsDirectory, "export_temp_" + DateTime.Now.ToFileTimeUtc().ToString());
				string imgPath = string.Format("{0}\\{1}{2}", path, "image", ".jpg");
				string filePath = string.Format("{0}\\{1}{2}", path, "image", ".pdf");
				Directory.CreateDirectory(path);
				try
				{
					// The source is copied into the temp folder so the converter reads a known path;
					// File.Copy throws if the target already exists.
					File.Copy(context.FileName, filePath);

					/*ghostscript must not execute using the command line.
					Because antialiasing doesn't work for command line. It will replace '=' by a '-', '≠' by '-'*/
					new PdfToImage.PDFConvert()
					{
						OutputFormat = "jpeg",
						OutputToMultipleFile = true,
						JPEGQuality = 100,
						ResolutionX = 200,
						ResolutionY = 200,
						FirstPageToConvert = -1,
						LastPageToConvert = -1
					}.Convert(filePath, imgPath);

					//Step 94.9 + Plugin. Paper style disappear
					if (GlobalProfile.Info.Version <= new Version("0.97.5575")) 
					{
						context.PageModel.Mode = PageModelViewMode.WidthPage;
					}
				
					List<RegionBase> regions = new List<RegionBase>();
					// The regions list stays empty; the PDF content is kept only as page backgrounds.
					regionsLists.Add(new RegionsList(regions, RegionsListKind.Evaluated));

					int i = 0;
					// Directory.GetFiles gives no guaranteed order, yet the index i decides which page
					// each image becomes.
					foreach (var item in Directory.GetFiles(path, "*.jpg"))
					{
						using (FileStream fileStream = new FileStream(item, FileMode.Open, FileAccess.Read))
						{
							context.PagesOptions.SetBackground(
								SessionsManager.Current.Specifics.StreamToBitmap(fileStream),
								i++,
								BackgroundImageSize.Normal, 
								true
								);
						}
					}
				}
				finally
				{
					// The folder and its images are removed once every bitmap has been read, or
					// once a step has failed.
					Directory.Delete(path, true);
				}
				return true;
			}
			return false;
		}

		#region IPlugin
		/// <summary>
		/// Initialize the type handled by the plugin.
		/// 
		/// Call order:
		/// SessionsManager.InitializeCurrentSession() -->
		/// this.Initialize()
		/// </summary>
		public void Initialize()
		{
			// FileBehavior.Both registers the type for both opening and saving.
			fileTypesHandled = new FileType[] { new FileType("Pdf files", new string[] { ".pdf" }, FileBehavior.Both) };
		}

		/// <summary>
		/// Clean up any resources being used
		/// 
		/// Call order:
		/// Application is ready to exit -->
		/// SplashScreen.Show --> written "Exiting..." -->
		/// SessionsManager.Exit --> ... -->
		/// this.Dispose()
		/// </summary>
		public void Dispose()
		{
		}

		public AssemblyInfo[] Dependences => new AssemblyInfo[0];

		public FileType[] FileTypesHandled
		{
			get { return fileTypesHandled; }
		}
		#endregion		
	}
}
