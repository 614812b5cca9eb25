/*
 * Bindable model holding an update's version string and download URL. Both setters go through
 * SetProperty.
 */
using TALRORO.WindowsPhoneDataEntities.MOD;
using System;
using System.Runtime.CompilerServices;

namespace TALRORO.APILibrary.MOD
{
    public class WebDAVUpdateModel: BindableBase
    {
		private string version;

		public string Version
        {
			get { return version; }
			set { SetProperty(ref version, value); }
		}

		private string downloadUrl;

		public string DownloadUrl
        {
			get { return downloadUrl; }
			set { SetProperty(ref downloadUrl, value); }
		}
	}
}
