/*
 * Reports the encoding given to the constructor through Encoding, so writers that read it, such as
 * an XML declaration, name that encoding.
 */
using System.IO;
using System.Text;

namespace com.bratanix {
  public sealed class StringWriterWithEncoding : StringWriter {
    public StringWriterWithEncoding(Encoding encoding) => Encoding = encoding;
    public override Encoding Encoding { get; }
  }
}
