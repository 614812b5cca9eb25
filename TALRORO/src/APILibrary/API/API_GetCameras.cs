/*
 * Requests camera listings from the server's getcameras endpoint and turns the flat key/value
 * reply into lists of ObjItem. Each class builds its query in SendRequestToServer and sends it
 * through BeginSendRequest. The base later calls EndRequestToServer with the transport outcome,
 * and the parsed reply is then available in mapResults. Item fields come under indexed keys such
 * as RETURN_OBJPATH, RETURN_OBJPATH_1 and RETURN_OBJPATH_2, so both parsers walk index suffixes up
 * to the value of RETURN_OBJNAME_NUM. The outcome is wrapped in a FuncResult and handed to
 * ActionCallback; the share variant differs in its query options, its handling of an empty status
 * and an owner name taken from each path.
 */
using System;
using System.Collections.Generic;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.APILibrary.DataBase;
using TALRORO.APILibrary.MOD;

namespace TALRORO.APILibrary.API
{
    #region Lists
    /// <summary>
    /// Lists the cameras directly under one parent path, one level deep. The same parent path is
    /// used again while parsing, to drop the parent's own entry from the reply.
    /// </summary>
    public class APIGetCameras : APIBase<List<ObjItem>>
    {
        /// <summary>
        /// Parent folder path. It is sent URL-escaped in the query, and it is compared unescaped
        /// against each returned path during parsing.
        /// </summary>
        private string mParentpath;
        public APIGetCameras(string parentpath)
        {
            this.mParentpath = parentpath;
        }

        public override void SendRequestToServer()
        {
            string strUrl = GetBaseUrlWithSessionID("/api/camera/getcameras.aspx");

            // Recursive=0 asks for a single level. Uri.EscapeDataString escapes characters such as
            // backslashes and spaces so the path fits in the query string.
            string httpParameters = string.Format("parentpath={0}&Recursive=0&fetchMethod=0", Uri.EscapeDataString(this.mParentpath));

            BeginSendRequest(strUrl + '&' + httpParameters, "", null, null, null, "");
        }

        /// <summary>
        /// Maps a transport failure, a missing status or a non-zero status to a failed result, and
        /// a zero status to a list of items. In every branch the result is then passed to
        /// ActionCallback when one is set.
        /// </summary>
        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {

            FuncResult<List<ObjItem>> retObj = new FuncResult<List<ObjItem>>();
            List<ObjItem> objCatrgoryList = null;
            if (fRet.Result)
            {
                string strStatus = "";
                // If the reply has no RETURN_STATUS key, it cannot be interpreted, and the else
                // branch reports an unknown server error.
                if (mapResults.TryGetValue("RETURN_STATUS", out strStatus))
                {
                    // The numeric status is copied into both the returned result and fRet, so the
                    // caller and the base both see it.
                    retObj.status = int.Parse(strStatus);
                    fRet.status = int.Parse(strStatus);
                    // Status 1 and status 3 get localized messages. Any other non-zero status
                    // fails with no Description set.
                    if (strStatus != "0")
                    {
                        retObj.Result = false;
                        if (strStatus == "1")
                        {
                            retObj.Description = DictUtil.GetResource("API.NotLogOn");
                        }
                        else if (strStatus == "3")
                        {
                            retObj.Description = DictUtil.GetResource("API.FolderList_NullParent");
                        }
                    }
                    else
                    {
                        #region Build List Object
                        int objCount = 0;
                        string strPostFixKey = "RETURN_OBJNAME_NUM";
                        string strPostFix = "";
                        string strKy = "RETURN_";
                        // Without RETURN_OBJNAME_NUM the count stays 0, so only the unsuffixed
                        // entry is examined.
                        if (mapResults.ContainsKey(strPostFixKey))
                        {
                            objCount = StringUtil.StrToInt(mapResults[strPostFixKey], 0);
                        }
                        objCatrgoryList = new List<ObjItem>();
                        // The bound is inclusive. Index 0 uses no suffix and index i uses "_i", so
                        // a count of 2 reads the unsuffixed keys plus _1 and _2, which is three
                        // candidate items.
                        for (int i = 0; i <= objCount; i++)
                        {
                            if (i > 0)
                                strPostFix = "_" + i.ToString();
                            else
                                strPostFix = "";
                            string strVal;
                            // Skips an entry with no path or an empty path, and skips the parent
                            // folder itself with or without a trailing backslash. For example,
                            // parent A\B skips both A\B and A\B\.
                            if (!mapResults.TryGetValue(strKy + "OBJPATH" + strPostFix, out strVal) || string.IsNullOrEmpty(strVal)||
                                (strVal.CompareTo(this.mParentpath)==0) || (strVal.CompareTo(string.Concat(this.mParentpath,"\\"))==0))
                                continue;
                            ObjItem ObjItem = new ObjItem();
                            

                            ObjItem.ObjID = StringUtil.StrToLong(mapResults[strKy + "OBJID" + strPostFix], 0);
                            // An entry that has a path but no name is dropped, even though its
                            // ObjID has already been read.
                            if (!mapResults.TryGetValue(strKy + "OBJNAME" + strPostFix, out strVal))
                                continue;

                            ObjItem.ObjName = strVal;
                            // Strips one trailing backslash, so A\B\C\ becomes A\B\C. The path is
                            // non-empty here because empty paths were skipped above.
                            ObjItem.ObjPath =
                               (strVal = mapResults[strKy + "OBJPATH" + strPostFix])
                               .LastIndexOf('\\') == strVal.Length - 1 ? strVal.Remove(strVal.Length - 1) : strVal;
                            // Numeric fields go through StringUtil with 0 as the fallback
                            // argument.
                            ObjItem.ObjType = StringUtil.StrToInt(mapResults[strKy + "OBJTYPE" + strPostFix], 0);
                            ObjItem.ObjSize = StringUtil.StrToLong(mapResults[strKy + "OBJSIZE" + strPostFix], 0);
                            ObjItem.SubFilesCount = StringUtil.StrToInt(mapResults[strKy + "SUBFILESCOUNT" + strPostFix], 0);
                            ObjItem.SubFolderCount = StringUtil.StrToInt(mapResults[strKy + "SUBFOLDERSCOUNT" + strPostFix], 0);
                            // Server timestamps are parsed and then converted to local time, here
                            // and for CreateTime below.
                            ObjItem.ModifyTime = StringUtil.StrToDate((strVal = mapResults[strKy + "MODIFYTIME" + strPostFix])).ToLocalTime();
                            ObjItem.ShareID = StringUtil.StrToLong(mapResults[strKy + "SHAREID" + strPostFix], 0);
                            ObjItem.Permission = StringUtil.StrToDouble(mapResults[strKy + "PERMISSIONID" + strPostFix], 0);
                            ObjItem.Md5Code = mapResults[strKy + "MD5CODE" + strPostFix] ?? "";
                            ObjItem.CreatorID = StringUtil.StrToLong(mapResults[strKy + "CREATEID" + strPostFix], 0);
                            ObjItem.CreateTime = StringUtil.StrToDate(mapResults[strKy + "CREATETIME" + strPostFix]).ToLocalTime();
                            // The camera fields are read with the indexer without a presence
                            // check. Only the two status descriptions and the description below
                            // are guarded with ContainsKey.
                            ObjItem.CamStatus = mapResults["RETURN_CAMSTATUS" + strPostFix];
                            ObjItem.CamLiveViewing = mapResults["RETURN_CAMLIVEVIEWING" + strPostFix];
                            ObjItem.CameraStatus = mapResults["RETURN_CAMREALSTATUS" + strPostFix];
                            if (mapResults.ContainsKey("RETURN_CAMREALSTATUSSHORTDESCR" + strPostFix))
                            {
                                ObjItem.CameraStatusShortDesc = mapResults["RETURN_CAMREALSTATUSSHORTDESCR" + strPostFix];
                            }
                            if (mapResults.ContainsKey("RETURN_CAMREALSTATUSDESCR" + strPostFix))
                            {
                                ObjItem.CameraStatusDesc = mapResults["RETURN_CAMREALSTATUSDESCR" + strPostFix];
                            }
                            ObjItem.IsLocalFilePlayBackSupported = mapResults["RETURN_ISLOCALFILEPLAYBACKSUPPORTED" + strPostFix];
                            ObjItem.FileFormat = mapResults["RETURN_FILEFORMAT" + strPostFix];
                            ObjItem.LiveViewURL = mapResults["RETURN_LIVEWIEWURL1" + strPostFix];
                            // Display flags: items in this list show the last upload time, not the
                            // creation time.
                            ObjItem.LastUploadTimeVisibility = true;
                            ObjItem.CreateTimeVisibility = false;
                            if (mapResults.ContainsKey("RETURN_DESCR" + strPostFix))
                            {
                                ObjItem.ObjDescr = mapResults["RETURN_DESCR" + strPostFix];
                            }
                            objCatrgoryList.Add(ObjItem);
                        }
                        #endregion
                        // This counts as success even when every entry was skipped; in that case
                        // ObjValue is an empty list.
                        retObj.Result = true;
                        retObj.ObjValue = objCatrgoryList;
                    }
                }
                else
                {
                    retObj.Result = false;
                    retObj.Description = DictUtil.GetResource("API.ServerUnknowError");
                }
            }
            else
            {
                // Transport failure: the base's description is passed through unchanged.
                retObj.Description = fRet.Description;
                retObj.Result = false;
            }
            ActionCallback?.Invoke(retObj);
        }
    }

    /// <summary>
    /// Lists cameras shared with the user. It works in one of two modes: recursively under a parent
    /// path, optionally as one page of published cameras, or, through the bool constructor, as
    /// published clips.
    /// </summary>
    public class APIGetCameraShare2Me : APIBase<List<ObjItem>>
    {
        private string mParentpath;
        /// <summary>
        /// Page number. It is sent only when getPublishedCameras is set.
        /// </summary>
        private int pagecount;
        private bool getPublishedCameras;
        private bool publishclip;

        public APIGetCameraShare2Me(string parentpath,int page, bool getPublishedCameras= false)
        {
            this.mParentpath = parentpath;
            pagecount = page;
            this.getPublishedCameras = getPublishedCameras;
        }

        /// <summary>
        /// Clip mode. The path, page and published flag keep their default values, because the clip
        /// query does not send them.
        /// </summary>
        public APIGetCameraShare2Me(bool publishedclip) {

            this.publishclip = publishedclip;
        }
        public override void SendRequestToServer()
        {

            string strUrl = GetBaseUrlWithSessionID("/api/camera/getcameras.aspx");

            string httpParameters;
            if (this.publishclip)
            {
                // Clip mode sends only the share and publish options, with no parent path.
                httpParameters = string.Format("share=true&publish=clips");
            }
            else
            {
                // Unlike APIGetCameras, this uses Recursive=1 to request every level below the
                // parent.
                httpParameters = string.Format("parentpath={0}&Recursive=1&fetchMethod=0", Uri.EscapeDataString(this.mParentpath));

                if (getPublishedCameras)
                {
                    // Published cameras are requested in pages of 500 items, and pagecount selects
                    // the page.
                    httpParameters = httpParameters + string.Format("&publish=true&page={0}&pagesize=500", Uri.EscapeDataString(pagecount.ToString()));
                }
            }

            BeginSendRequest(strUrl + '&' + httpParameters, "", null, null, null, "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {

            FuncResult<List<ObjItem>> retObj = new FuncResult<List<ObjItem>>();
            List<ObjItem> objCatrgoryList = null;
            if (fRet.Result)
            {
                string strStatus = "";
                if (mapResults.TryGetValue("RETURN_STATUS", out strStatus))
                {
                    // An empty status counts as success with an empty list. This check comes
                    // before int.Parse, so int.Parse never sees an empty string.
                    if (string.IsNullOrEmpty(strStatus))
                    {
                        retObj.Result = true;
                        objCatrgoryList = new List<ObjItem>();
                        retObj.ObjValue = objCatrgoryList;
                    }
                    else
                    {
                        retObj.status = int.Parse(strStatus);
                        fRet.status = int.Parse(strStatus);
                        // As in APIGetCameras, status 1 and status 3 get messages and other
                        // non-zero values fail with no description.
                        if (strStatus != "0")
                        {
                            retObj.Result = false;
                            if (strStatus == "1")
                            {
                                retObj.Description = DictUtil.GetResource("API.NotLogOn");
                            }
                            else if (strStatus == "3")
                            {
                                retObj.Description = DictUtil.GetResource("API.FolderList_NullParent");
                            }
                        }
                        else
                        {
                            #region Build List Object
                            int objCount = 0;
                            string strPostFixKey = "RETURN_OBJNAME_NUM";
                            string strPostFix = "";
                            string strKy = "RETURN_";
                            if (mapResults.ContainsKey(strPostFixKey))
                            {
                                objCount = StringUtil.StrToInt(mapResults[strPostFixKey], 0);
                            }
                            objCatrgoryList = new List<ObjItem>();
                            for (int i = 0; i <= objCount; i++)
                            {
                                if (i > 0)
                                    strPostFix = "_" + i.ToString();
                                else
                                    strPostFix = "";
                                string strVal;
                                // Same parent-entry filter as APIGetCameras: a missing or empty
                                // path, or the parent with or without a trailing backslash, is
                                // skipped.
                                if (!mapResults.TryGetValue(strKy + "OBJPATH" + strPostFix, out strVal) || string.IsNullOrEmpty(strVal) ||
                                    (strVal.CompareTo(this.mParentpath) == 0) || (strVal.CompareTo(string.Concat(this.mParentpath, "\\")) == 0))
                                    continue;
                                ObjItem ObjItem = new ObjItem();


                                ObjItem.ObjID = StringUtil.StrToLong(mapResults[strKy + "OBJID" + strPostFix], 0);
                                if (!mapResults.TryGetValue(strKy + "OBJNAME" + strPostFix, out strVal))
                                    continue;

                                ObjItem.ObjName = strVal;
                                ObjItem.ObjPath =
                                   (strVal = mapResults[strKy + "OBJPATH" + strPostFix])
                                   .LastIndexOf('\\') == strVal.Length - 1 ? strVal.Remove(strVal.Length - 1) : strVal;

                                string trimmedPath = ObjItem.ObjPath.Substring(2);
                                int seperatorIndex = trimmedPath.IndexOf('\\', 0, trimmedPath.Length);
                                string username = trimmedPath.Substring(0, seperatorIndex);
                                ObjItem.ObjUserName = "By " + username;

                                ObjItem.ObjType = StringUtil.StrToInt(mapResults[strKy + "OBJTYPE" + strPostFix], 0);
                                ObjItem.ObjSize = StringUtil.StrToLong(mapResults[strKy + "OBJSIZE" + strPostFix], 0);
                                ObjItem.SubFilesCount = StringUtil.StrToInt(mapResults[strKy + "SUBFILESCOUNT" + strPostFix], 0);
                                ObjItem.SubFolderCount = StringUtil.StrToInt(mapResults[strKy + "SUBFOLDERSCOUNT" + strPostFix], 0);
                                ObjItem.ModifyTime = StringUtil.StrToDate((strVal = mapResults[strKy + "MODIFYTIME" + strPostFix])).ToLocalTime();
                                ObjItem.ShareID = StringUtil.StrToLong(mapResults[strKy + "SHAREID" + strPostFix], 0);
                                ObjItem.Permission = StringUtil.StrToDouble(mapResults[strKy + "PERMISSIONID" + strPostFix], 0);
                                ObjItem.Md5Code = mapResults[strKy + "MD5CODE" + strPostFix] ?? "";
                                ObjItem.CreatorID = StringUtil.StrToLong(mapResults[strKy + "CREATEID" + strPostFix], 0);
                                ObjItem.CreateTime = StringUtil.StrToDate(mapResults[strKy + "CREATETIME" + strPostFix]).ToLocalTime();
                                ObjItem.CamStatus = mapResults["RETURN_CAMSTATUS" + strPostFix];
                                ObjItem.CamLiveViewing = mapResults["RETURN_CAMLIVEVIEWING" + strPostFix];
                                ObjItem.CameraStatus = mapResults["RETURN_CAMREALSTATUS" + strPostFix];
                                ObjItem.IsLocalFilePlayBackSupported = mapResults["RETURN_ISLOCALFILEPLAYBACKSUPPORTED" + strPostFix];
                                ObjItem.FileFormat = mapResults["RETURN_FILEFORMAT" + strPostFix];
                                ObjItem.LiveViewURL = mapResults["RETURN_LIVEWIEWURL1" + strPostFix];
                                ObjItem.FileFormat = mapResults["RETURN_FILEFORMAT" + strPostFix];
                                if (mapResults.ContainsKey("RETURN_CAMREALSTATUSSHORTDESCR" + strPostFix))
                                {
                                    ObjItem.CameraStatusShortDesc = mapResults["RETURN_CAMREALSTATUSSHORTDESCR" + strPostFix];
                                }
                                if (mapResults.ContainsKey("RETURN_CAMREALSTATUSDESCR" + strPostFix))
                                {
                                    ObjItem.CameraStatusDesc = mapResults["RETURN_CAMREALSTATUSDESCR" + strPostFix];
                                }
                                // Only published-camera listings turn the publish indicator on.
                                // Otherwise the ObjItem default is kept.
                                if (getPublishedCameras) {
                                    ObjItem.PublishCameraVisibility = true;
                                }
                                // Like APIGetCameras, these items show the last upload time
                                // instead of the creation time.
                                ObjItem.LastUploadTimeVisibility = true;
                                ObjItem.CreateTimeVisibility = false;
                                objCatrgoryList.Add(ObjItem);
                            }
                            #endregion
                            retObj.Result = true;
                            retObj.ObjValue = objCatrgoryList;
                        }
                    }
                }
                else
                {
                    retObj.Result = false;
                    retObj.Description = DictUtil.GetResource("API.ServerUnknowError");
                }
            }
            else
            {
                retObj.Description = fRet.Description;
                retObj.Result = false;
            }
            ActionCallback?.Invoke(retObj);
        }
    }

    #endregion
}
