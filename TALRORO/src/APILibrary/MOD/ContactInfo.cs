/*
 * Bindable record for one contact: id, name, addresses, phone numbers, company, note, creation
 * time and photo id. Every property setter goes through SetProperty, so each change can notify
 * bound views.
 */
using TALRORO.WindowsPhoneDataEntities.MOD;
using System.Runtime.CompilerServices;

namespace TALRORO.APILibrary.MOD
{
    public class ContactInfo : BindableBase
    {
        /// <summary>
        /// ContactID is a long and is 0 until it is set.
        /// </summary>
        private long contactID;
        public long ContactID
        {
            get { return contactID; }
            set { SetProperty(ref contactID, value); }
        }
        private string email;
        public string Email
        {
            get { return email; }
            set { SetProperty(ref email, value); }
        }
        private string firstname;
        public string Firstname
        {
            get { return firstname; }
            set { SetProperty(ref firstname, value); }
        }
        private string lastname;
        public string Lastname
        {
            get { return lastname; }
            set { SetProperty(ref lastname, value); }
        }
        private string addressline1;
        public string Addressline1
        {
            get { return addressline1; }
            set { SetProperty(ref addressline1, value); }
        }
        private string addressline2;
        public string Addressline2
        {
            get { return addressline2; }
            set { SetProperty(ref addressline2, value); }
        }
        private string city;
        public string City
        {
            get { return city; }
            set { SetProperty(ref city, value); }
        }
        /// <summary>
        /// StateID and CountryID are ints, while Zip and the phone numbers are strings, so leading
        /// zeros and symbols in those survive.
        /// </summary>
        private int stateID;
        public int StateID
        {
            get { return stateID; }
            set { SetProperty(ref stateID, value); }
        }
        private string zip;
        public string Zip
        {
            get { return zip; }
            set { SetProperty(ref zip, value); }
        }
        private int countryID;
        public int CountryID
        {
            get { return countryID; }
            set { SetProperty(ref countryID, value); }
        }
        private string homePhoneNumber;
        public string HomePhoneNumber
        {
            get { return homePhoneNumber; }
            set { SetProperty(ref homePhoneNumber, value); }
        }
        private string cellPhoneNumber;
        public string CellPhoneNumber
        {
            get { return cellPhoneNumber; }
            set { SetProperty(ref cellPhoneNumber, value); }
        }
        private string workPhoneNumber;
        public string WorkPhoneNumber
        {
            get { return workPhoneNumber; }
            set { SetProperty(ref workPhoneNumber, value); }
        }
        private string companyName;
        public string CompanyName
        {
            get { return companyName; }
            set { SetProperty(ref companyName, value); }
        }
        /// <summary>
        /// CreateTime is kept as a string rather than a DateTime. Any parsing or formatting of it
        /// happens outside this class.
        /// </summary>
        private string createTime;
        public string CreateTime
        {
            get { return createTime; }
            set { SetProperty(ref createTime, value); }
        }
        private string note;
        public string Note
        {
            get { return note; }
            set { SetProperty(ref note, value); }
        }
        /// <summary>
        /// PhotoID is a long id, not image data. It stays 0 until it is assigned.
        /// </summary>
        private long photoID;
        public long PhotoID
        {
            get { return photoID; }
            set { SetProperty(ref photoID, value); }
        }

    }

}
