/*
 * Holds server endpoints and feature switches for the client. The string settings store through
 * BindableBase.SetProperty and notify bindings, while AutoDetectCamera, IsUseCameralicense and
 * EnableWebRTC store directly and raise no notification. The two nullable switches read as true
 * until a value is assigned.
 */
using TALRORO.Common;

namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    public class UrlSettings : BindableBase
    {
        private string ftpHosting;
        public string FTPHosting
        {
            set { base.SetProperty<string>(ref ftpHosting, value, "FTPHosting"); }
            get { return ftpHosting; }
        }

        private string portNum;
        /// <summary>
        /// The port is kept as text, so callers parse it before use; nothing here checks that it is
        /// numeric.
        /// </summary>
        public string PortNum
        {
            set { base.SetProperty<string>(ref portNum, value, "PortNum"); }
            get { return portNum; }
        }

        private string streamAPI;
        public string StreamAPI
        {
            set { base.SetProperty<string>(ref streamAPI, value, "StreamAPI"); }
            get { return streamAPI; }
        }

        private string thumbAPI;
        public string ThumbAPI
        {
            set { base.SetProperty<string>(ref thumbAPI, value, "ThumbAPI"); }
            get { return thumbAPI; }
        }

        public bool AutoDetectCamera { get; set; }

        //the value here changed to be nullable.
        //so it can play compatible with terminal which has no this property in server return value
        private bool? _IsUseCameralicense;
        /// <summary>
        /// Reads true while the backing field is still null; once any value is assigned, this
        /// property offers no way to return it to the unset state.
        /// </summary>
        public bool IsUseCameralicense
        {
            get
            {
                if (!_IsUseCameralicense.HasValue)
                {
                    return true;
                }

                return _IsUseCameralicense.Value;
            }
            set
            {
                _IsUseCameralicense = value;
            }
        }

        private bool? _EnableWebRTC;
        /// <summary>
        /// Follows the same unset-means-true rule as IsUseCameralicense, so a caller that never
        /// assigns it sees true.
        /// </summary>
        public bool EnableWebRTC
        {
            get
            {
                if (!_EnableWebRTC.HasValue)
                {
                    return true;
                }

                return _EnableWebRTC.Value;
            }
            set
            {
                _EnableWebRTC = value;
            }
        }

        private string rtcip;
        /// <summary>
        /// Stored as text with no address validation.
        /// </summary>
        public string RTC_relay_IP
        {
            set { base.SetProperty<string>(ref rtcip, value, "RTC_relay_IP"); }
            get { return rtcip; }
        }

        private string pad_free_time_p2p;
        /// <summary>
        /// The RTC time limits are strings with no unit or format enforced here, so the reader must
        /// parse them.
        /// </summary>
        public string RTC_Paid_FreeTry_time_p2p
        {
            set { base.SetProperty<string>(ref pad_free_time_p2p, value, "RTC_Paid_FreeTry_time_p2p"); }
            get { return pad_free_time_p2p; }
        }

        private string free_time_p2p;
        public string RTC_Free_time_p2p
        {
            set { base.SetProperty<string>(ref free_time_p2p, value, "RTC_Free_time_p2p"); }
            get { return free_time_p2p; }
        }

        private string pad_free_time_relay;
        public string RTC_Paid_FreeTry_time_relay
        {
            set { base.SetProperty<string>(ref pad_free_time_relay, value, "RTC_Paid_FreeTry_time_relay"); }
            get { return pad_free_time_relay; }
        }

        private string free_time_relay;
        public string RTC_Free_time_relay
        {
            set { base.SetProperty<string>(ref free_time_relay, value, "RTC_Free_time_relay"); }
            get { return free_time_relay; }
        }
    }
}
