/*
 * Fetches the group member list for a session and turns the server's flat key/value reply into
 * GroupMemberInfo objects. SendRequestToServer builds the URL and starts the request; the base
 * then calls EndRequestToServer with the transport outcome. That method checks RETURN_STATUS and,
 * only on status "0", calls GetValueFromServer to fill the list. It then hands one FuncResult to
 * ActionCallback. Member records share the RETURN_ prefix: the first has no suffix, then come _1,
 * _2 and so on.
 */
using System;
using System.Collections.Generic;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.APILibrary.MOD;
using System.Windows;

using TALRORO.APILibrary.API;
using TALRORO.Common.Util;

namespace TALRORO.APILibrary.API
{
    public class APIGetGroupMembers : APIBase<List<GroupMemberInfo>>
    {
        /// <summary>
        /// Session ID given by the caller; it is appended to the URL by hand rather than through
        /// GetBaseUrlWithSessionID.
        /// </summary>
        string _sessionID;

        public APIGetGroupMembers(string sessionID)
        {
            _sessionID = sessionID;
        }
     
        public override void SendRequestToServer()
        {
            string strURL = GetBaseUrlWithoutSessionID(APIURLsPool.API_GetGroupMemberListURL);
            strURL += "&sesID="+_sessionID;;
            BeginSendRequest(
                strURL,
                "");
        }

        /// <summary>
        /// Any non-zero RETURN_STATUS gets the not-logged-on message, whatever its value, and a
        /// reply without RETURN_STATUS gets the generic error message. Failures are written to fRet
        /// first and then copied to result, so a transport failure keeps fRet's own description.
        /// </summary>
        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            var result = new FuncResult<List<GroupMemberInfo>>();
            if (fRet.Result == true)
            {
                string status = "";
                if (mapResults.TryGetValue("RETURN_STATUS", out status))
                {
                    fRet.status = int.Parse(status);
                    if (status != "0")
                    {
                        fRet.Result = false;
                        fRet.Description = DictUtil.GetResource("API.NotLogOn");
                    }
                    else
                    {
                        GetValueFromServer(result);
                    }
                }
                else
                {
                    fRet.Result = false;
                    fRet.Description = DictUtil.GetResource("API.Error");
                }
            }
            // Copied on every path; if RETURN_STATUS was absent it keeps whatever fRet already
            // held.
            result.status = fRet.status;
            if (fRet.Result != true)
            {
                result.Result = false;
                result.Description = fRet.Description;
            }
            if (ActionCallback != null)
            {
                ActionCallback(result);
            }
        }

        /// <summary>
        /// i ends as the highest record index, not the count, so the loop below reads i + 1
        /// records.
        /// </summary>
        protected override void GetValueFromServer(FuncResult<List<GroupMemberInfo>> fres)
        {
            base.GetValueFromServer(fres);
            int i = 0;
            string ObjNameNum = "RETURN_OBJNAME_NUM";
            string _retrunIndex = "";
            string prefix = "RETURN_";
            if (mapResults.ContainsKey(ObjNameNum))
            {
                // RETURN_OBJNAME_NUM is taken as that highest index: a value of 2 reads the
                // suffixes none, _1 and _2.
                i = StringUtil.StrToInt(mapResults[ObjNameNum]);
            }
            else
            {
                // Without a count, probe RETURN_USERNAME, RETURN_USERNAME_1 and so on until one is
                // missing, then step back by one. Example: USERNAME and USERNAME_1 present and
                // USERNAME_2 absent take i from 0 to 1 to 2, then back to 1, so two members are
                // read. If RETURN_USERNAME itself is missing, i becomes -1 and the list stays
                // empty. Probing stops after mapResults.Count tries.
                for (int j =0; j< mapResults.Count; j++)
                {
                    string keyItem = prefix + "USERNAME_" + i.ToString();
                    if (i== 0)
                    {
                        keyItem = prefix + "USERNAME";
                    }

                    if (mapResults.ContainsKey(keyItem))
                    {
                        i++;
                    }
                    else
                    {
                        i--;
                        break;
                    }
                }
            }
            List<GroupMemberInfo> ls = new List<GroupMemberInfo>();
            for (int k =0; k <=i; k++)
            {
                if (k==0)
                {
                    _retrunIndex = "";
                }
                else
                {
                    _retrunIndex = "_" + k.ToString();
                }
                GroupMemberInfo item = new GroupMemberInfo();
                // A record whose lookup or number conversion throws is logged and left out, and
                // the remaining records are still read.
                try
                {
                    item.CustomerID = StringUtil.StrToLong(mapResults[prefix + "CUSTOMERID" + _retrunIndex]);
                    item.UserName = mapResults[prefix + "USERNAME" + _retrunIndex];
                    item.EmailAddress = mapResults[prefix + "EMAIL" + _retrunIndex];
                    item.ParentID = StringUtil.StrToLong(mapResults[prefix + "PARENTID" + _retrunIndex]);
                    item.SubGroupID = StringUtil.StrToLong(mapResults[prefix + "SUBGROUPID" + _retrunIndex]);
                    ls.Add(item);
                }
                catch (Exception ex)
                {                    
                    LogUtil.Trace(ex);
                    continue;
                }
                finally
                {
                }
            }
            // Set even when empty, so a status-0 reply yields a list rather than null.
            fres.ObjValue = ls;
        }
    }
}
