using System;
using System.Linq;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAVProxyCore.Util;
using WebDAVProxyCore.Notify;
using DataContract.Command;
using TALRORO.Common.Util;
using WebDAV.SQLiteClient;
using TALRORO.Common.WebDAV;

namespace WebDAVProxyCore.CommandHandler
{
    public class MOVE : CommandHandlerBase
    {
        protected override void Process()
        {
            string sourcePath = _request.RequestPath;
            String destinationPath = _request.Headers["Destination"];

            if (destinationPath.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                Uri destinationUri = new Uri(destinationPath);
                destinationPath = destinationUri.LocalPath;
            }

            string overwriteStr = "T";
            if (_request.Headers.ContainsKey("Overwrite"))
            {
                overwriteStr = _request.Headers["Overwrite"];
            }

            bool hasOverwrite = (overwriteStr == "T");
            String log = String.Empty;
            LogUtil.LogInfo("Move src=" + sourcePath + ", dst=" + destinationPath);
            try
            {
                ObjItem termObjItem = storageProvider.GetInfoWithCache(destinationPath);
                if (termObjItem != null && Utility.AllowToLockFile(FileSystemUtil.GetFileExtension(destinationPath), _request.GetConstructDataSet(_request.WindowsSSID)))
                {
                    bool hasLock = false, hasCloudLock = false;
                    String sourceCloudPath = storageProvider.GetCloudPath(sourcePath);
                    var userid = _request.ReqUserID;
                    LockFileInfo lockInfo = LockCloudFileDBHelper.Instance.GetLockListWithPath(sourceCloudPath, userid);

                    if (lockInfo != null)
                    {
                        ConstructDataSet dataset = ConstructDataSet.GetDataSetByWinSSID(_request.WindowsSSID);
                        String currentOwner = "";
                        if (dataset != null && dataset.Customer != null)
                        {
                            currentOwner = dataset.Customer.Username;
                        }

                        if (String.Compare(currentOwner, lockInfo.LockBy, true) == 0)
                        {
                            //Lock the file by current user in the current session
                            hasLock = true;
                        }
                        else
                        {
                            hasCloudLock = true;
                        }
                    }
                    if (LockManager.FindLockOpeningIO(sourceCloudPath))
                    {
                        //Opened for Read or Write
                        hasLock = true;
                    }
                    if ( !hasLock)
                    {
                        //MoveHandler will overwrite destination file. We need to make sure the file is not modified.
                        
                        //We need to extract user information to check if the file is locked by another user.

                        //Because Move without parameter If-match, in stand alone mode, the cloud file might be changed since the last PROPFIND, but the client later on move the file
                        
                        LogUtil.LogInfo(String.Format("Move {0}, check cookie: last modified",destinationPath));
                        string cookievalue = _request.GetCookieValue(LastModifiedCookie);
                        if (!String.IsNullOrEmpty(cookievalue))
                        {
                            DateTime cookieDT = StringUtil.UTCStringFullToDate(cookievalue);
                            if (cookieDT  > new DateTime(2003, 1, 1))
                            {
                                TimeSpan span = cookieDT - termObjItem.ModifyTime;
                                //Outlook has different logic: Sometime it does not issue a LOCK request before overwrite the file
                                //In this case, we need to check time stamp to determine if the file is modified after it is downloaded
                                //However, from the log we found out that, Office 2007 always issure LOCK to Drive.
                                //So time stamp is not a accurate criteria, unless the file has been open for more than 10 seconds.
                                //When Office start editing, it will send a LOCK request first to drive and ask for token. After the first LOCK is done, then office might check time stamp check
                                if( (hasCloudLock &&  Utility.CompareTimeIgnoreMilliseconds(cookieDT,termObjItem.ModifyTime) != 0 ) ||
                                    (!hasCloudLock && Math.Abs(span.TotalSeconds) >= 10.0))
                                {
                                    //On doubt, return 409 Conflict
                                    log = string.Format("The cloud file \"{0}\" has been modified. The cloud file modify time: {1}. The local file modify time: {2}", termObjItem.ObjName, termObjItem.ModifyTime, cookieDT);
                                    LogUtil.LogInfo(log);
                                    string fileRefVal = sourcePath + "|" + _request.SrcHost;
                                    string messageArg = termObjItem.ModifyTime.ToString() + "|" + cookieDT.ToString();
                                    NotifyManager.Instance.SendNotification(TransferAction.ActionCloudConflict, 100, Utility.GetGUIDString(), fileRefVal, messageArg, _request.WindowsSSID);
                                    _response.Output409("Conflict");
                                    return;
                                }
                            }
                        }
                    }
                }

                bool hasSucMove = storageProvider.Move(sourcePath, destinationPath.Trim(), 0, hasOverwrite, isSilent: false, isIgnoreFinder: false);

                if ((Utility.AllowToLockFile(FileSystemUtil.GetFileExtension(sourcePath), _request.GetConstructDataSet(_request.WindowsSSID))) ||
                    Utility.AllowToLockFile(FileSystemUtil.GetFileExtension(destinationPath), _request.GetConstructDataSet(_request.WindowsSSID)))
                {
                    //Remove this guy is we can guarantee the file will not be opened as readonly by Office.
                    this.RemoveLastModifiedHeader(destinationPath);
                    this.RemoveLastModifiedHeader(sourcePath);
                    LogUtil.LogInfo("Remove last modify header.");
                }


                if (hasSucMove)
                {
                    this._response.Output204("No Content");
                }
                else
                {
                    this._response.Output404();
                }
            }
            catch (Exception ex)
            {
                log = "Move command, source=" + sourcePath + ", destination=" + destinationPath;
                log = log + " " + ex.Message;

                LogUtil.LogError("Move error=" + log + "  --   "+ ex.StackTrace);
                this.SendNotification(TransferAction.ActionNewLocalFileFailed, 100, log);

                this._response.Output409(log);
            }
        }

    }
}
