/*
 * Fills a drop-down list with installed printer names; a null list is skipped, and an enumeration
 * error keeps the names added so far.
 */
using System.Windows.Forms;
using System.Drawing.Printing;
using System.Runtime.InteropServices;

namespace com.bratanix {
  [ComVisible(false)]
  public class PrinterSelectionEditor : DropDownTypeEditor {
    public override void FillList(ListBox lb) {
      if (lb == null) return;
      try {
        foreach (string p in PrinterSettings.InstalledPrinters) lb.Items.Add(p);
      }
      catch {}
    }
  }
}
