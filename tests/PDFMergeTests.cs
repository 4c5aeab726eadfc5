/*
 * Runs PDFMerge end to end in a fresh temp folder, which each test creates and Dispose deletes.
 * One test checks the exit codes for missing arguments, a missing input folder and an output path
 * under a file. The other writes one-page PDFs dated yesterday and today and answers the series
 * queries through a TaxListener. It then checks which files the merge asked about, that the inputs
 * remain, and that the locked engine leaves no new output.
 */
using System;
using System.IO;
using System.Linq;
using PdfSharp.Pdf;
using Xunit;

namespace com.bratanix.Tests {
  public class PDFMergeTests : IDisposable {
    private readonly string dir = Path.Combine(Path.GetTempPath(), "pdfmerge-" + Guid.NewGuid().ToString("N"));

    public PDFMergeTests() => Directory.CreateDirectory(dir);

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void ErrorPathsGiveTheirCodes() {
      var file = Path.Combine(dir, "file");
      File.WriteAllText(file, "");
      Assert.Equal((int)MMErrorCodes.Invalid_Params, PDFMerge.PDFMergeFunc(new string[0], false));
      Assert.Equal((int)MMErrorCodes.Input_Folder_Not_Found, PDFMerge.PDFMergeFunc(new[] { Path.Combine(dir, "missing") }, false));
      // An output folder under a plain file cannot be created, which gives
      // Cannot_Create_Output_Folder.
      Assert.Equal((int)MMErrorCodes.Cannot_Create_Output_Folder, PDFMerge.PDFMergeFunc(new[] { dir, Path.Combine(file, "out") }, false));
    }

    private string Receipt(string name, DateTime written) {
      var f = Path.Combine(dir, name);
      var d = new PdfDocument();
      d.AddPage();
      d.Save(f);
      // The write time selects the receipts: today.pdf is dated now, so it is never queried.
      File.SetLastWriteTime(f, written);
      return f;
    }

    [Fact]
    public void MergeAsksTheServiceAboutDayOldReceiptsAndSavesNothingWhileLocked() {
      var yesterday = DateTime.Today.AddDays(-1);
      // Each record has the form of Data's text: the tax number, 0001, series 01 or 02, then
      // yesterday as ddMMyy. So a1 and a2 share a series and b1 has a series of its own.
      var records = new System.Collections.Generic.Dictionary<string, string> {
        { "a1.pdf", "12345678901000101" + yesterday.ToString("ddMMyy") },
        { "a2.pdf", "12345678901000101" + yesterday.ToString("ddMMyy") },
        { "b1.pdf", "12345678901000102" + yesterday.ToString("ddMMyy") },
      };
      var files = records.Keys.Concat(new[] { "unknown.pdf" }).Select(n => Receipt(n, yesterday)).ToList();
      files.Add(Receipt("today.pdf", DateTime.Now));
      var outdir = Path.Combine(dir, "out");
      // An earlier output of series 02 that can't be loaded: that series is skipped, not saved over.
      var earlier = Path.Combine(outdir, records["b1.pdf"] + ".pdf");
      Directory.CreateDirectory(outdir);
      File.WriteAllText(earlier, "not a PDF");
      // Console output is captured to check for the error line, and the finally block restores it
      // even if the merge throws.
      var console = new StringWriter();
      var stdout = Console.Out;
      Console.SetOut(console);

      // unknown.pdf gets status 100001 and no reply, just like any id that is not in records.
      using (var service = new TaxListener((cmd, id, data) => cmd == (int)MaiCommands.QUERY_SEIRA && records.ContainsKey(id)
                                             ? Tuple.Create(0, records[id]) : Tuple.Create(100001, (string)null))) {
        try {
          Assert.Equal((int)MMErrorCodes.Success, PDFMerge.PDFMergeFunc(new[] { dir, outdir, "127.0.0.1:" + service.Port }, true));
        } finally {
          Console.SetOut(stdout);
        }
        // The ids are sorted because the test does not check the order of the queries.
        Assert.Equal(new[] { "a1.pdf", "a2.pdf", "b1.pdf", "unknown.pdf" }, service.Ids.OrderBy(i => i));
      }
      Assert.All(files, f => Assert.True(File.Exists(f)));
      Assert.Contains("Error: Failed processing \"" + earlier + "\"", console.ToString());
      // Only the unloadable earlier file remains, since SaveToFile fails while the engine is
      // locked.
      Assert.Equal(new[] { earlier }, Directory.GetFiles(outdir));
    }
  }
}
