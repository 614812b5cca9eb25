namespace const_value
{
    /// <summary>
    /// Command numbers the context menu sends to the desktop app (see ShellCommandSender).
    /// The older menu classes send these too, and a few numbers without a name here as literals
    /// (5/6 share and publish a path; 16, ResharePathMenu's link command for a share it edits).
    /// </summary>
    public enum ShellCommand : int
    {
        Shell_Lock = 1,
        Shell_Unlock_Owner = 2,
        Shell_Unlock_Other = 3,
        Shell_ManageLock = 4,
        Shell_ManageShare = 7,
        Shell_ManagePublish = 8,
        Shell_Search = 10,
        Shell_PublishFile = 11,
        Shell_EditPublishFile = 12,
        Shell_ShareFile = 13,
        Shell_EditShareFile = 14,
        Shell_CopyShareLink = 15,
        Shell_GetDropBoxMenuURL = 17,
        Shell_CopyDropBoxMenuURL = 18,
        Shell_ManageDropbox = 19,
        Shell_ManageFileDropbox = 20,
        Shell_CreateFolder = 21,
        Shell_Rename = 22,
        Shell_Preview = 23,
    }
}
