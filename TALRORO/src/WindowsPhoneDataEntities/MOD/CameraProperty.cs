/*
 * Holds a camera's description, credentials, capture settings, live host and upload times for data
 * binding; each setter hands its field and property name to SetProperty.
 */
using System;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    /// <summary>
    /// 摄像机属性
    /// </summary>
    public class CameraProperty : BindableBase
    {
        /// <summary>
        /// Every setting is a string except LastUploadTime. Values such as Framerate therefore
        /// reach the view as text and need parsing before any arithmetic.
        /// </summary>
        private string _DESCR;
        private string _cameraID;
        private string _cameraUser;
        private string _cameraPWS;
        private string _resolution;
        private string _framerate;
        private string _retention;
        private string _motion;
        private string _liveHost;
        /// <summary>
        /// Stays DateTime.MinValue until set.
        /// </summary>
        private DateTime _lastUploadTime;
        /// <summary>
        /// Kept as a string while LastUploadTime is a DateTime, so comparing the two needs a parse
        /// first.
        /// </summary>
        private string _serverTime;
        public string DESCR
        {
            get { return _DESCR; }
            set { SetProperty(ref _DESCR, value, "DESCR"); }
        }
        public string CameraID
        {
            get { return _cameraID; }
            set { SetProperty(ref _cameraID, value, "CameraID"); }
        }
        public string CameraUser
        {
            get { return _cameraUser; }
            set { SetProperty(ref _cameraUser, value, "CameraUser"); }
        }

        public string CameraPWS
        {
            get { return _cameraPWS; }
            set { SetProperty(ref _cameraPWS, value, "CameraPWS"); }
        }

        public string Resolution
        {
            get { return _resolution; }
            set { SetProperty(ref _resolution, value, "Resolution"); }
        }

        public string Framerate
        {
            get { return _framerate; }
            set { SetProperty(ref _framerate, value, "Framerate"); }
        }

        public string Retention
        {
            get { return _retention; }
            set { SetProperty(ref _retention, value, "Retention"); }
        }

        /// <summary>
        /// 运动侦知
        /// </summary>
        public string Motion
        {
            // A text value, not a flag; no conversion to bool happens here.
            get { return _motion; }
            set { SetProperty(ref _motion, value, "Motion"); }
        }

        /// <summary>
        /// Stored as given, without validation.
        /// </summary>
        public string LiveHost
        {
            get { return _liveHost; }
            set { SetProperty(ref _liveHost, value, "LiveHost"); }
        }
        /// <summary>
        /// 上一次视频上传时间
        /// </summary>
        public DateTime LastUploadTime
        {
            get { return _lastUploadTime; }
            set { SetProperty(ref _lastUploadTime, value, "LastUploadTime"); }
        }
        /// <summary>
        /// 服务器当前时间
        /// </summary>
        public string ServerTime
        {
            get { return _serverTime; }
            set { SetProperty(ref _serverTime, value, "ServerTime"); }
        }
    }
}
