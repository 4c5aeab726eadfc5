/*
 * Opens one subkey under a fixed SOFTWARE path in either the local-machine or the current-user
 * hive, as a writable and a read-only handle that are closed together on dispose.
 */
using System;
using Microsoft.Win32;

namespace com.bratanix {
  public class ProgramKey : IDisposable {
    private readonly object _disposeLocker = new object();

    public ProgramKey(string key) : this(true, key) { }

    public ProgramKey(bool localmachine, string key) {
      RegistryString = key;
      string gk = "SOFTWARE\\INCA Hellas\\" + key;

      try {
        // CreateSubKey creates the key if it is missing. Failures such as lack of rights leave
        // WritableKey null while reading is still tried.
        WritableKey = (localmachine ? Registry.LocalMachine : Registry.CurrentUser).CreateSubKey(gk);
      }
      catch {
        WritableKey = null;
      }
      // OpenSubKey returns null when the key doesn't exist, so ReadOnlyKey can be null too.
      ReadOnlyKey = (localmachine ? Registry.LocalMachine : Registry.CurrentUser).OpenSubKey(gk);
    }

    public void Close() => Dispose(true);
    public RegistryKey ReadOnlyKey { get; private set; }
    public RegistryKey WritableKey { get; private set; }
    public string RegistryString { get; }

    private bool _disposedValue;
    /// <summary>
    /// Nulls each handle after closing it, and the flag under the lock keeps a second call from
    /// closing anything again.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
      lock (_disposeLocker) {
        if (_disposedValue) return;

        if (disposing) {
          if (WritableKey != null) {
            WritableKey.Close();
            WritableKey = null;
          }

          if (ReadOnlyKey != null) {
            ReadOnlyKey.Close();
            ReadOnlyKey = null;
          }
        }

        _disposedValue = true;
      }
    }

    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
  }
}
