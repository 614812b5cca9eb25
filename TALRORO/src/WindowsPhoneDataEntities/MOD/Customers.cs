/*
 * Holds a customer's identity, session, contact details, account balance and account type for data
 * binding. It also derives logon state and account-type flags from the stored values. Setters pass
 * through SetProperty. CellPhoneNumber and UserType also raise the names of their derived text
 * properties when SetProperty returns true. The type flags and UserTypeFullDescription all read
 * the one-letter code in userType with case-sensitive comparisons.
 */
using System;
using TALRORO.Common;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    /// <summary>
    /// 账户信息
    /// </summary>
    public class Customers : BindableBase, ICustomers
    {
        /// <summary>
        /// How often a logon is tried before it is given up.
        /// </summary>
        public const int MaximumRetry = 3;

        #region Const Define

        /// <summary>
        /// Names of the derived text properties, raised after their source changes. They must match
        /// those property names exactly, including the capital U in CellPhoneNUmberView.
        /// </summary>
        private const string StrCellPhoneNUmberView = "CellPhoneNUmberView";
        private const string StrUserTypeFullDescription = "UserTypeFullDescription";

        #endregion

        /// <summary>
        /// IsLogon treats any value above zero as logged on, so this must stay at zero for a
        /// customer who has not logged on.
        /// </summary>
        private long customerID;
        public long CustomerID
        {
            get { return this.customerID; }
            set { SetProperty(ref customerID, value, "CustomerID"); }
        }

        private string sesID;
        public string SesID
        {
            get { return this.sesID; }
            set { SetProperty(ref sesID, value, "SesID"); }
        }

        private string username;
        public string Username
        {
            get { return this.username; }
            set { SetProperty(ref username, value, "Username"); }
        }
        /// <summary>
        /// Cash is text here, whereas AccountBalance.CashBalance is a double.
        /// </summary>
        private string cash;
        public string Cash
        {
            get { return this.cash; }
            set { SetProperty(ref cash, value, "Cash"); }
        }
        private string password;
        public string Password
        {
            get { return this.password; }
            set { SetProperty(ref password, value, "Password"); }
        }
        /// <summary>
        /// A public backing field. Writing it directly skips SetProperty, so no change notice is
        /// raised. The same holds for firstName and lastName.
        /// </summary>
        public string emailAddress;
        public string EmailAddress
        {
            get { return this.emailAddress; }
            set { SetProperty(ref emailAddress, value, "EmailAddress"); }
        }

        private long parentID;
        public long ParentID
        {
            get { return this.parentID; }
            set { SetProperty(ref parentID, value, "ParentID"); }
        }

        public string firstName;
        public string FirstName
        {
            get { return this.firstName; }
            set { SetProperty(ref firstName, value, "FirstName"); }
        }
        public string lastName;
        public string LastName
        {
            get { return this.lastName; }
            set { SetProperty(ref lastName, value, "LastName"); }
        }
        private string addressLine1;
        public string AddressLine1
        {
            get { return this.addressLine1; }
            set { SetProperty(ref addressLine1, value, "AddressLine1"); }
        }
        private string addressLine2;
        public string AddressLine2
        {
            get { return this.addressLine2; }
            set { SetProperty(ref addressLine2, value, "AddressLine2"); }
        }
        private string city;
        public string City
        {
            get { return this.city; }
            set { SetProperty(ref city, value, "City"); }
        }

        private string stated;
        public string Stated
        {
            get { return this.stated; }
            set { SetProperty(ref stated, value, "Stated"); }
        }

        private string zip;
        public string Zip
        {
            get { return this.zip; }
            set { SetProperty(ref zip, value, "Zip"); }
        }

        private string countryID;
        public string CountryID
        {
            get { return this.countryID; }
            set { SetProperty(ref countryID, value, "CountryID"); }
        }

        private string homePhoneNumber;
        public string HomePhoneNumber
        {
            get { return this.homePhoneNumber; }
            set { SetProperty(ref homePhoneNumber, value, "HomePhoneNumber"); }
        }

        public string CellPhoneNUmberView
        {
            get
            {
                // Shows none for a null or empty number; any other value is returned unchanged.
                return string.IsNullOrEmpty(this.CellPhoneNumber) ? "none" : this.CellPhoneNumber;
            }
        }

        private string cellPhoneNumber;
        public string CellPhoneNumber
        {
            get { return this.cellPhoneNumber; }
            set 
            { 
                // CellPhoneNUmberView is raised only when SetProperty returns true, so the display
                // text follows the number.
                if (SetProperty(ref cellPhoneNumber, value, "CellPhoneNumber"))
                {
                    NotifyPropertyChange(StrCellPhoneNUmberView);
                }
            }
        }

        private long site;
        public long Site
        {
            get { return this.site; }
            set { SetProperty(ref site, value, "Site"); }
        }

        private string referalID;
        public string ReferalID
        {
            get { return this.referalID; }
            set { SetProperty(ref referalID, value, "ReferalID"); }
        }

        /// <summary>
        /// Nested balance object. Replacing it raises AcctBalance, while changes inside it raise
        /// notices on the balance object itself.
        /// </summary>
        private AccountBalance acctBalance;

        public AccountBalance AcctBalance
        {
            get { return this.acctBalance; }
            set { SetProperty(ref acctBalance, value, "AcctBalance"); }
        }



        /// <summary>
        /// 是否已登陆
        /// </summary>
        public bool IsLogon()
        {
            // Zero or negative IDs, including the default 0, count as not logged on.
            return (this.CustomerID > 0);
        }

        private string userType;
        public string UserType
        {
            get { return this.userType; }
            set
            {
                if (SetProperty(ref userType, value, "UserType"))
                {
                    this.NotifyPropertyChange(StrUserTypeFullDescription);
                }
            }
        }

        public string UserTypeFullDescription
        {
            get
            {
                // Starts as Error, which is the result for any code not listed below, such as
                // lower-case f or X.
                var retUT = "Error";

                if (string.IsNullOrEmpty(userType))
                {
                    // A null or empty code gives an empty string, not Error.
                    retUT = "";
                }
                else if (userType.Equals("F"))
                {
                    retUT = "Free User";
                }
                else if (this.UserType.Equals("P"))
                {
                    retUT = "Paid User";
                }
                else if (userType.Equals("T"))
                {
                    retUT = "True User";
                }
                else if (userType.Equals("G"))
                {
                    retUT = "Free Group Member";
                }
                else if (userType.Equals("H"))
                {
                    retUT = "True Group Member";
                }
                else if (userType.Equals("I"))
                {
                    retUT = "Paid Group Member";
                }
                else if (userType.Equals("J"))
                {
                    retUT = "Free Sub Group Administrator";
                }
                else if (userType.Equals("K"))
                {
                    retUT = "True Sub Group Administrator";
                }
                else if (userType.Equals("L"))
                {
                    retUT = "Paid Sub Group Administrator";
                }
                else if (userType.Equals("V"))
                {
                    retUT = "Vendor Member";
                }

                return retUT;
            }
        }

        public bool IsGroupAdmin
        {
            get
            {
                return userType == "G" || userType == "H" || userType == "I";
            }
        }

        public bool IsPaidAccount
        {
            get
            {
                return userType == "P" || userType == "I";
            }
        }

        public bool IsFreeAccount
        {
            get
            {
                // True for F and G only.
                return userType == "F" || userType == "G";
            }
        }

        public bool IsFreeServiceAccount
        {
            get
            {
                return !IsPaidAccount;
            }
        }

        private DateTime createdTime;

        public DateTime CreatedTime
        {
            get { return this.createdTime; }
            set { SetProperty(ref createdTime, value, "CreatedTime"); }
        }

        /// <summary>
        /// Stored as given; nothing in this class reads it.
        /// </summary>
        private bool isAuthByAD;
        public bool IsAuthByAD
        {
            get { return this.isAuthByAD; }
            set { SetProperty(ref isAuthByAD, value, "IsAuthByAD"); }
        }



        private string subGroupID;

        public string SubGroupID
        {
            get { return this.subGroupID; }
            set { SetProperty(ref subGroupID, value, "SubGroupID"); }
        }

        /// <summary>
        /// Space and download totals are strings here, not byte counts, so formatting or arithmetic
        /// needs parsing first.
        /// </summary>
        private string totalSpace;

        public string TotalSpace
        {
            get { return this.totalSpace; }
            set { SetProperty(ref totalSpace, value, "TotalSpace"); }
        }

        private string totalDownload;

        public string TotalDownload
        {
            get { return this.totalDownload; }
            set { SetProperty(ref totalDownload, value, "TotalDownload"); }
        }

        /// <summary>
        /// Guest state is a string, not a bool; nothing here defines its accepted values.
        /// </summary>
        private string  isGuestUser;

        public string IsGuestUser
        {
            get { return this.isGuestUser; }
            set { SetProperty(ref isGuestUser, value, "IsGuestUser"); }
        }

        private string deviceID;

        public string DeviceID
        {
            get { return this.deviceID; }
            set { SetProperty(ref deviceID, value, "DeviceID"); }
        }

        /// <summary>
        /// Stored as given, with no format check on set.
        /// </summary>
        private string url;

        public string URL
        {
            get { return this.url; }
            set { SetProperty(ref url, value, "URL"); }
        }
    }
}
