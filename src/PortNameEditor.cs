/*
 * Fills a drop-down list with the serial port names the system reports right now; a null list is
 * ignored.
 */
using System.Windows.Forms;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;

namespace com.bratanix {
  [ComVisible(false)]
  public class PortNameEditor : DropDownTypeEditor {
    public override void FillList(ListBox lb) => lb?.Items.AddRange(SerialPort.GetPortNames().ToArray());
  }
}
