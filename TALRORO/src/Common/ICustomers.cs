using System;

namespace TALRORO.Common
{
    /// <summary>
    /// A customer account as the API calls read and write it.
    /// </summary>
    public interface ICustomers
    {
        long CustomerID { get; set; }
        string SesID { get; set; }
        string Username { get; set; }
        string Password { get; set; }
        string EmailAddress { get; set; }
        long ParentID { get; set; }
        string FirstName { get; set; }
        string LastName { get; set; }
        string AddressLine1 { get; set; }
        string AddressLine2 { get; set; }
        string City { get; set; }
        string Stated { get; set; }
        string Zip { get; set; }
        string CountryID { get; set; }
        string HomePhoneNumber { get; set; }
        string CellPhoneNumber { get; set; }
        long Site { get; set; }
        string ReferalID { get; set; }
        string UserType { get; set; }
        DateTime CreatedTime { get; set; }
        string URL { get; set; }
    }
}
