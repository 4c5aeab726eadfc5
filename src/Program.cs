/*
 * Runs the merge on the command-line arguments and exits with its code.
 */
namespace com.bratanix
{
    public static class Program
    {
        public static int Main(string[] args) => PDFMerge.PDFMergeFunc(args, true);
    }
}
