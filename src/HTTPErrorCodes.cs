namespace com.bratanix
{
    /// <summary>
    /// OK is the tax API's success; the others are set by the caller when the API can't be reached
    /// or its reply can't be read.
    /// </summary>
    public enum HTTPErrorCodes
    {
        OK = 0,
        PrinterERR_Network_Failure,
        PrinterERR_Parse_Response
    }
}
