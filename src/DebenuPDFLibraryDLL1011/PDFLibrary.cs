/*
 * Wraps one engine instance. The constructor creates a DLL object and gets an instance ID, and
 * each method passes its arguments, with that ID in front, to the matching DebenuPDFLibrary call
 * and returns that call's integer unchanged. The engine keeps the state between calls, including
 * the selected document and page, so a document or page has to be selected before the calls that
 * act on it. In the engine shown, a failing call returns 0 and LastErrorCode then gives the
 * reason.
 */
using System;

namespace DebenuPDFLibraryDLL1011
{
    public partial class PDFLibrary
    {
        private DLL dll;
        /// <summary>
        /// Identifies this library to the engine and goes first in every forwarded call.
        /// </summary>
        private Int32 instanceID;

        /// <summary>
        /// The engine here is the managed stand-in that the build references (see README), so
        /// DLLFileName names the file it stands in for and is not loaded by path.
        /// </summary>
        public PDFLibrary(String DLLFileName)
        {
            dll = new DLL();
            // Runs before any other call can happen, since every method passes the ID it returns.
            instanceID = dll.DebenuPDFLibraryCreateLibrary();
        }

        /// <summary>
        /// Appends copies of pages from document DocumentID to the selected document, for example
        /// "1,3-4" for pages 1, 3 and 4.
        /// </summary>
        public Int32 CopyPageRanges(Int32 DocumentID, String RangeList)
        {
            if (dll == null) return 0;

            return dll.DebenuPDFLibraryCopyPageRanges(instanceID, DocumentID, RangeList);
        }

        /// <summary>
        /// StartPage counts from 1. In the engine shown, a span that runs past the last page fails
        /// and deletes nothing.
        /// </summary>
        public Int32 DeletePages(Int32 StartPage, Int32 PageCount)
        {
            if (dll == null) return 0;

            return dll.DebenuPDFLibraryDeletePages(instanceID, StartPage, PageCount);
        }

        public Int32 DrawText(Double XPos, Double YPos, String Text)
        {
            if (dll == null) return 0;

            return dll.DebenuPDFLibraryDrawText(instanceID, XPos, YPos, Text);
        }

        public Int32 LastErrorCode()
        {
            if (dll == null) return 0;

            return dll.DebenuPDFLibraryLastErrorCode(instanceID);
        }

        /// <summary>
        /// In the engine shown, a successful load also makes the new document the selected one, on
        /// page 1.
        /// </summary>
        public Int32 LoadFromFile(String FileName, String Password)
        {
            if (dll == null) return 0;

            return dll.DebenuPDFLibraryLoadFromFile(instanceID, FileName, Password);
        }

        public Int32 NewDocument()
        {
            if (dll == null) return 0;

            return dll.DebenuPDFLibraryNewDocument(instanceID);
        }

        public Int32 PageCount()
        {
            if (dll == null) return 0;

            return dll.DebenuPDFLibraryPageCount(instanceID);
        }

        public Int32 SaveToFile(String FileName)
        {
            if (dll == null) return 0;

            return dll.DebenuPDFLibrarySaveToFile(instanceID, FileName);
        }

        public Int32 SelectDocument(Int32 DocumentID)
        {
            if (dll == null) return 0;

            return dll.DebenuPDFLibrarySelectDocument(instanceID, DocumentID);
        }

        /// <summary>
        /// Page numbers count from 1, and DrawText draws on the page chosen here.
        /// </summary>
        public Int32 SelectPage(Int32 PageNumber)
        {
            if (dll == null) return 0;

            return dll.DebenuPDFLibrarySelectPage(instanceID, PageNumber);
        }

        public Int32 SelectedDocument()
        {
            if (dll == null) return 0;

            return dll.DebenuPDFLibrarySelectedDocument(instanceID);
        }

        public Int32 SetOrigin(Int32 Origin)
        {
            if (dll == null) return 0;

            return dll.DebenuPDFLibrarySetOrigin(instanceID, Origin);
        }
    }
}
