using System;
using System.Collections.Generic;
using System.Diagnostics;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.DTO;
using TALRORO.Common;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// upload file to web
    /// </summary>
    public class APIUploadFilesToDropbox : APIBase<long>
    {
        public bool append = false;
        protected string mParentPath;
        protected string mappName;
        protected Action<ProgressInfo> mFuncUpdateProgress = null;
        protected List<UploadFileInfo> mFiles;

        protected bool overwrite;

        public APIUploadFilesToDropbox(string appName, string parentpath, List<UploadFileInfo> files,
            Action<ProgressInfo> funcProgress, bool isOverwrite)
        {
            mParentPath = parentpath;
            mFiles = files;
            mappName = appName;
            mFuncUpdateProgress = funcProgress;
            overwrite = isOverwrite;
        }

        private string _apiURL = null;
        public void SetUploadAPIURL(string url)
        {
            _apiURL = url;
        }

        public override void SendRequestToServer()
        {
            var firstFile = mFiles[0];
            string appName = "YOUR_DROPBOX_ID";
            var apiPath = APIURLsPool.API_Uploadtodropbox + "?sesID=" + WellaNoSystem.Instance.SessionID
                + "&dropboxID=" + appName + "&Name=" + mappName + "&Subfolder=" + Uri.EscapeDataString(mParentPath ?? string.Empty) + "&uniqueID=" + "YOUR_UNIQUE_ID"
                                         + "&t=" + DateTime.Now.Ticks.ToString()
                                         + "&overwrite=" + overwrite.ToString().ToLower()
                     + "&offset=" + firstFile.Offset.ToString()
                    + "&AutoCreateParentFolder=true";

            if (firstFile.FileContentCompressed)
            {
                apiPath += "&compress=true";
            }

            if (append)
            {
                apiPath += "&append=true";
            }
            var apiURL = WellaNoSystem.Instance.UrlBase + apiPath;

            BeginSendRequest(apiURL, "",
                           mFiles, null, mFuncUpdateProgress, "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            FuncResult<long> fr = new FuncResult<long>();

            if (fRet.Result)
            {
                string status;
                if (mapResults.TryGetValue("RETURN_STATUS", out status))
                {
                    fr.status = int.Parse(status);
                    fRet.status = int.Parse(status);
                    if (status == "0" || status == "24")
                    {
                        fr.ObjValue = StringUtil.StrToLong(mapResults["RETURN_FILEID"], 0);

                        fr.Description = DictUtil.GetResource("API.Successful");
                        fr.Result = true;
                    }
                    else
                    {
                        fr.Result = false;

                        if (status == "1")
                        {
                            fr.Description = DictUtil.GetResource("API.NotLogOn");
                        }
                        else if (status == "2")
                        {
                            fr.Description = DictUtil.GetResource("API.Upload_InputError");
                        }
                        else if (status == "4")
                        {
                            fr.Description = DictUtil.GetResource("API.Upload_FileIssue");
                        }
                        else if (status == "5")
                        {
                            fr.Description = DictUtil.GetResource("API.Upload_ImgTooBig");
                        }
                        else if (status == "7")
                        {

                            if (mParentPath.StartsWith("\\\\"))
                            {
                                //Is shared space
                                fr.Description = DictUtil.GetResource("API.ShareNoSpace");
                            }
                            else
                            {
                                fr.Description = DictUtil.GetResource("API.NoSpace");
                            }
                        }
                        else if (status == "8")
                        {
                            fr.Description = DictUtil.GetResource("API.EditFile_Duplicate");
                        }
                        else if (status == "9")
                        {
                            fr.Description = DictUtil.GetResource("API.Upload_FileModify");
                        }
                        else if (status == "10")
                        {
                            fr.Description = DictUtil.GetResource("API.Permission");
                        }
                        else if (status == "13")
                        {
                            fr.Description = DictUtil.GetResource("API.Upload_NoPath");
                        }
                        else if (status == "21")
                        {
                            fr.Description = "The .part file has been deleted";
                        }
                        else
                        {
                            fr.Description = DictUtil.GetResource("API.Error");
                        }
                    }
                }
                else if (mapResults.TryGetValue("RETURN_STATUSDESCR", out status))
                {
                    fr.Result = false;
#if DEBUG
                    Debug.WriteLine(status);
#endif
                    fr.Description = DictUtil.GetResource("API.ServerUnknowError");


                }

            }
            else
            {
                fr.Result = false;
                fr.status = fRet.status;

                fr.Description = fRet.Description;

                if (string.IsNullOrEmpty(fr.Description))
                {
                    fr.Description = DictUtil.GetResource("API.Network.Error");
                }

            }

            ActionCallback?.Invoke(fr);
        }






    }




}
