/*
 * Bindable model for an auth code with its status and status text. Each setter goes through
 * SetProperty, so bound views see the changes.
 */
using TALRORO.WindowsPhoneDataEntities.MOD;
using System.Runtime.CompilerServices;

namespace TALRORO.APILibrary.MOD
{
    public class AuthCode : BindableBase
    {
        private string _status;
        public string Status
        {
            get { return _status; }
            set { SetProperty(ref _status, value); }
        }

        private string _statusDescr;
        public string StatusDescr
        {
            get { return _statusDescr; }
            set { SetProperty(ref _statusDescr, value); }
        }

        private string _authCode;
        /// <summary>
        /// The public name AuthCodeID is backed by the field _authCode.
        /// </summary>
        public string AuthCodeID
        {
            get { return _authCode; }
            set { SetProperty(ref _authCode, value); }
        }
    }
}
