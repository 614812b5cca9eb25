namespace TALRORO.Common.Enums
{
    public enum EnumCameraType
    {
        CameraType_None = 0
    }
}
