namespace com.bratanix
{
    /// <summary>
    /// Commands of the tax service; the command goes first in the request header.
    /// </summary>
    public enum MaiCommands
    {
        QUERY_SEIRA = 8
    }
}
