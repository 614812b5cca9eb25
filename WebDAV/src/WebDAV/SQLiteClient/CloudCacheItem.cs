/*
 * One CloudCache entry: whether the item at a path may be shared again (reshared) by a customer.
 */
namespace WebDAV.SQLiteClient
{
    public class CloudCacheItem
    {
        public CloudCacheItem(string path, long customerID, bool bReshare)
        {
            Path = path;
            CustomerID = customerID;
            BReshare = bReshare;
        }

        public string Path { get; private set; }

        public long CustomerID { get; private set; }

        public bool BReshare { get; private set; }
    }
}
