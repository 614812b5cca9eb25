/*
 * Holds one camera license record for data binding: identifiers, credentials, timestamps, numeric
 * codes and separate image and video capture settings. Each property is a getter over its field
 * and a setter that passes the field and the property's name to SetProperty. There are no other
 * notices, checks or derived values.
 */
using System;

namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    /// <summary>
    /// 摄像机许可证
    /// </summary>
    public class CameraLicenses : BindableBase
    {
        /// <summary>
        /// Identifiers and keys are kept as strings, so they are compared and passed on as text,
        /// not as numbers.
        /// </summary>
        private string _CameraID;
        private string _LicenseKeyID;
        private string _CameraLicenseKey;
        private string _CameraOrderID;
        private string _CameraName;
        /// <summary>
        /// The camera's user name and password are stored here as strings without conversion.
        /// </summary>
        private string _CameraUser;
        private string _CameraPWS;
        private string _HardwareID;
        /// <summary>
        /// Both timestamps stay DateTime.MinValue until set.
        /// </summary>
        private DateTime _Createtime;
        private DateTime _Modifytime;
        /// <summary>
        /// Status, Type and Storetype are integer codes whose meaning is not defined in this class.
        /// </summary>
        private int _Status;
        private int _Type;
        /// <summary>
        /// Retention and both resolutions are free text and are not parsed here.
        /// </summary>
        private string _Retention;
        private string _ImageResolution;
        /// <summary>
        /// Image frequency is an int while VideoFrequency is a double, so one cannot be assigned to
        /// the other without a conversion.
        /// </summary>
        private int _ImageFrequency;

        private bool _ImageIsMotiondetection;
        private bool _ImageIsFreePlan;

        private string _VideoResolution;
        private double _VideoFrequency;
        /// <summary>
        /// Clip duration is text, so any arithmetic on it needs parsing first.
        /// </summary>
        private string _VideoClipduration;
        private bool _VideoIsMotiondetection;
        private bool _VideoIsFreePlan;
        private int _Storetype;
        private int _UploadFrequency;
        public string CameraID
        {
            get { return _CameraID; }
            set { SetProperty(ref _CameraID, value, "CameraID"); }
        }

        public string LicenseKeyID
        {
            get { return _LicenseKeyID; }
            set { SetProperty(ref _LicenseKeyID, value, "LicenseKeyID"); }
        }

        /// <summary>
        /// Stored as given; no format check happens on set.
        /// </summary>
        public string CameraLicenseKey
        {
            get { return _CameraLicenseKey; }
            set { SetProperty(ref _CameraLicenseKey, value, "CameraLicenseKey"); }
        }
        public string CameraOrderID
        {
            get { return _CameraOrderID; }
            set { SetProperty(ref _CameraOrderID, value, "CameraOrderID"); }
        }

        public string CameraName
        {
            get { return _CameraName; }
            set { SetProperty(ref _CameraName, value, "CameraName"); }
        }
        public string CameraUser
        {
            get { return _CameraUser; }
            set { SetProperty(ref _CameraUser, value, "CameraUser"); }
        }
        public string CameraPWS
        {
            get { return _CameraPWS; }
            set { SetProperty(ref _CameraPWS, value, "CameraPWS"); }
        }
        public string HardwareID
        {
            get { return _HardwareID; }
            set { SetProperty(ref _HardwareID, value, "HardwareID"); }
        }
        public DateTime Createtime
        {
            get { return _Createtime; }
            set { SetProperty(ref _Createtime, value, "Createtime"); }
        }

        public DateTime Modifytime
        {
            get { return _Modifytime; }
            set { SetProperty(ref _Modifytime, value, "Modifytime"); }
        }

        public int Status
        {
            get { return _Status; }
            set { SetProperty(ref _Status, value, "Status"); }
        }
        public int Type
        {
            get { return _Type; }
            set { SetProperty(ref _Type, value, "Type"); }
        }
        public string Retention
        {
            get { return _Retention; }
            set { SetProperty(ref _Retention, value, "Retention"); }
        }
        public string ImageResolution
        {
            get { return _ImageResolution; }
            set { SetProperty(ref _ImageResolution, value, "ImageResolution"); }
        }
        public int ImageFrequency
        {
            get { return _ImageFrequency; }
            set { SetProperty(ref _ImageFrequency, value, "ImageFrequency"); }
        }


        /// <summary>
        /// The motion detection and free plan flags exist once for images and once for video;
        /// setting one group leaves the other unchanged.
        /// </summary>
        public bool ImageIsMotiondetection
        {
            get { return _ImageIsMotiondetection; }
            set { SetProperty(ref _ImageIsMotiondetection, value, "ImageIsMotiondetection"); }
        }

        public bool ImageIsFreePlan
        {
            get { return _ImageIsFreePlan; }
            set { SetProperty(ref _ImageIsFreePlan, value, "ImageIsFreePlan"); }
        }

        public string VideoResolution
        {
            get { return _VideoResolution; }
            set { SetProperty(ref _VideoResolution, value, "VideoResolution"); }
        }

        public double VideoFrequency
        {
            get { return _VideoFrequency; }
            set { SetProperty(ref _VideoFrequency, value, "VideoFrequency"); }
        }
        public string VideoClipduration
        {
            get { return _VideoClipduration; }
            set { SetProperty(ref _VideoClipduration, value, "VideoClipduration"); }
        }
     
        public bool VideoIsMotiondetection
        {
            get { return _VideoIsMotiondetection; }
            set { SetProperty(ref _VideoIsMotiondetection, value, "VideoIsMotiondetection"); }
        }

        public bool VideoIsFreePlan
        {
            get { return _VideoIsFreePlan; }
            set { SetProperty(ref _VideoIsFreePlan, value, "VideoIsFreePlan"); }
        }

        public int Storetype
        {
            get { return _Storetype; }
            set { SetProperty(ref _Storetype, value, "Storetype"); }
        }

        /// <summary>
        /// Upload frequency is a single value, not split into image and video.
        /// </summary>
        public int UploadFrequency
        {
            get { return _UploadFrequency; }
            set { SetProperty(ref _UploadFrequency, value, "UploadFrequency"); }
        }
    }
}
