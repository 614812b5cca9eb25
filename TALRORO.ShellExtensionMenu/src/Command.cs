namespace TALRORO
{
    /// <summary>
    /// Drop box command numbers of DropBoxMenu; the same numbers as const_value.ShellCommand
    /// Shell_GetDropBoxMenuURL, Shell_CopyDropBoxMenuURL and Shell_ManageDropbox.
    /// </summary>
    public enum Command : int
    {
        CopyDropBoxLink = 17,
        CopyDropBoxLinkWithoutQuery = 18,
        ManageDropBoxes = 19,
    }
}
