// Stand-in for the PDF engine DebenuPDFLibraryDLL1011.dll, a native Windows DLL that can't be had
// here. It holds only the members that PDFLibrary calls. Documents are opened with PDFsharp and kept
// in memory with their pages and the text drawn on them. The licence stays in force: no key unlocks
// it, and while locked it refuses NewDocument, SaveToFile and TransformFile, so it never writes a file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace DebenuPDFLibraryDLL1011
{
    /// <summary>
    /// Every member here ignores InstanceID and keeps its state in this object, whereas the real
    /// DLL keys each library's state by the instance ID.
    /// </summary>
    public class DLL
    {
        // Error codes of the stand-in, read through LastErrorCode.
        public const int ErrorFile = 1;
        public const int ErrorDocument = 2;
        public const int ErrorPage = 3;
        public const int ErrorLocked = 4;
        public const int ErrorKey = 5;
        public const int ErrorBuffer = 6;
        public const int ErrorFormField = 7;

        private class Page
        {
            public PdfPage Content;
            public List<Tuple<Double, Double, String>> Texts = new List<Tuple<Double, Double, String>>();
        }

        private class Document
        {
            public List<Page> Pages = new List<Page>();
            public Int32 Origin;
            public Dictionary<String, Byte[]> CustomData = new Dictionary<String, Byte[]>();
        }

        private static Int32 lastInstanceID;
        private readonly Dictionary<Int32, Document> documents = new Dictionary<Int32, Document>();
        private readonly Dictionary<IntPtr, MemoryStream> buffers = new Dictionary<IntPtr, MemoryStream>();
        private Int32 lastDocumentID, lastBufferID, selectedID, selectedPage, lastError;

        private Int32 Fail(Int32 ErrorCode)
        {
            lastError = ErrorCode;
            return 0;
        }

        private Document Selected => documents.TryGetValue(selectedID, out Document d) ? d : null;

        public Int32 DebenuPDFLibraryCreateLibrary() => System.Threading.Interlocked.Increment(ref lastInstanceID);

        public Int32 DebenuPDFLibraryLastErrorCode(Int32 InstanceID) => lastError;

        public Int32 DebenuPDFLibraryUnlockKey(Int32 InstanceID, String LicenseKey) => Fail(ErrorKey);

        public Int32 DebenuPDFLibraryUnlocked(Int32 InstanceID) => 0;

        public Int32 DebenuPDFLibraryNewDocument(Int32 InstanceID) => Fail(ErrorLocked);

        public Int32 DebenuPDFLibrarySaveToFile(Int32 InstanceID, String FileName) => Fail(ErrorLocked);

        public Int32 DebenuPDFLibraryTransformFile(Int32 InstanceID, String InputFileName, String Password, String OutputFileName, Int32 TransformType, Int32 Options) => Fail(ErrorLocked);

        public Int32 DebenuPDFLibraryLoadFromFile(Int32 InstanceID, String FileName, String Password)
        {
            var d = new Document();
            try
            {
                PdfDocument pdf = PdfReader.Open(FileName, Password, PdfDocumentOpenMode.Import);
                foreach (PdfPage p in pdf.Pages) d.Pages.Add(new Page { Content = p });
            }
            catch
            {
                return Fail(ErrorFile);
            }
            documents.Add(++lastDocumentID, d);
            selectedID = lastDocumentID;
            selectedPage = 1;
            return 1;
        }

        public Int32 DebenuPDFLibrarySelectedDocument(Int32 InstanceID) => Selected == null ? 0 : selectedID;

        public Int32 DebenuPDFLibrarySelectDocument(Int32 InstanceID, Int32 DocumentID)
        {
            if (!documents.ContainsKey(DocumentID)) return Fail(ErrorDocument);
            selectedID = DocumentID;
            selectedPage = 1;
            return 1;
        }

        public Int32 DebenuPDFLibrarySelectPage(Int32 InstanceID, Int32 PageNumber)
        {
            if (Selected == null) return Fail(ErrorDocument);
            if (PageNumber < 1 || PageNumber > Selected.Pages.Count) return Fail(ErrorPage);
            selectedPage = PageNumber;
            return 1;
        }

        public Int32 DebenuPDFLibraryPageCount(Int32 InstanceID) => Selected == null ? Fail(ErrorDocument) : Selected.Pages.Count;

        public Int32 DebenuPDFLibrarySetOrigin(Int32 InstanceID, Int32 Origin)
        {
            if (Selected == null) return Fail(ErrorDocument);
            Selected.Origin = Origin;
            return 1;
        }

        /// <summary>
        /// Only records the text and leaves the page content unchanged, whereas the real DrawText
        /// draws the text onto the selected page.
        /// </summary>
        public Int32 DebenuPDFLibraryDrawText(Int32 InstanceID, Double XPos, Double YPos, String Text)
        {
            if (Selected == null) return Fail(ErrorDocument);
            if (selectedPage > Selected.Pages.Count) return Fail(ErrorPage);
            Selected.Pages[selectedPage - 1].Texts.Add(Tuple.Create(XPos, YPos, Text));
            return 1;
        }

        /// <summary>
        /// RangeList holds pages and ranges of the source, such as "1", "1-5" or "1,3-4"; copies of
        /// those pages, with their text, are added to the end of the selected document.
        /// </summary>
        public Int32 DebenuPDFLibraryCopyPageRanges(Int32 InstanceID, Int32 DocumentID, String RangeList)
        {
            if (Selected == null || !documents.TryGetValue(DocumentID, out Document source)) return Fail(ErrorDocument);
            var copies = new List<Page>();
            foreach (var range in (RangeList ?? "").Split(','))
            {
                var ends = range.Split('-');
                if (ends.Length > 2 || !Int32.TryParse(ends[0], out int first) || !Int32.TryParse(ends[ends.Length - 1], out int last)
                    || first < 1 || last < first || last > source.Pages.Count) return Fail(ErrorPage);
                for (int n = first; n <= last; n++)
                {
                    Page p = source.Pages[n - 1];
                    copies.Add(new Page { Content = p.Content, Texts = new List<Tuple<Double, Double, String>>(p.Texts) });
                }
            }
            Selected.Pages.AddRange(copies);
            return 1;
        }

        public Int32 DebenuPDFLibraryDeletePages(Int32 InstanceID, Int32 StartPage, Int32 PageCount)
        {
            if (Selected == null) return Fail(ErrorDocument);
            if (StartPage < 1 || PageCount < 1 || StartPage - 1 + PageCount > Selected.Pages.Count) return Fail(ErrorPage);
            Selected.Pages.RemoveRange(StartPage - 1, PageCount);
            selectedPage = 1;
            return 1;
        }

        public Int32 DebenuPDFLibraryStartPath(Int32 InstanceID, Double StartX, Double StartY) => Selected == null ? Fail(ErrorDocument) : 1;

        public Int32 DebenuPDFLibraryStoreCustomDataFromFile(Int32 InstanceID, String Key, String FileName, Int32 Location, Int32 Options)
        {
            if (Selected == null) return Fail(ErrorDocument);
            if (!File.Exists(FileName)) return Fail(ErrorFile);
            Selected.CustomData[Key] = File.ReadAllBytes(FileName);
            return 1;
        }

        public Int32 DebenuPDFLibraryStoreCustomDataFromString(Int32 InstanceID, String Key, IntPtr BufferID, Int32 Location, Int32 Options)
        {
            if (Selected == null) return Fail(ErrorDocument);
            if (!buffers.TryGetValue(BufferID, out MemoryStream b)) return Fail(ErrorBuffer);
            Selected.CustomData[Key] = b.ToArray();
            return 1;
        }

        public IntPtr DebenuPDFLibraryCreateBuffer(Int32 InstanceID, Int32 Length)
        {
            var id = new IntPtr(++lastBufferID);
            buffers.Add(id, new MemoryStream(Length));
            return id;
        }

        public Int32 DebenuPDFLibraryAddToBuffer(Int32 InstanceID, IntPtr BufferID, IntPtr Source, Int32 Length)
        {
            if (!buffers.TryGetValue(BufferID, out MemoryStream b)) return Fail(ErrorBuffer);
            var bytes = new Byte[Length];
            Marshal.Copy(Source, bytes, 0, Length);
            b.Write(bytes, 0, Length);
            return 1;
        }

        public Int32 DebenuPDFLibraryReleaseBuffer(Int32 InstanceID, IntPtr BufferID) => buffers.Remove(BufferID) ? 1 : Fail(ErrorBuffer);

        // No member of the stand-in gives a string result.
        public Int32 DebenuPDFLibraryStringResultLength(Int32 InstanceID) => 0;

        public Int32 DebenuPDFLibraryTestTempPath(Int32 InstanceID) => Directory.Exists(Path.GetTempPath()) ? 1 : 0;

        // The stand-in's documents have no form fields, so every index is out of range.
        public Int32 DebenuPDFLibraryUpdateAndFlattenFormField(Int32 InstanceID, Int32 Index) => Fail(ErrorFormField);

        public Int32 DebenuPDFLibraryUpdateAppearanceStream(Int32 InstanceID, Int32 Index) => Fail(ErrorFormField);

        /// <summary>
        /// Kern is ignored here and the call always returns 1, whereas the real call turns kerning
        /// of drawn text on or off.
        /// </summary>
        public Int32 DebenuPDFLibraryUseKerning(Int32 InstanceID, Int32 Kern) => 1;

        public Int32 DebenuPDFLibraryUseUnsafeContentStreams(Int32 InstanceID, Int32 SafetyLevel) => 1;
    }
}
