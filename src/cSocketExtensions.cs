using System.Net.Sockets;

namespace com.bratanix {
  public static class cSocketExtensions {
    /// <summary>
    /// Disconnect(false) comes first, and the socket can't be reused after that.
    /// </summary>
    public static void FullClose(this Socket s) {
      s.Disconnect(false); // prepare 
      s.Shutdown(SocketShutdown.Both); //bye bye
      s.Close(); //close connection
    }
  }
}
