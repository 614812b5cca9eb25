/*
 * Bindable contact group with a name, a numeric id and a list of its contacts.
 */
using TALRORO.WindowsPhoneDataEntities.MOD;
using System.Collections.Generic;
using System.Runtime.CompilerServices;



namespace TALRORO.APILibrary.MOD
{
    public class ContactGroupInfo : BindableBase
    {
        
        private string strGroupName;
        private long groupID;
        /// <summary>
        /// A public field rather than a property, so adding or removing contacts raises no change
        /// notification. It starts as an empty list, not null.
        /// </summary>
        public List<ContactInfo> contactList = new List<ContactInfo>();

        public string GroupName
        {
            get { return strGroupName; }
            set { SetProperty(ref strGroupName, value); }
        }

        public long GroupID
        {
            get { return groupID; }
            set { SetProperty(ref groupID, value); }
        }
    }
}
