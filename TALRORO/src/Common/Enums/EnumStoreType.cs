namespace TALRORO.Common.Enums
{
    public enum EnumStoreType
    {
        Microsoft = 0,
        GoogleStore = 1
    }
}
