/*
 * Unit tests of small helpers: the text form and equality of Data, a registry key pair under the
 * current user, and a StringWriter whose XML declaration names its encoding.
 */
using System;
using System.Text;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

namespace com.bratanix.Tests {
  public class LibraryTests {
    [Fact]
    public void DataTextIsTheSeriesKeyAndTimeOfDayCounts() {
      var d = new Data("12345678901", "0001", "01", new DateTime(2024, 3, 5));
      // Traced: the tax number 12345678901, then 0001, then 01, then the date as ddMMyy, which is
      // 050324.
      Assert.Equal("12345678901000101050324", d.ToString());
      // The time of day counts toward equality even though it does not appear in the text.
      Assert.NotEqual(d, new Data("12345678901", "0001", "01", new DateTime(2024, 3, 5, 10, 0, 0)));
      // Short fields are padded to their widths, so they can't run into each other.
      Assert.NotEqual(new Data("1", "23", "01", d.Date).ToString(), new Data("12", "3", "01", d.Date).ToString());
    }

    [Fact]
    public void ProgramKeyValueWrittenReadsBack() {
      using (var key = new ProgramKey(false, "PDFMergeTests")) {
        key.WritableKey.SetValue("Answer", "42");
        Assert.Equal("42", key.ReadOnlyKey.GetValue("Answer"));
      }
      // Removes the test key so that a run leaves no registry data behind.
      Registry.CurrentUser.DeleteSubKeyTree("SOFTWARE\\INCA Hellas\\PDFMergeTests");
    }

    [Fact]
    public void StringWriterWithEncodingDeclaresItsEncoding() {
      using (var w = new StringWriterWithEncoding(Encoding.GetEncoding(1253))) {
        new XDocument(new XElement("a")).Save(w);
        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"windows-1253\"?>", w.ToString());
      }
    }
  }
}
