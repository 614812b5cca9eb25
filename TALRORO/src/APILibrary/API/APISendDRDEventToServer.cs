/*
 * Reports an event for a device and viewer to the server. It sends the device id, viewer id,
 * viewer name and status as escaped query parameters. EndRequestToServer builds a bool result from
 * RETURN_STATUS. It prefers the server's RETURN_STATUSDESCR text for failures and falls back to
 * fixed messages. The result reaches the caller through ActionCallback when one is set.
 */
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common;
using TALRORO.Common.Util;

namespace TALRORO.APILibrary.API
{
  public  class APISendDRDEventToServer : APIBase<bool>
    {
      private string deviceID;
      private string viewerID;
      private string viewername;
      private string status;
      public APISendDRDEventToServer(string remoteID, string viewID, string viewName, string reportSta)
      {
          deviceID = remoteID;
          viewerID = viewID;
          viewername = viewName;
          status = reportSta;
      }
      public override void SendRequestToServer()
      {
          string url = GetBaseUrlWithSessionID(APIURLsPool.API_SendDRDEventToServer);
          string postString = string.Format("deviceID={0}&viewerID={1}&viewername={2}&status={3}", deviceID.EscapeDataString(), viewerID.EscapeDataString(), viewername.EscapeDataString(), status.EscapeDataString());
          // Every value goes in the query string, and the body is empty.
          BeginSendRequest(url + "&" + postString, "", null, null, null, "");
      }

      protected override void EndRequestToServer(FuncResult<bool> fRet)
      {
          FuncResult<bool> objRet = new FuncResult<bool>();
          if (fRet.Result)
          {
              string strValue = "";
              if (mapResults.TryGetValue("RETURN_STATUS", out strValue) == true)
              {
                  objRet.status = int.Parse(strValue);
                  fRet.status = int.Parse(strValue);
                  if (strValue != "0")
                  {
                      objRet.Result = false;
                      string strDes = "";
                      // A non-zero status uses the server's own description when there is one.
                      // Otherwise it uses a fixed message.
                      if (mapResults.TryGetValue("RETURN_STATUSDESCR", out strDes) ){
                          objRet.Description = strDes;
                      }
                      else
                      {
                          objRet.Description = "Failed to log info on server.";
                      }
                  }
                  else
                  {
                      objRet.Result = true;
                      objRet.Description = DictUtil.GetResource("API.Successful");
                  }
              }
              else
              {
                  // The missing-status case and the transport-failure case use different fixed
                  // texts. Only the number of trailing dots tells them apart.
                  objRet.Result = false;
                  objRet.Description = "Failed to log info.";
              }
          }
          else
          {
              objRet.Description = "Failed to log info..";
              objRet.Result = false;
          }

          if (ActionCallback != null)
              this.ActionCallback(objRet);
      }

      /// <summary>
      /// After the base processing, the value is set to true to mean the event was accepted.
      /// </summary>
      protected override void GetValueFromServer(FuncResult<bool> fres)
      {
          base.GetValueFromServer(fres);

          fres.ObjValue = true;
      }
    }
}
