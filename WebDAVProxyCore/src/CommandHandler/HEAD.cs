/*
 * Handles a HEAD request by looking up the request path's item through the storage provider's
 * cached lookup, then writing a 404 if nothing is found or otherwise file headers from its size
 * and modification time.
 */
using TALRORO.APILibrary.APIEntity.Common;
using TALRORO.WindowsPhoneDataEntities.MOD;
using System;
using WebDAVProxyCore.StorageProvider;
using WebDAVProxyCore.Util;

namespace WebDAVProxyCore.CommandHandler
{
	public class HEAD : CommandHandlerBase
	{
		protected override void Process()
		{
			string hrefPath = this._request.RequestPath;

			ObjItem obj = storageProvider.GetInfoWithCache(hrefPath);
			if (obj == null)
			{
				this._response.Output404();
				return;
			}
            // The UTC time serves as the date argument, and its tick count as the tag string, so
            // an unchanged modification time yields the same tag.
            DateTime dtEtag = obj.ModifyTime.ToUniversalTime();

            _response.OutputFileHeader(obj.ObjSize, dtEtag, dtEtag.Ticks.ToString());
		}
	}
}
