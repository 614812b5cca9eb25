/*
 * Runs a client search request and returns the matching items. The request body carries fields
 * with a "REQUEST_" prefix: a folder path, a name, and optional size and modification-time
 * filters. These are passed to the requesting user's item database. Process writes the status and
 * headers, calls GetSearch for the body, and always sends a body with an exact Content-Length.
 * GetSearch builds an HTML document with a RETURN_STATUS line and one ToHtmlBody fragment per
 * match, then returns the result of CompressionHelper.ZipStringToBase64 on it. An empty or
 * incomplete request gets an empty body with status 200, not an error.
 */
using TALRORO.Common;
using TALRORO.Common.Util;
using WebDAVProxyCore.CommandHandler;
using WebDAVProxyCore.Data;
using WebDAVProxyCore.Http;
using TALRORO.APILibrary.MOD;
using TALRORO.WindowsPhoneDataEntities.MOD;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

#nullable disable
namespace WebDAVProxyCore.Command.ClientCommandHelper
{
    public class ClientSearch: CommandHandlerBase
    {        
        /// <summary>
        /// The status and headers are only set here and are not written until OutputHeader runs
        /// after the search, so the catch below can still change the status. The cost logged at the
        /// end also covers sending the body.
        /// </summary>
        protected override void Process()
        {
            string path = this._request.RequestPath;
            string requestContent = this._request.ReadWholeBodyContent();

            _response.HttpStatusCode = 200;
            _response.HttpStatusDescription = "Multi-Status";

            _response.AddHeader("Content-Type", "text/xml");

            string fullPath = GetFullPath(path);
            _response.AddHeader("Content-Location", fullPath);

            DateTime startTime = DateTime.Now;
            string content = "";
            
            try
            {
                // If GetSearch throws, content stays "", so the client gets status 500 with
                // Content-Length 0 and no body.
                content = GetSearch(path, requestContent);
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex.Message);
                _response.HttpStatusCode = 500;
                _response.HttpStatusDescription = "Internal Server Error";
            }
            
            // Content-Length must carry the UTF-8 byte count, which differs from the string length
            // for non-ASCII text.
            byte[] searchData = System.Text.Encoding.UTF8.GetBytes(content);

            _response.AddHeader("Content-Length", searchData.Length.ToString() ?? "");
            LogUtil.LogInfo("[ClientSearch] - Content-Length " + searchData.Length.ToString());

            _response.OutputHeader("");
            _response.Send(searchData, 0, searchData.Length);

            TimeSpan span = DateTime.Now.Subtract(startTime);

            LogUtil.LogInfo("[ClientSearch] - ClientSearch " + path + "; cost=" + span.TotalMilliseconds.ToString() + "ms");
        }

        /// <summary>
        /// Returns "" when the body is empty, when no REQUEST fields parse out, or when
        /// REQUEST_SearchFolderPath is missing or empty. Otherwise it returns the compressed HTML
        /// result.
        /// </summary>
        private string GetSearch(string path, string requestContent)
        {
            if (String.IsNullOrEmpty(requestContent)) {
                return "";
            }

            DateTime startTime = DateTime.Now;

            LogUtil.LogInfo("[ClientSearch] - Start getting search");

            ParseCommandHtmlString content = new ParseCommandHtmlString("REQUEST");
            content.ParseHtmlString(requestContent);

            // A count of 0 means the body had no REQUEST fields. Control skips to the timing log
            // at the end and returns "".
            if (content.GetCount() > 0)
            {
                string SearchFolderPath = content.GetValue("REQUEST_SearchFolderPath", 0);
                string SearchName = content.GetValue("REQUEST_SearchName", 0);

                if (string.IsNullOrEmpty(SearchFolderPath)) {
                    return "";
                }

                // These are the values passed to the database while a filter is off. They only
                // change when the matching flag is exactly "1" and the value key is present.
                // Example: ISFILTERSIZE "1" with MinSize "100" and no MaxSize gives min 100 and
                // max -1.
                int SearchMinSize = -1;
                int SearchMaxSize = -1;
                string SearchModifyTimeStart = "";
                string SearchModifyTimeEnd = "";

                string v = content.GetValue("REQUEST_ISFILTERSIZE", 0);

                if (v != null && v == "1")
                {
                    v = content.GetValue("REQUEST_MinSize", 0);

                    if (v != null)
                    {
                        SearchMinSize = StringUtil.StrToInt(v, 0);
                    }

                    v = content.GetValue("REQUEST_MaxSize", 0);

                    if (v != null)
                    {
                        SearchMaxSize = StringUtil.StrToInt(v, 0);
                    }
                }
                v = content.GetValue("REQUEST_ISFILTERTIME", 0);

                if (v != null && v == "1")
                {
                    v = content.GetValue("REQUEST_ModifyTimeStart", 0);

                    if (v != null)
                    {
                        SearchModifyTimeStart = v;
                    }

                    v = content.GetValue("REQUEST_ModifyTimeEnd", 0);

                    if (v != null)
                    {
                        SearchModifyTimeEnd = v;
                    }
                }

                LogUtil.LogInfo("[ClientSearch] - Start getting search results from the database file.");

                // DBUtil is built per user ID, so the search only covers the requesting user's
                // items.
                long UserId = this._request.ReqUserID;

                DBUtil db = new DBUtil(UserId);
                FuncResult<List<ObjItemBase>> dbResult = db.GetObjItmesByConditions(SearchFolderPath, SearchName, SearchMinSize, SearchMaxSize, SearchModifyTimeStart, SearchModifyTimeEnd);

                TimeSpan dbSpan = DateTime.Now.Subtract(startTime);

                LogUtil.LogInfo("[ClientSearch] - Finished getting search results from the database file. Cost=" + dbSpan.TotalMilliseconds.ToString() + "ms");

                LogUtil.LogInfo("[ClientSearch] - Start combining response data.");

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("<HTML>");


                sb.AppendLine("<body>");


                int fileCount = 0;

                // A non-empty result writes RETURN_STATUS=0 followed by the entries. A null or
                // empty result writes RETURN_STATUS=3 and no entries.
                if (dbResult.ObjValue != null && dbResult.ObjValue.Count() > 0)
                {
                    int count = dbResult.ObjValue.Count();
                    fileCount = count;//for log - file count;

                    sb.AppendLine("<p>RETURN_STATUS=0</p>");

                    foreach (ObjItemBase obj in dbResult.ObjValue)
                    {
                        SearchResultInfo searchResult = new SearchResultInfo();
                        // Every entry repeats the total match count, so the client can read it
                        // from any single entry.
                        searchResult.ITotal = count;
                        searchResult.ObjID = obj.ObjID;
                        searchResult.ObjPath = obj.ObjPath;
                        searchResult.ObjName = obj.ObjName;

                        // Only the FTP_FILE object type counts as a file. Every other type is
                        // reported as a folder.
                        if (obj.ObjType == (int)ObjectType.FTP_FILE)
                        {
                            searchResult.IsFolder = false;
                        }
                        else
                        {
                            searchResult.IsFolder = true;
                        }
                        searchResult.ObjSize = obj.ObjSize;
                        searchResult.SubFileCount = obj.SubFilesCount;
                        searchResult.SubFolderCount = obj.SubFolderCount;
                        searchResult.CreateTime = obj.CreateTime;
                        searchResult.ModifyTime = obj.ModifyTime;
                        searchResult.ShareID = obj.ShareID;
                        searchResult.FPermissionID = obj.Permission;

                        sb.AppendLine(searchResult.ToHtmlBody());
                    }
                }
                else
                {
                    sb.AppendLine("<p>RETURN_STATUS=3</p>");
                }

                sb.AppendLine("</body>");


                sb.AppendLine("</HTML>");

                TimeSpan span = DateTime.Now.Subtract(startTime);

                LogUtil.LogInfo("[ClientSearch] - Finished combining response data. Cost=" + span.TotalMilliseconds.ToString() + "ms");

                LogUtil.LogInfo($"[ClientSearch] - Get {fileCount} file(s) from {path}");


                // This is the only return that yields a non-empty body.
                return CompressionHelper.ZipStringToBase64(sb.ToString());
            }
            // Only reached when no REQUEST fields were parsed. The success path returns before
            // this log.
            TimeSpan totalSpan = DateTime.Now.Subtract(startTime);

            LogUtil.LogInfo("[ClientSearch] - Finished getting search. Path=" + path + "; cost=" + totalSpan.TotalMilliseconds.ToString() + "ms");

            return "";
        }
    }
}
