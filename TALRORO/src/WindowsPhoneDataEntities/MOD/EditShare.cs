/*
 * A bindable result of a share edit: a status, its description and the share id, each raising a
 * change notification through SetProperty when assigned.
 */
namespace TALRORO.WindowsPhoneDataEntities.MOD;


public class EditShare : BindableBase
{
    private string _status;
    private string _statusdescr;
    private string _shareID;

    public string Status
    {
        get
        {
            return _status;
        }
        set
        {
            SetProperty(ref _status, value, "Status");
        }
    }

    public string StatusDescr
    {
        get
        {
            return _statusdescr;
        }
        set
        {
            SetProperty(ref _statusdescr, value, "StatusDescr");
        }
    }

    public string ShareID
    {
        get
        {
            return _shareID;
        }
        set
        {
            SetProperty(ref _shareID, value, "ShareID");
        }
    }
}
