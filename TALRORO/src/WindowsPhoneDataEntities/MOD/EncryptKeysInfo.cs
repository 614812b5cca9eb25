/*
 * A bindable pair of private and public key strings; each setter raises a change notification
 * through SetProperty so bound views refresh.
 */
namespace TALRORO.WindowsPhoneDataEntities.MOD;

public class EncryptKeysInfo : BindableBase
{
    private string privateKey;
    private string publicKey;

    public string PrivateKey
    {
        get
        {
            return privateKey;
        }
        set
        {
            this.SetProperty(ref privateKey, value, "PrivateKey");
        }
    }

    public string PublicKey
    {
        get
        {
            return publicKey;
        }
        set
        {
            SetProperty(ref publicKey, value, "PublicKey");
        }
    }
}
