/*
 * Exit codes of the merge: zero for success, otherwise why it stopped.
 */
namespace com.bratanix
{
    public enum MMErrorCodes
    {
        Success = 0,
        Invalid_Params,
        Input_Folder_Not_Found,
        Cannot_Create_Output_Folder
    }
}
