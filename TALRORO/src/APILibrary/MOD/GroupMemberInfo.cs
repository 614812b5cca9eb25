/*
 * Bindable model for one group member: customer id, user name, email address, parent id and
 * sub-group id. Each setter goes through SetProperty.
 */
using TALRORO.WindowsPhoneDataEntities.MOD;
using System.Runtime.CompilerServices;




namespace TALRORO.APILibrary.MOD
{
    public class GroupMemberInfo : BindableBase
    {
      
        private long customerID;
        public long CustomerID
        {
            get { return customerID; }
            set { SetProperty(ref customerID, value); }
        }

        private string userName;
        public string UserName
        {
            get { return userName; }
            set { SetProperty(ref userName, value); }
        }

        private string emailAddress;
        public string EmailAddress
        {
            get { return emailAddress; }
            set { SetProperty(ref emailAddress, value); }
        }
        /// <summary>
        /// ParentID and SubGroupID are longs that stay 0 until they are set.
        /// </summary>
        private long parentID;
        public long ParentID
        {
            get { return parentID; }
            set { SetProperty(ref parentID, value); }
        }

        private long subGroupID;
        public long SubGroupID
        {
            get { return subGroupID; }
            set { SetProperty(ref subGroupID, value); }
        }
    }
}
