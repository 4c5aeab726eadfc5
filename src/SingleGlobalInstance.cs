using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace com.bratanix {
  public sealed class SingleGlobalInstance : IDisposable {
    private static readonly object sync = new object();

    private readonly bool _hasHandle;
    private Mutex _mutex;

    private void InitMutex(string name) {
      // The Global\ prefix makes the lock cover all sessions on the machine, not only the current
      // one.
      string identifier = $@"Global\{name}";
      // Any user may open the mutex, so instances running under other accounts still take part in
      // the lock.
      var accessControl = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
      var securitySettings = new MutexSecurity();
      securitySettings.AddAccessRule(accessControl);
      lock (sync) {
        _mutex = new Mutex(false, identifier);
        _mutex.SetAccessControl(securitySettings);
      } // lock (sync)
    }

    /// <summary>
    /// A negative timeOut waits forever. When the wait times out the mutex is closed and a
    /// TimeoutException is thrown, so nothing is held.
    /// </summary>
    public SingleGlobalInstance(string name, int timeOut = -1) {
      InitMutex(name);
      try {
        _hasHandle = _mutex.WaitOne(timeOut < 0 ? Timeout.Infinite : timeOut, false);
        if (_hasHandle == false) { _mutex.Close(); throw new TimeoutException("Timeout waiting for exclusive access on SingleInstance"); }
      }
      catch (AbandonedMutexException) { _hasHandle = true; }
    } // ctor

    public void Dispose() {
      if (_mutex is null) return;
      if (_hasHandle) _mutex.ReleaseMutex();
      _mutex.Close();
      _mutex = null;
    } // Dispose
  } // class
}
