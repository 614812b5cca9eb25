namespace SEShared
{
    /// <summary>
    /// HRESULT values returned from COM methods declared as int.
    /// </summary>
    public static class HRESULT
    {
        public const int S_OK = 0;
    }
}
