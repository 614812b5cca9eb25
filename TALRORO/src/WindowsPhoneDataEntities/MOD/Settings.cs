/*
 * Holds one flag as a plain auto-property, so changing it raises no notification.
 */
namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    public class Settings : BindableBase
    {
        public bool ENABLETHIRDSSO { get; set; }
    }
}
