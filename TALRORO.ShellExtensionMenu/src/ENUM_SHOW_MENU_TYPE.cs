/*
 * Tags which menu CloudContextMenu builds; only showSearchMenu changes its branch.
 */
namespace TALRORO
{
    public enum ENUM_SHOW_MENU_TYPE : int
    {
        defaultType = 0,
        showLockMenu = 1,
        showDropboxMenu = 2,
        showShareMenu = 3,
        showSearchMenu = 4,
    }
}
