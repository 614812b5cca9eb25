/*
 * Fetches the category ID, the contacts of one group, and the list of contact groups from the
 * server. Each is an APIBase request whose EndRequestToServer converts the key/value reply in
 * mapResults into entity objects. All three classes treat any non-zero RETURN_STATUS as not logged
 * on and a missing status as a generic error. On a transport failure they pass the base's
 * description on, and they report through ActionCallback when one is set. The two list parsers
 * read indexed keys (unsuffixed, then _1, _2 and so on); when RETURN_OBJNAME_NUM is absent they
 * find the last index by probing the ID key.
 */
using System;
using System.Collections.Generic;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.APILibrary.DataBase;
using TALRORO.APILibrary.MOD;

namespace TALRORO.APILibrary.API
{
	/// <summary>
	/// Single-value request: the reply's RETURN_CATEGORYID is wrapped in a Category object.
	/// </summary>
	class APIGetCategoryID : APIBase<Category>
	{
        public APIGetCategoryID()
        {
        }

        public override void SendRequestToServer()
        {
            string url = GetUrlWithSessionID(APIURLsPool.API_GetCategoryID);
            BeginSendRequest(url, "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {

            FuncResult<Category> retObj = new FuncResult<Category>();
            if (fRet.Result)
            {
                string strStatus = "";
                if (mapResults.TryGetValue("RETURN_STATUS", out strStatus))
                {
                    retObj.status = int.Parse(strStatus);
                    fRet.status = int.Parse(strStatus);
                    // Every non-zero status, whatever its value, is reported with the
                    // not-logged-on message.
                    if (strStatus != "0")
                    {
                        retObj.Result = false;
                        retObj.Description = DictUtil.GetResource("API.NotLogOn");
                    }
                    else
                    {
                        Category item = new Category();
                        item.CategoryID = mapResults["RETURN_CATEGORYID"];
                        retObj.Result = true;
                        retObj.ObjValue = item;
                    }
                }
                else
                {
                    // A reply without RETURN_STATUS is reported as a generic error.
                    retObj.Result = false;
                    retObj.Description = DictUtil.GetResource("API.Error");
                }
            }
            else
            {
                retObj.Result = false;
                retObj.Description = fRet.Description;
            }
            if (this.ActionCallback != null)
            {
                ActionCallback(retObj);
            }
        }
	}
	#region Lists
    /// <summary>
    /// Lists the contacts of one contact group.
    /// </summary>
    class APIGetContactsByGroup : APIBase<List<ContactInfo>>
	{
        string _groupID;

        public APIGetContactsByGroup(long groupID)
        {
            // The ID is stored as text because it is only concatenated into the query.
            _groupID = groupID.ToString();
        }

        public override void SendRequestToServer()
        {
            string url = GetUrlWithSessionID(APIURLsPool.API_GetContactsURL);
            url += "&contactGroupID=" + _groupID;
            url += "&contactID=";
            BeginSendRequest(url, "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {

            FuncResult<List<ContactInfo>> retObj = new FuncResult<List<ContactInfo>>();
            List<ContactInfo> objCatrgoryList = null;
            if (fRet.Result)
            {
                string strStatus = "";
                if (mapResults.TryGetValue("RETURN_STATUS", out strStatus))
                {
                    retObj.status = int.Parse(strStatus);
                    fRet.status = int.Parse(strStatus);
                    if (strStatus != "0")
                    {
                        retObj.Result = false;
                        retObj.Description = DictUtil.GetResource("API.NotLogOn");
                    }
                    else if (mapResults.Count <= 3)
                    {
                        retObj.Result = true;
                        retObj.ObjValue = null;
                    }
                    else
                    {
                        int nObjCount = 0;
                        string strPostFixKey = "RETURN_OBJNAME_NUM";
                        string strPostFix = "";
                        string strKy = "RETURN_";
                        if (mapResults.ContainsKey(strPostFixKey))
                        {
                            nObjCount = StringUtil.StrToInt(mapResults[strPostFixKey], 0);
                        }
                        else
                        {
                            // Probes for the last contact index. The count goes up while
                            // CONTACTID, CONTACTID_1 and so on exist, and steps back by one at the
                            // first gap. With CONTACTID and CONTACTID_1 present and CONTACTID_2
                            // absent, the count goes 0, 1, 2 and ends at 1. With none present it
                            // ends at -1 and the list below stays empty.
                            for (int i = 0; i < mapResults.Count; i++)
                            {
                                // The _0 name built here is replaced by the unsuffixed key when
                                // the index is 0.
                                string strName = strKy + "CONTACTID_" + nObjCount.ToString();
                                if (nObjCount == 0)
                                    strName = strKy + "CONTACTID";

                                if (mapResults.ContainsKey(strName))
                                    ++nObjCount;
                                else
                                {
                                    --nObjCount;
                                    break;
                                }
                            }
                        }
                        objCatrgoryList = new List<ContactInfo>();
                        // The bound is inclusive because nObjCount is the last index, so a value
                        // of 1 reads two contacts.
                        for (int i = 0; i <= nObjCount; i++)
                        {
                            if (i > 0)
                                strPostFix = "_" + i.ToString();
                            else
                                strPostFix = "";
                            ContactInfo CObj = new ContactInfo();
                            // ID and numeric fields are converted with StringUtil using 0 as the
                            // fallback argument. Text fields are copied as returned.
                            CObj.ContactID = StringUtil.StrToLong(mapResults[strKy + "CONTACTID" + strPostFix], 0);
                            CObj.Email = mapResults[(strKy + "EMAIL") + strPostFix];
                            CObj.Firstname = mapResults[(strKy + "FIRSTNAME") + strPostFix];
                            CObj.Lastname = mapResults[(strKy + "LASTNAME") + strPostFix];
                            CObj.Addressline1 = mapResults[(strKy + "ADDRESSLINE1") + strPostFix];
                            CObj.Addressline2 = mapResults[(strKy + "ADDRESSLINE2") + strPostFix];
                            CObj.City = mapResults[(strKy + "CITY") + strPostFix];
                            CObj.StateID = StringUtil.StrToInt(mapResults[(strKy + "STATEID") + strPostFix], 0);
                            CObj.Zip = mapResults[(strKy + "ZIP") + strPostFix];
                            CObj.CountryID = StringUtil.StrToInt(mapResults[(strKy + "COUNTRYID") + strPostFix], 0);
                            CObj.HomePhoneNumber = mapResults[(strKy + "HOMEPHONE") + strPostFix];
                            CObj.CellPhoneNumber = mapResults[(strKy + "CELLPHONE") + strPostFix];
                            CObj.WorkPhoneNumber = mapResults[(strKy + "WORKPHONE") + strPostFix];
                            CObj.CompanyName = mapResults[(strKy + "COMPANYNAME") + strPostFix];
                            // CreateTime is kept as the raw string, whereas the camera parsers
                            // parse it as a date.
                            CObj.CreateTime = mapResults[(strKy + "CREATETIME") + strPostFix];
                            CObj.Note = mapResults[(strKy + "NOTE") + strPostFix];
                            CObj.PhotoID = StringUtil.StrToLong(mapResults[(strKy + "PHOTOID") + strPostFix], 0);
                            objCatrgoryList.Add(CObj);
                        }
                        retObj.Result = true;
                        retObj.ObjValue = objCatrgoryList;
                    }
                }
                else
                {
                    retObj.Result = false;
                    retObj.Description = DictUtil.GetResource("API.Error");
                }
            }
            else
            {
                // Transport failure: the result fails with the base's description.
                retObj.Result = false;
                retObj.Description = fRet.Description;
            }
            if (this.ActionCallback != null)
            {
                ActionCallback(retObj);
            }
        }
    }
    /// <summary>
    /// Lists all contact groups as ID and name pairs. Parsing mirrors APIGetContactsByGroup, but
    /// probes CONTACTGROUPID keys when there is no count key.
    /// </summary>
    class APIGetContactsGroup : APIBase<List<ContactGroupInfo>>
	{
        public override void SendRequestToServer()
        {
            string url = GetUrlWithSessionID(APIURLsPool.API_GetContactsGroupURL);
            BeginSendRequest(url, "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {

            FuncResult<List<ContactGroupInfo>> retObj = new FuncResult<List<ContactGroupInfo>>();
            List<ContactGroupInfo> objMotionAlertList = null;
            if (fRet.Result)
            {
                string strStatus = "";
                if (mapResults.TryGetValue("RETURN_STATUS", out strStatus))
                {
                    retObj.status = int.Parse(strStatus);
                    fRet.status = int.Parse(strStatus);
                    if (strStatus != "0")
                    {
                        retObj.Result = false;
                        retObj.Description = DictUtil.GetResource("API.NotLogOn");
                    }
                    else if (mapResults.Count <= 3)
                    {
                        retObj.Result = true;
                        retObj.ObjValue = null;
                    }
                    else
                    {
                        int nObjCount = 0;
                        string strPostFixKey = "RETURN_OBJNAME_NUM";
                        string strPostFix = "";
                        string strKy = "RETURN_";
                        if (mapResults.ContainsKey(strPostFixKey))
                        {
                            nObjCount = StringUtil.StrToInt(mapResults[strPostFixKey], 0);
                        }
                        else
                        {
                            // Same probe as for contacts: the count goes up while each
                            // CONTACTGROUPID key exists, and steps back to the last present index
                            // at the first gap.
                            for (int i = 0; i < mapResults.Count; i++)
                            {
                                string strName = strKy + "CONTACTGROUPID_" + nObjCount.ToString();
                                if (nObjCount == 0)
                                    strName = strKy + "CONTACTGROUPID";

                                if (mapResults.ContainsKey(strName))
                                    ++nObjCount;
                                else
                                {
                                    --nObjCount;
                                    break;
                                }
                            }
                        }
                        objMotionAlertList = new List<ContactGroupInfo>();
                        // Reads indices 0 through nObjCount inclusive. A probe result of -1 skips
                        // the loop and yields an empty list.
                        for (int i = 0; i <= nObjCount; i++)
                        {
                            if (i > 0)
                                strPostFix = "_" + i.ToString();
                            else
                                strPostFix = "";
                            ContactGroupInfo CObj = new ContactGroupInfo();
                            CObj.GroupID = StringUtil.StrToLong(mapResults[strKy + "CONTACTGROUPID" + strPostFix],0);
                            CObj.GroupName = mapResults[(strKy + "CONTACTGROUPNAME") + strPostFix];
                            objMotionAlertList.Add(CObj);
                        }
                        retObj.Result = true;
                        retObj.ObjValue = objMotionAlertList;
                    }
                }
                else
                {
                    retObj.Result = false;
                    retObj.Description = DictUtil.GetResource("API.Error");
                }
            }
            else
            {
                retObj.Result = false;
                retObj.Description = fRet.Description;
            }
            if (this.ActionCallback != null)
            {
                ActionCallback(retObj);
            }
        }
	}
	#endregion
}
