/*
 * Base for settings objects that load and save their values under a registry key held by a
 * ProgramKey, with a read-only handle rk for loading and a writable handle rkw for saving. Derived
 * classes implement Load, Save and Clone on top of the typed helpers here. Ports and fonts are
 * flattened into one delimited string for storage and rebuilt field by field when read back.
 * Serial port and printer names not present on the machine go through the NoPortFunc or
 * NoPrinterFunc callbacks before they are accepted. Disposing closes the ProgramKey, which closes
 * both key handles.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;
using com.bratanix.Properties;
using Microsoft.Win32;

namespace com.bratanix {
  [Serializable]
  public abstract class ParamsBase : IDisposable, ICloneable {
    /// <summary>
    /// Lock object that makes concurrent or repeated Dispose calls run the cleanup only once.
    /// </summary>
    private readonly object _disposeLocker = new object();

    /// <summary>
    /// Both handles come from pk, and either can be null: rkw when the key couldn't be created, rk
    /// when it couldn't be opened.
    /// </summary>
    [NonSerialized]
    protected RegistryKey rk,
                          rkw;

    [NonSerialized]
    protected ProgramKey pk;

    /// <summary>
    /// Copied from pk and holds the key name passed to the constructor, not the full registry path.
    /// </summary>
    protected string RegistryString;
    /// <summary>
    /// Set either callback to null to accept unknown names without asking, or replace it to decide
    /// without showing a message box.
    /// </summary>
    public Func<string, DialogResult> NoPortFunc = DefNoPortFunc;
    public Func<string, DialogResult> NoPrinterFunc = DefNoPrinterFunc;

    #region IDisposable Members

    [Browsable(false)]
    public bool IsDisposed { get; private set; }

    /// <summary>
    /// Only the disposing path releases pk; after that rk and rkw point at closed keys.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
      lock (_disposeLocker) {
        if (IsDisposed) return;
        if (disposing) {
          pk.Dispose();
        }

        IsDisposed = true;
      }
    }

    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    #endregion

    public abstract void Save();

    public abstract void Load();

    public abstract object Clone();

    protected ParamsBase(string key) : this(true, key) { }

    /// <summary>
    /// localmachine picks HKEY_LOCAL_MACHINE over HKEY_CURRENT_USER, and both key handles are taken
    /// from the same ProgramKey.
    /// </summary>
    protected ParamsBase(bool localmachine, string key) {
      pk = new ProgramKey(localmachine, key);
      RegistryString = pk.RegistryString;
      UsesLocalMachine = localmachine;
      rkw = pk.WritableKey;
      rk = pk.ReadOnlyKey;
    }

    protected bool UsesLocalMachine { get; }

    #region "Generic Get/Set Functions"

    /// <summary>
    /// With no readable key or no stored value, def is returned as text. For example, def 5 gives
    /// "5", and def null gives an empty string.
    /// </summary>
    protected virtual string LoadString(string valName, object def) {
      var v = rk?.GetValue(valName, def);
      return v == null ? (def != null ? def.ToString() : string.Empty) : (v as string ?? v.ToString());
    }

    /// <summary>
    /// A missing value, or no readable key, reaches DecryptString as null; def is used only when
    /// decryption yields null.
    /// </summary>
    protected virtual string LoadPassword(string valName, string def)
      => Misc.DecryptString((byte[])rk?.GetValue(valName)) ?? def;

    /// <summary>
    /// With no readable key the default comes back at once; otherwise the raw registry value is
    /// converted by ParseWithDefault, with def as its fallback.
    /// </summary>
    protected virtual bool LoadBoolean(string val_name, bool def) {
      if (rk == null) return def;
      object o = rk.GetValue(val_name, def);
      return o == null ? def : o.ParseWithDefault(def);
    }

    protected virtual int LoadInt(string val_name, int def) {
      if (rk == null) return def;
      object o = rk.GetValue(val_name, def);
      return o == null ? def : o.ParseWithDefault(def);
    }

    /// <summary>
    /// Blank or whitespace-only input leaves sp unchanged, and the name is trimmed before it is
    /// compared with the system's current port list.
    /// </summary>
    protected void CheckAndReturnPort(string value, SerialPort sp) {
      string[] portnames = SerialPort.GetPortNames();
      string v = string.IsNullOrEmpty(value) ? string.Empty : value.Trim();
      if (string.IsNullOrEmpty(v)) return;
      if (Array.IndexOf(portnames, v) < 0) {
        // An unlisted port is still applied when there is no callback or the callback returns Yes.
        // The default callback's No button is preselected.
        if (NoPortFunc == null || NoPortFunc.Invoke(v) == DialogResult.Yes) sp.PortName = v;
      } else sp.PortName = v;
    }

    private static DialogResult DefNoPortFunc(string port) => MessageBox.Show( Strings.NO_PORT + " " + port + ". " + Strings.Q_SURE, Strings.PF_TITLE, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
    
    /// <summary>
    /// printer is written only when a name is accepted, or cleared when value is blank and
    /// allowempty is true; otherwise it keeps its old value.
    /// </summary>
    protected void CheckAndReturnPrinter(string value, ref string printer, bool allowempty) {
        var plist = new System.Collections.Specialized.StringCollection();
        try {
          // Enumeration errors are swallowed, leaving the list partial or empty, so every name not
          // in it is put to NoPrinterFunc.
          foreach (string p in System.Drawing.Printing.PrinterSettings.InstalledPrinters) plist.Add(p);
        }
        catch {
          // ignored 
        }

        string v = string.IsNullOrEmpty(value) ? string.Empty : value.Trim();
        if (!string.IsNullOrEmpty(v)) {
          if (plist.IndexOf(v) < 0) {
            if (NoPrinterFunc == null || NoPrinterFunc.Invoke(v) == DialogResult.Yes) printer = v;
          } else printer = v;
        } else if (allowempty) printer = string.Empty;
    }

    private static DialogResult DefNoPrinterFunc(string printer) => MessageBox.Show(Strings.NO_PRINTER + " " + printer + ". " + Strings.Q_SURE, Strings.PF_TITLE, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);

    protected SerialPort LoadPort(string key, SerialPort port) => InnerLoadPort(LoadString(key, string.Empty), port);

    /// <summary>
    /// Works on a copy of port, so the caller's port is never changed. Fields are read by position
    /// in the order SavePort writes them.
    /// </summary>
    protected static SerialPort InnerLoadPort(string s, SerialPort port) {
      var retval = new SerialPort(port.PortName, port.BaudRate, port.Parity, port.DataBits, port.StopBits) {
                                                                                                             Handshake = port.Handshake,
                                                                                                             DtrEnable = port.DtrEnable,
                                                                                                             RtsEnable = port.RtsEnable
                                                                                                           };
      try {
        if (string.IsNullOrEmpty(s)) return retval;
        // A shorter string sets only its leading fields. For example, two parts set only PortName
        // and BaudRate and keep the rest from port.
        string[] s1 = s.Split(Constants.Delim);
        if (s1.Length >= 1) retval.PortName = s1[0];
        if (s1.Length >= 2) retval.BaudRate = Convert.ToInt32(s1[1]);
        if (s1.Length >= 3) retval.DataBits = Convert.ToInt32(s1[2]);
        if (s1.Length >= 4) retval.Parity = (Parity)Convert.ToInt32(s1[3]);
        if (s1.Length >= 5) retval.StopBits = (StopBits)Convert.ToInt32(s1[4]);
        if (s1.Length >= 6) retval.Handshake = (Handshake)Convert.ToInt32(s1[5]);
        if (s1.Length >= 7) retval.DtrEnable = Convert.ToBoolean(s1[6]);
        if (s1.Length >= 8) retval.RtsEnable = Convert.ToBoolean(s1[7]);
        return retval;
      }
      catch { return retval; }
    }

    protected Font LoadFont(string key, Font f) {
      string s = LoadString(key, string.Empty);
      return InnerLoadFont(f, s);
    }

    /// <summary>
    /// Falls back to a copy of f, with the same name, size, style and charset, when s is empty or
    /// unparsable.
    /// </summary>
    protected static Font InnerLoadFont(Font f, string s) {
      var retval = new Font(f.Name, f.SizeInPoints, f.Style, GraphicsUnit.Point, f.GdiCharSet);
      try {
        if (!string.IsNullOrEmpty(s)) {
          var ss = s.Split(Constants.Delim);
          // Parts map by count: 1 gives the name, 2 adds the size in points, 3 adds the style as
          // an int, and 4 or more add the GDI charset. Missing parts come from f.
          retval = ss.Length < 4 ? (ss.Length == 1 ? new Font(ss[0], f.SizeInPoints, f.Style, GraphicsUnit.Point, f.GdiCharSet) : 
                                      (ss.Length == 2 ? new Font(ss[0], Convert.ToSingle(ss[1]), f.Style, GraphicsUnit.Point, f.GdiCharSet) : 
                                         (ss.Length == 3 ? new Font(ss[0], Convert.ToSingle(ss[1]), (FontStyle)Convert.ToInt32(ss[2]), GraphicsUnit.Point, f.GdiCharSet) : 
                                            retval))) : new Font(ss[0], Convert.ToSingle(ss[1]), (FontStyle)Convert.ToInt32(ss[2]), GraphicsUnit.Point, Convert.ToByte(ss[3]));
        }
      }
      catch {
        // ignored
      }

      return retval;
    }

    /// <summary>
    /// Without a writable key the call does nothing. A null value deletes the entry, and deleting a
    /// missing entry raises no error.
    /// </summary>
    protected virtual void SaveValue(string valName, object o) {
      if (rkw == null) return;

      if (o == null) rkw.DeleteValue(valName, false);
      else rkw.SetValue(valName, o);
    }

    /// <summary>
    /// Stores the encrypted bytes, which LoadPassword casts back to byte[] before decrypting.
    /// </summary>
    protected virtual void SavePassword(string valName, string pwd) {
      byte[] p = Misc.EncryptString(pwd);
      SaveValue(valName, p);
    }

    protected void SaveFont(string key, Font f) {
      // Size is written in points and style as an int, which matches the order and units
      // InnerLoadFont reads.
      string s = $"{f.Name}\u0004{f.SizeInPoints}\u0004{(int)f.Style}\u0004{f.GdiCharSet}";
      SaveValue(key, s);
    }

    protected void SavePort(string key, SerialPort port) {
      // Eight fields in the order InnerLoadPort parses. Enums are stored as ints, and the booleans
      // as text that Convert.ToBoolean reads back.
      string s = $"{port.PortName}\u0004{port.BaudRate}\u0004{port.DataBits}\u0004{(int)port.Parity}\u0004{(int)port.StopBits}\u0004{(int)port.Handshake}\u0004{port.DtrEnable}\u0004{port.RtsEnable}";
      SaveValue(key, s);
    }
  }
  #endregion
}
