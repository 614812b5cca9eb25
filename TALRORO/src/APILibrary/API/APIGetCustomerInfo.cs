/*
 * Refreshes the signed-in customer's profile from the server and, unless _verifySession is set,
 * makes it the global current customer. SendRequestToServer sends a session URL with
 * action=refresh. EndRequestToServer reads the RETURN_* entries from mapResults: a RETURN_STATUS
 * of "0" fills a Customers object, and any other status becomes a not-logged-on failure.
 */
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.Common.Util.Encryption;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
	public class APIGetCustomerInfo : APIBase<bool>
	{
		/// <summary>
		/// Protected and false by default. When true, the parsed profile is neither stored in
		/// WellaNoSystem nor reported through ActionCallback, so only fRet records the outcome.
		/// </summary>
		protected bool _verifySession = false;
		protected ICustomers cust = new WindowsPhoneDataEntities.MOD.Customers();

		public APIGetCustomerInfo()
		{

		}

        public override void SendRequestToServer()
		{
			string url = base.GetBaseUrlWithSessionID(APIURLsPool.API_GetCustomerInfo, false);
			string param = "action=refresh";

			base.BeginSendRequest(url + "&" + param, "");
		}
		protected override void EndRequestToServer(FuncResult<bool> fRet)
		{
			if (fRet.Result)
			{
				string status = "";

                if (mapResults.TryGetValue("RETURN_STATUS", out status))
				{
					// A non-numeric status makes int.Parse throw here, before any failure branch
					// runs.
					fRet.status = int.Parse(status);
					if (status != "0")
					{
						//Not log on
						fRet.Result = false;
						fRet.Description = DictUtil.GetResource("API.NotLogOn");
					}
					else
					{
						fRet.ObjValue = true;
						// Every field is read with the indexer, so one missing key throws
						// KeyNotFoundException. The catch then turns the whole call into an
						// API.Error failure. The global customer stays unchanged because it is
						// only assigned after all fields parse.
						try
						{
							cust.CustomerID = StringUtil.StrToLong(mapResults["RETURN_CUSTOMERID"], 0);
							cust.Username = mapResults["RETURN_USERNAME"];
							cust.Password = mapResults["RETURN_PASSWORD"];
							cust.EmailAddress = mapResults["RETURN_EMAIL"];
							cust.FirstName = mapResults["RETURN_FIRSTNAME"];
							cust.LastName = mapResults["RETURN_LASTNAME"];
							cust.AddressLine1 = mapResults["RETURN_ADDRESSLINE1"];
							cust.AddressLine2 = mapResults["RETURN_ADDRESSLINE2"];
							cust.City = mapResults["RETURN_CITY"];
							cust.Stated = mapResults["RETURN_STATEID"];
							cust.Zip = mapResults["RETURN_ZIP"];
							cust.CountryID = mapResults["RETURN_COUNTRYID"];
							cust.HomePhoneNumber = mapResults["RETURN_HOMEPHONENUMBER"];
							cust.CellPhoneNumber = mapResults["RETURN_CELLPHONENUMBER"];
							cust.ReferalID = mapResults["RETURN_REFERALID"];
							cust.UserType = mapResults["RETURN_USERTYPE"];
							cust.ParentID = StringUtil.StrToLong(mapResults["RETURN_PARENTID"], 0);
							cust.CreatedTime = StringUtil.StrToDate(mapResults["RETURN_CREATEDTIME"]).ToLocalTime();
							if (!_verifySession)
							{
								WellaNoSystem.Instance.Customer = cust;
							}
						}
						catch
						{
							fRet.Result = false;
							fRet.ObjValue = false;
							fRet.Description = DictUtil.GetResource("API.Error");
						}
					}
				}
				else
				{
					fRet.Result = false;
					fRet.Description = DictUtil.GetResource("API.Error");
				}
			}
			// Runs for every outcome, including a transport failure where fRet.Result was already
			// false.
			if (!_verifySession)
			{
				ActionCallback?.Invoke(fRet);
			}
		}

	}
}
