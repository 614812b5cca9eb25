using TALRORO.Common;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Changes the customer's password: the customer's current password is the old one.
    /// </summary>
    public class APIChangePassword : APIChangeEncrypPassword
    {
        public APIChangePassword(string newpassword, ICustomers cust)
            : base(newpassword, cust.Password, cust)
        {
        }
    }
}
