namespace TALRORO.Common.APIUtil
{
    /// <summary>
    /// Base of the API facades.
    /// </summary>
    public class APIUtilBase
    {
        public APIUtilBase()
        {
        }
    }
}
