/*
 * Reads share settings from the server. One request returns the details of a single share by its
 * numeric ID, and the other lists the session's shares. Both build a session URL and start the
 * request. In EndRequestToServer they check RETURN_STATUS, map the flat RETURN_ keys into entity
 * objects on status "0", and pass one FuncResult to ActionCallback. Any non-zero status gets the
 * not-logged-on message, and a reply lacking RETURN_STATUS gets the generic error message. Parsing
 * is done inline, and no field lookup is wrapped in a try block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.APILibrary.MOD;
using System.Windows;

using TALRORO.APILibrary.API;
using TALRORO.Common.Util;
namespace TALRORO.APILibrary.API
{
    class APIGetsharedetails : APIBase<Sharedetails>
    {
        /// <summary>
        /// The share to look up; it is sent as its decimal text in the ShareID parameter.
        /// </summary>
        private long mshareID;

        public APIGetsharedetails(long shareID)
        {
            mshareID = shareID;
        }

        public override void SendRequestToServer()
        {
            // The ShareID pair is appended with & to a URL that already carries the session.
            string strURL = GetUrlWithSessionID(APIURLsPool.API_Getsharedetails);

            string strQuery = mshareID.ToString();
            strURL = strURL + "&ShareID=" + strQuery;

            BeginSendRequest(
                strURL,
                "");
        }

        /// <summary>
        /// result.status and fRet.status both take the server status, and a transport failure keeps
        /// fRet's description.
        /// </summary>
        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            var result = new FuncResult<Sharedetails>();
            if (fRet.Result == true)
            {
                string status = "";
                if (mapResults.TryGetValue("RETURN_STATUS", out status))
                {
                    result.status = int.Parse(status);
                    fRet.status = int.Parse(status);

                    if (status != "0")
                    {
                        result.Result = false;
                        result.Description = TALRORO.Common.Util.DictUtil.GetResource("API.NotLogOn");
                    }
                    else
                    {
                        // Every key below is read without a presence check, so a status-0 reply is
                        // expected to carry all of them. Most values stay as strings; only price
                        // per file, permission ID and the change-notification flag are converted.
                        Sharedetails item = new Sharedetails();

                        item.ShareName = mapResults["RETURN_SHARENAME"];
                        item.ShareDescr = mapResults["RETURN_SHAREDESCR"];
                        item.SharePassword = mapResults["RETURN_SHAREPASSWORD"];
                        item.Searchable = mapResults["RETURN_SEARCHABLE"];
                        item.Users = mapResults["RETURN_USERS"];
                        item.CatID = mapResults["RETURN_CATID"];
                        item.SubCatID = mapResults["RETURN_SUBCATID"];
                        item.PricePerFile = StringUtil.StrToLong(mapResults["RETURN_PRICEPERFILE"]);
                        item.FolderID = mapResults["RETURN_FOLDERID"];
                        item.PermissionID = StringUtil.StrToLong(mapResults["RETURN_PERMISSIONID"]);

                        item.isShareToAllMembers = mapResults["RETURN_ISSHARETOALLMEMBER"];
                        item.FolderPath = mapResults["RETURN_FOLDERPATH"];
                        // Change notification becomes a bool through StringUtil.StrToBool, while
                        // Searchable, isShareToAllMembers and Enablecomment keep the server's raw
                        // strings.
                        item.SendChgNotification = StringUtil.StrToBool(mapResults["RETURN_SHARECHGNOTIFICATION"]);
                        item.Enablecomment = mapResults["RETURN_ENANBLECOMMENTS"];

                        result.Result = true;
                        result.ObjValue = item;
                    }                    
                    
                }
                else
                {
                    result.Result = false;
                    result.Description = TALRORO.Common.Util.DictUtil.GetResource("API.Error");
                }
            }
            else
            {
                result.Result = false;
                result.Description = fRet.Description;
            }
            if (ActionCallback != null)
            {
                ActionCallback(result);
            }
        }

    }

    class APIGetShareListDetail : APIBase<List<TALRORO.WindowsPhoneDataEntities.MOD.ShareListDetail>>
    {
        private string mParentpath;

        public APIGetShareListDetail(string parentpath)
        {
            mParentpath = parentpath;
        }

        public override void SendRequestToServer()
        {
            // Only the session and IncludePublishFile=true are sent in the request.
            string strURL = GetUrlWithSessionID(APIURLsPool.API_GetShareListDetail);
            strURL += "&IncludePublishFile=true";
            BeginSendRequest(
                strURL,
                "");
        }

        /// <summary>
        /// ls stays null unless a reply with share records is parsed.
        /// </summary>
        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            var result = new FuncResult<List<ShareListDetail>>();
            List<TALRORO.WindowsPhoneDataEntities.MOD.ShareListDetail> ls = null;
            if (fRet.Result == true)
            {
                string status = "";
                if (mapResults.TryGetValue("RETURN_STATUS", out status))
                {
                    result.status = int.Parse(status);
                    fRet.status = int.Parse(status);
                    if (status != "0")
                    {
                        result.Result = false;

                        result.Description = TALRORO.Common.Util.DictUtil.GetResource("API.NotLogOn");
                    }
                    else
                    {
                        // A reply with three or fewer entries counts as holding no shares. Result
                        // is true, but ObjValue is null rather than an empty list, so callers must
                        // check for null.
                        if (mapResults.Count <= 3)
                        {
                            result.Result = true;
                            result.ObjValue = null;
                        }
                        else
                        {

                            int i = 0;
                            // RETURN_SHAREID_NUM is the highest suffix, and without it only the
                            // unsuffixed share is read. Example: 3 reads none, _1, _2 and _3,
                            // which is four shares.
                            string ObjNameNum = "RETURN_SHAREID_NUM";
                            if (mapResults.ContainsKey(ObjNameNum))
                            {
                                i = StringUtil.StrToInt(mapResults[ObjNameNum]);
                            }
                            string _retrunIndex = "";
                            string prefix = "RETURN_";
                            ls = new List<TALRORO.WindowsPhoneDataEntities.MOD.ShareListDetail>();
                            for (int k = 0; k <= i; k++)
                            {
                                if (k == 0)
                                {
                                    _retrunIndex = "";
                                }
                                else
                                {
                                    _retrunIndex = "_" + k.ToString();
                                }
                                TALRORO.WindowsPhoneDataEntities.MOD.ShareListDetail item = new TALRORO.WindowsPhoneDataEntities.MOD.ShareListDetail();

                                // Each field is a direct lookup converted by the StringUtil
                                // helpers. Times use StrToDate rather than the UTC parser, and
                                // price and permission ID are parsed as doubles here.
                                item.ShareID = StringUtil.StrToLong(mapResults[prefix + "SHAREID" + _retrunIndex]);
                                item.ShareName = mapResults[prefix + "SHARENAME" + _retrunIndex];
                                item.ShareDescr = mapResults[prefix + "SHAREDESCR" + _retrunIndex];
                                item.SharePassword = mapResults[prefix + "SHAREPASSWORD" + _retrunIndex];
                                item.Visitnum = StringUtil.StrToInt(mapResults[prefix + "VISITNUM" + _retrunIndex]);
                                item.createTime = StringUtil.StrToDate(mapResults[prefix + "CREATETIME" + _retrunIndex]);
                                item.modifyTime = StringUtil.StrToDate(mapResults[prefix + "MODIFYTIME" + _retrunIndex]);
                                item.toUsers = mapResults[prefix + "USERS" + _retrunIndex];
                                item.catID = StringUtil.StrToInt(mapResults[prefix + "CATID" + _retrunIndex]);
                                item.subCatID = StringUtil.StrToInt(mapResults[prefix + "SUBCATID" + _retrunIndex]);
                                item.priceperfile = StringUtil.StrToDouble(mapResults[prefix + "PRICEPERFILE" + _retrunIndex]);
                                item.searchAble = mapResults[prefix + "SEARCHABLE" + _retrunIndex];
                                item.ObjID = StringUtil.StrToLong(mapResults[prefix + "OBJID" + _retrunIndex]);
                                item.ObjType = StringUtil.StrToInt(mapResults[prefix + "OBJTYPEID" + _retrunIndex]);
                                item.permissionID = StringUtil.StrToDouble(mapResults[prefix + "PERMISSIONID" + _retrunIndex]);
                                item.accessTimes = StringUtil.StrToLong(mapResults[prefix + "ACCESSTIMES" + _retrunIndex]);
                                item.ObjPath = mapResults[prefix + "OBJPATH" + _retrunIndex];
                                // One trailing backslash is removed, so \Photos\ becomes \Photos
                                // and a bare \ becomes empty.
                                if (item.ObjPath.EndsWith("\\"))
                                {
                                    item.ObjPath = item.ObjPath.Substring(0, item.ObjPath.Length - 1);
                                }
                                item.ShareStatus = mapResults[prefix + "SHARESTATUS" + _retrunIndex];

                                // Notification, reshare, creator and customer IDs are stored as
                                // numbers, while DisableComment and ExpirationDate stay as
                                // strings.
                                item.ShareChgNotification = StringUtil.StrToLong(mapResults[prefix + "SHARECHGNOTIFICATION" + _retrunIndex]);
                                item.Filters = mapResults[prefix + "FILTERS" + _retrunIndex];
                                item.ReShare = StringUtil.StrToLong(mapResults[prefix + "RESHARE" + _retrunIndex]);
                                item.CreatorID = StringUtil.StrToLong(mapResults[prefix + "CREATORID" + _retrunIndex]);
                                item.CustomerID = StringUtil.StrToLong(mapResults[prefix + "CUSTOMERID" + _retrunIndex]);
                                item.DisableComment = mapResults[prefix + "DISABLECOMMENT" + _retrunIndex];
                                item.ExpirationDate = mapResults[prefix + "EXPIRATIONDATE" + _retrunIndex];
                                ls.Add(item);
                            }
                            // Reached only after every record has parsed, so the list holds i + 1
                            // shares and at least one.
                            result.Result = true;
                            result.ObjValue = ls;
                        }                        
                    }                    
                }
                else
                {
                    result.Result = false;
                    result.Description = TALRORO.Common.Util.DictUtil.GetResource("API.Error");
                }
            }
            else
            {
                result.Result = false;
                result.Description = fRet.Description;
            }
            if (ActionCallback != null)
            {
                ActionCallback(result);
            }
        }
    }
}
