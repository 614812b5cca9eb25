/*
 * Options for a search: which kind of item to match, and whether to match by name or by context.
 */
namespace TALRORO.APILibrary.MOD
{
    public enum SearchFileType
    {
        File = 0,
        Folder = 1,
        AllType = 2
    }

    public enum SearchMethodType
    {
        SearchMethodName = 0,
        SearchMethodContext = 1
    }
}
