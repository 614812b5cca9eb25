/*
 * Holds a camera plan's account, license, cash and recording settings for data binding. Most
 * setters go through SetProperty with their own name. Retention and ExpirationDate also raise the
 * names of read-only aliases that return the same values. PastDue is a plain auto-property.
 */
using TALRORO.WindowsPhoneDataEntities.MOD;
using System;

namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    public class AccountBalance4Camera : BindableBase
    {

        private string _name;
        public string Name
        {
            get { return _name; }
            set { SetProperty(ref _name, value, "Name"); }
        }
        private string _email;
        public string Email
        {
            get { return _email; }
            set { SetProperty(ref _email, value, "Email"); }
        }
        private string _usertype;
        public string UserType
        {
            get { return _usertype; }
            set { SetProperty(ref _usertype, value, "UserType"); }
        }
        /// <summary>
        /// Total and used license counts are stored independently; nothing here keeps LicenceUsed
        /// at or below LicenceSum.
        /// </summary>
        private int _LicenceSum;
        public int LicenceSum
        {
            get { return _LicenceSum; }
            set { SetProperty(ref _LicenceSum, value, "LicenceSum"); }
        }

        private int _LicenceUsed;
        public int LicenceUsed
        {
            get { return _LicenceUsed; }
            set { SetProperty(ref _LicenceUsed, value, "LicenceUsed"); }
        }
        private double _Cash;
        public double Cash
        {
            get { return _Cash; }
            set { SetProperty(ref _Cash, value, "Cash"); }
        }
        /// <summary>
        /// Auto-property with no change notice, so bound views see a new value only when they read
        /// it again.
        /// </summary>
        public bool PastDue
        {
            get;
            set;
        }

        public string FormatedCash
        {
            // A dollar sign and two decimals, so 3 gives $3.00. The Cash setter raises only the
            // name Cash.
            get { return "$" + _Cash.ToString("f2"); }
        }
        private string resolution;

        public string Resolution
        {
            get { return this.resolution; }
            set { SetProperty(ref resolution, value, "Resolution"); }
        }

        private double framerate;

        public double Framerate
        {
            get { return this.framerate; }
            set { SetProperty(ref framerate, value, "Framerate"); }
        }

        private double frequency;

        public double Frequency
        {
            get { return this.frequency; }
            set { SetProperty(ref frequency, value, "Frequency"); }
        }

        private string retention;

        public string Retention
        {
            get { return this.retention; }
            set
            {
                if (SetProperty(ref retention, value, "Retention"))
                {
                    // The alias name is raised only after SetProperty returns true, so
                    // RETURN_RETENTION refreshes together with Retention.
                    NotifyPropertyChange("RETURN_RETENTION");
                }
            }
        }
        /// <summary>
        /// Read-only alias that returns the same field as Retention.
        /// </summary>
        public String RETURN_RETENTION
        {
            get { return this.retention; }
        }

        private string expirationDate;

        public string ExpirationDate
        {
            get { return this.expirationDate; }
            set
            {
                if (SetProperty(ref expirationDate, value, "ExpirationDate"))
                {
                    NotifyPropertyChange("RETURN_EXPIRATIONDATE");
                }
            }
        }
        public String RETURN_EXPIRATIONDATE
        {
            // Reads through ExpirationDate, so it always equals that property.
            get { return this.ExpirationDate; }
        }
        private int videoUploadFrequency;
        public int VideoUploadFrequency
        {
            get { return this.videoUploadFrequency; }
            set { SetProperty(ref videoUploadFrequency, value, "VideoUploadFrequency"); }
        }

        private int videoClipDuration;
        public int VideoClipDuration
        {
            get { return this.videoClipDuration; }
            set { SetProperty(ref videoClipDuration, value, "VideoClipDuration"); }
        }


        /// <summary>
        /// Starts as true, unlike the other flags, so a new object reports motion detection until
        /// it is set otherwise.
        /// </summary>
        private bool isMotionDetection = true;
        public bool IsMotionDetection
        {
            get { return this.isMotionDetection; }
            set { SetProperty(ref isMotionDetection, value, "IsMotionDetection"); }
        }


        private bool isFreePlan;
        public bool IsFreePlan
        {
            get { return this.isFreePlan; }
            set { SetProperty(ref isFreePlan, value, "IsFreePlan"); }
        }

        /// <summary>
        /// A plain string set independently of UserType; nothing here derives one from the other.
        /// </summary>
        private string userTypeWithTrial;

        public string UserTypeWithTrial
        {
            get { return this.userTypeWithTrial; }
            set { SetProperty(ref userTypeWithTrial, value, "UserTypeWithTrial"); }
        }
    
    }
}
