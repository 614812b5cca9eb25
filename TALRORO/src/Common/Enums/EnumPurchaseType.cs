namespace TALRORO.Common.Enums
{
    public enum EnumPurchaseType
    {
        Purchase = 0,
        Deposit = 1
    }
}
