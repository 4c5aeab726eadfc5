/*
 * Groups the PDF files of an input folder by a value that a native query service returns for each
 * file name, and merges each group into one output PDF named after that value. PDFMergeFunc
 * buckets file paths by the string form of each file's Data, then builds, marks and saves one
 * document per bucket. LoadPDF and CopyPages handle document selection, because the library's page
 * calls act on the selected document. Source files are deleted only after every save has
 * succeeded.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Collections.Generic;
using System.Text;

using DebenuPDFLibraryDLL1011;

namespace com.bratanix
{
    public static class PDFMerge
    {
        private static bool standalone = false;

        /// <summary>
        /// Strings are marshalled as ANSI and the response is written through a raw byte pointer;
        /// CallTaxapi treats bufsize as the number of response bytes to decode.
        /// </summary>
        [DllImport("itaxapi.dll", CharSet = CharSet.Ansi)]
        private static extern unsafe int _maicomm4(int stationId, int requestId, string stringid, string IP, string instr, int inlen, byte* outp, out int bufsize, StringBuilder sign, int timeout, int cmd);

        public static int PDFMergeFunc(string[] args, bool standalone)
        {
            PDFMerge.standalone = standalone;

            string indir = (args != null && args.Length >= 1) ? args[0] : null;
            if (indir == null)
            {
                if (standalone) Console.WriteLine(string.Format("Syntax: {0} PDF_folder [PDF_output_folder] [Host]\r\n", 
                    Environment.GetCommandLineArgs()[0]));
                return (int)MMErrorCodes.Invalid_Params;
            }

            if (!Directory.Exists(indir))
            {
                if (standalone) Console.WriteLine(string.Format("Error: Folder \"{0}\" does not exist\r\n", indir));
                return (int)MMErrorCodes.Input_Folder_Not_Found;
            }

            string host = (args != null && args.Length >= 3) ? args[2] : "127.0.0.1";
            string destdir = (args != null && args.Length >= 2) ? args[1] : Path.Combine(indir, "out");
            if (!Directory.Exists(destdir))
            {
                try
                {
                    Directory.CreateDirectory(destdir);
                }
                catch
                {
                    if (standalone) Console.WriteLine(string.Format("Error: Could not create output folder \"{0}\"\r\n", destdir));
                    return (int)MMErrorCodes.Cannot_Create_Output_Folder;
                }
            }

            string[] files = Directory.GetFiles(indir, "*.pdf", SearchOption.TopDirectoryOnly);
            var serials = new Dictionary<string, List<string>>();
            List<string> merged = null;
            if (files != null && files.Length > 0)
            {
                merged = new List<string>();
                foreach (var f in files)
                {
                    /* Process only pdf files from before today */
                    if (Path.GetExtension(f).ToLower() != ".pdf") continue;
                    if (File.GetLastWriteTime(f) >= DateTime.Today) continue;

                    Data data = null;
                    // A file whose query fails or gives unparsable data joins no group and is
                    // never deleted.
                    if (CallTaxapi(f, host, out data) == 0 && data != null)
                    {
                        var s = data.ToString();
                        List<string> files2 = null;
                        bool exists;
                        // Files with equal data strings share one list, which is added to the
                        // dictionary only the first time its key appears.
                        if ((exists = serials.ContainsKey(s))) files2 = serials[s];
                        if (files2 == null) files2 = new List<string>();
                        files2.Add(f);
                        if (!exists) serials.Add(s, files2);
                    }
                }
            }

            PDFLibrary lib = new PDFLibrary("DebenuPDFLibraryDLL1011.dll");
            lib.UnlockKey("YOUR_LICENSE_KEY");

            foreach (var kv in serials)
            {
                List<string> files2 = kv.Value;
                if (files2 == null || files2.Count == 0) continue;

                string outfile = Path.Combine(destdir, string.Format("{0}.pdf", kv.Key));
                int id1, id2;
                int newid = lib.NewDocument();

                // An output from an earlier run is loaded first, so new receipts are appended
                // after its pages. When it can't be loaded or copied, the series is skipped, so the
                // earlier output is not overwritten and its receipts stay in place.
                if (File.Exists(outfile))
                {
                    id1 = LoadPDF(lib, outfile);
                    if (id1 == 0 || !CopyPages(lib, id1, newid))
                    {
                        if (standalone) Console.WriteLine(string.Format("Error: Failed processing \"{0}\"\r\n", outfile));
                        continue;
                    }
                }

                foreach (var f in files2)
                {
                    // LoadPDF leaves the source selected, so the marks are drawn on the source's
                    // first page and on its last page, whose number id2 keeps, not on the merged
                    // document.
                    id1 = LoadPDF(lib, f);
                    if (id1 != 0)
                    {
                        lib.SelectPage(1);
                        lib.SetOrigin(1);
                        lib.DrawText(0, 9, "^^^");
                        id2 = lib.PageCount();
                        lib.SelectPage(id2);
                        lib.SetOrigin(1);
                        lib.DrawText(570, 840, "~~~");
                        
                        // Only files whose pages were all copied go into merged and are deleted
                        // later.
                        if (!CopyPages(lib, id1, newid, id2))
                        {
                            if (standalone) Console.WriteLine(string.Format("Error: Failed processing \"{0}\"\r\n", f));
                        }
                        else if (merged != null)
                        {
                            merged.Add(f);
                        }
                    }
                    else
                    {
                        if (standalone) Console.WriteLine(string.Format("Error: Failed opening \"{0}\" with error code {1}\r\n", 
                            f, lib.LastErrorCode()));
                    }
                }

                // DeletePages and SaveToFile act on the selected document, and a failed load may
                // have left another document selected.
                lib.SelectDocument(newid);
                lib.DeletePages(1, 1);
                // A single failed save sets merged to null, so no source file from any group is
                // deleted, although later groups are still saved.
                if (lib.SaveToFile(outfile) == 0) merged = null;
            }

            if (merged != null && merged.Count > 0)
            {
                foreach (var f in merged)
                {
                    try
                    {
                        File.Delete(f);
                    }
                    catch
                    {
                        if (standalone) Console.WriteLine(string.Format("Error: Failed deleting \"{0}\"\r\n", f));
                    }
                }
            }

            return (int)MMErrorCodes.Success;
        }

        /// <summary>
        /// PageCount is read before newid is selected, so the default count comes from the source,
        /// which the caller must already have selected. A count of 3 gives the range "1-3", while 1
        /// or 0 gives "1".
        /// </summary>
        private static bool CopyPages(PDFLibrary lib, int id, int newid, int pagecount = -1)
        {
            if (pagecount < 0) pagecount = lib.PageCount();
            lib.SelectDocument(newid);
            return (lib.CopyPageRanges(id, (pagecount > 1) ? string.Format("1-{0}", pagecount) : "1") != 0);
        }

        private static int LoadPDF(PDFLibrary lib, string file)
        {
            // On a successful load, the ID of the selected document is returned. The result is 0
            // on failure, and also when the native library is absent.
            if (lib.LoadFromFile(file, null) != 0)
	        {
		        int id2 = lib.SelectedDocument();
		        return id2;
	        }
	        return 0;
        }

        private static unsafe int CallTaxapi(string s, string host, out Data data)
        {
            int numBytes = 64;
            int ret;
            string valueBuffer = null;
            byte[] buf = new byte[numBytes];
            StringBuilder sign = new StringBuilder(100);
            data = null;
            try
            {
                fixed (byte* ix = &buf[0])
                {
                    ret = _maicomm4(0, 0, Path.GetFileName(s), host, "QUERY_SEIRA", 0, ix, out numBytes, sign, 120, (int)MaiCommands.QUERY_SEIRA);
                }
            }
            catch /* System.DllNotFoundException, System.EntryPointNotFoundException */
            {
                ret = (int)HTTPErrorCodes.PrinterERR_Network_Failure;
            }
            if (ret == (int)HTTPErrorCodes.OK)
            {
                try
                {
                    // Positions 0-10, 11-14 and 15-16 fill the first three Data fields. Positions
                    // 17-18, 19-20 and 21-22 give the day, month and two-digit year, and the year
                    // becomes 2000 plus that value. A short response, non-numeric digits or an
                    // invalid date all end in the parse error code, with data left null.
                    valueBuffer = Encoding.GetEncoding(1253).GetString(buf, 0, numBytes);
                    if (valueBuffer.Length < 23) throw new Exception();
                    int yy = int.Parse(valueBuffer.Substring(21, 2));
                    int mm = int.Parse(valueBuffer.Substring(19, 2));
                    int dd = int.Parse(valueBuffer.Substring(17, 2));
                    data = new Data(valueBuffer.Substring(0, 11), valueBuffer.Substring(11, 4), valueBuffer.Substring(15, 2), new DateTime(yy + 2000, mm, dd));
                }
                catch
                {
                    ret = (int)HTTPErrorCodes.PrinterERR_Parse_Response;
                }
            }
            return ret;
        }
    }
}
