using System.Net.Sockets;

namespace com.bratanix {
  public static class cSocketExtensions {
    /// <summary>
    /// Shutdown comes first, while the socket is still connected; Disconnect(false) then means the
    /// socket can't be reused.
    /// </summary>
    public static void FullClose(this Socket s) {
      s.Shutdown(SocketShutdown.Both); //bye bye
      s.Disconnect(false); // prepare 
      s.Close(); //close connection
    }
  }
}
