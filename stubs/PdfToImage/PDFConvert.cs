// A small working replacement of the PdfToImage library (no registry serves it): the members part 005 sets,
// with the conversion handed to Ghostscript's library API (libgs.so.10 from Debian's libgs10).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace PdfToImage
{
    /// <summary>Converts the pages of a PDF file into image files.</summary>
    public class PDFConvert
    {
        public string OutputFormat { get; set; } = "jpeg";
        /// <summary>One file per page, numbered beside the output name (image1.jpg, image2.jpg, ...).</summary>
        public bool OutputToMultipleFile { get; set; }
        public int JPEGQuality { get; set; } = 75;
        public int ResolutionX { get; set; } = 72;
        public int ResolutionY { get; set; } = 72;
        /// <summary>-1: from the first page.</summary>
        public int FirstPageToConvert { get; set; } = -1;
        /// <summary>-1: to the last page.</summary>
        public int LastPageToConvert { get; set; } = -1;

        const string Library = "libgs.so.10";

        [DllImport(Library)] static extern int gsapi_new_instance(out IntPtr instance, IntPtr callerHandle);
        [DllImport(Library)] static extern int gsapi_init_with_args(IntPtr instance, int argc, string[] argv);
        [DllImport(Library)] static extern int gsapi_exit(IntPtr instance);
        [DllImport(Library)] static extern void gsapi_delete_instance(IntPtr instance);

        /// <summary>Renders inputFile into outputFile (or, with OutputToMultipleFile, one file per page).</summary>
        public bool Convert(string inputFile, string outputFile)
        {
            inputFile = Native(inputFile);
            outputFile = Native(outputFile);
            if (OutputToMultipleFile)
                outputFile = Path.Combine(Path.GetDirectoryName(outputFile), Path.GetFileNameWithoutExtension(outputFile) + "%d" + Path.GetExtension(outputFile));
            var args = new List<string>
            {
                "pdf2img", "-q", "-dNOPAUSE", "-dBATCH", "-dSAFER", "-sDEVICE=" + OutputFormat, "-dJPEGQ=" + JPEGQuality,
                $"-r{ResolutionX}x{ResolutionY}", "-dTextAlphaBits=4", "-dGraphicsAlphaBits=4", "-sOutputFile=" + outputFile
            };
            if (FirstPageToConvert > 0) args.Add("-dFirstPage=" + FirstPageToConvert);
            if (LastPageToConvert > 0) args.Add("-dLastPage=" + LastPageToConvert);
            args.Add(inputFile);

            if (gsapi_new_instance(out IntPtr instance, IntPtr.Zero) < 0) throw new InvalidOperationException("Ghostscript could not be started.");
            try
            {
                int code = gsapi_init_with_args(instance, args.Count, args.ToArray());
                gsapi_exit(instance);
                if (code < 0) throw new InvalidOperationException($"Ghostscript could not convert {inputFile} (code {code}).");
            }
            finally
            {
                gsapi_delete_instance(instance);
            }
            return true;
        }

        /// <summary>The path with this system's separators, for Ghostscript.</summary>
        static string Native(string path) => Path.GetFullPath(path.Replace('\\', Path.DirectorySeparatorChar));
    }
}
