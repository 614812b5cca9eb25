namespace TALRORO.Common.Enums
{
    public enum EnumPasswordType
    {
        PasswordType_Login = 0
    }
}
