/*
 * A plain data holder for a folder record: path, owner and parent ids, name, caption and
 * description, times, sub-item counts, size, URL, and notify, email and password settings, with no
 * change notification.
 */
namespace TALRORO.WindowsPhoneDataEntities.MOD;
using System;


public class DropBoxPathInfo
{
    public string DropBoxPath { get; set; }

    public long CusID { get; set; }

    public string DropBoxID { get; set; }

    public string DropBoxName { get; set; }

    public string DropBoxCaption { get; set; }

    public string DropBoxDescription { get; set; }

    public DateTime DropBoxCreateTime { get; set; }

    public DateTime DropBoxModifyTime { get; set; }
    public int DropBoxSubFoldersCount { get; set; }

    public int DrobBoxSubFilesCount { get; set; }

    public string DrobBoxPassword { get; set; }

    public bool DrobBoxIsNotify { get; set; }

    public bool DropBoxIsEmail { get; set; }

    public long DropBoxFolderSize { get; set; }

    public string DropBoxURL { get; set; }

    public long ParentID { get; set; }

    public DropBoxPathInfo()
    {
        // The password starts as an empty string, so readers get a non-null value unless a caller
        // assigns null.
        DrobBoxPassword = "";
    }
}
