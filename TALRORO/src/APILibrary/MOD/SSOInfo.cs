/*
 * Bindable holder for a session id, a user name and a password. Each setter goes through
 * SetProperty, so bound views are notified.
 */
using System.Runtime.CompilerServices;

namespace TALRORO.APILibrary.MOD
{
    public class SSOInfo : TALRORO.WindowsPhoneDataEntities.MOD.BindableBase
    {
        private string _sessionid;

        public string SessionID
        {
            get { return _sessionid; }
            set { SetProperty(ref _sessionid, value); }
        }
        private string _password;

        public string Password
        {
            get { return _password; }
            set { SetProperty(ref _password, value); }
        }
        private string _user;

        public string User
        {
            get { return _user; }
            set { SetProperty(ref _user, value); }
        }
    }
}
