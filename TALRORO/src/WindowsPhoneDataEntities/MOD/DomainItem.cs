/*
 * A bindable node for a tree of domain entries. Each node holds display data (name, colour, OU
 * path, type), a parent id, a parent link and a child collection. Every setter goes through
 * BindableBase.SetProperty so bound views see changes. ParentID, Parent and SubItems are set
 * separately and nothing here keeps them in step, so callers must fill all three themselves.
 */
namespace TALRORO.WindowsPhoneDataEntities.MOD;


using System.Collections.ObjectModel;

public class DomainItem : BindableBase
{
    private int forecolor = 789259;
    private string id;
    private string name;
    private string ouPath = string.Empty;
    private int deepIndex;
    private string parentID;
    private DomainItem parent;



    private const string strName = "Name";
    private const string strParentID = "ParentID";
    private const string strParent = "Parent";
    private const string strDeepIndex = "DeepIndex";
    private const string strImageIcon = "ImageIcon";

    /// <summary>
    /// Created once and never replaced, so bindings to SubItems stay attached for the node's whole
    /// lifetime.
    /// </summary>
    private ObservableCollection<DomainItem> subItems = new ObservableCollection<DomainItem>();

    public int ForeColor
    {
        get
        {
            return forecolor;
        }
        set
        {
            this.SetProperty(ref forecolor, value, "ForeColor");
        }
    }

    public string ID
    {
        get
        {
            return id;
        }
        set
        {
            this.SetProperty(ref id, value, "ID");
        }
    }

    public string Name
    {
        get
        {
            return name;
        }
        set
        {
            this.SetProperty(ref this.name, value, strName);
        }
    }

    public string OuPath
    {
        get
        {
            return ouPath;
        }
        set
        {
            this.SetProperty(ref ouPath, value, "OuPath");
        }
    }

    public int TypeId
    {
        get
        {
            return deepIndex;
        }
        set
        {
            // TypeId is stored in the deepIndex field, and TypeId is the only member that reads or
            // writes that field.
            this.SetProperty(ref deepIndex, value, "TypeId");
            // ImageIcon is raised after every set, even when SetProperty found the value
            // unchanged, so anything derived from the type is re-read each time.
            this.NotifyPropertyChange(strImageIcon);
        }
    }

    public string ParentID
    {
        get
        {
            return parentID;
        }
        set
        {
            this.SetProperty(ref parentID, value, strParentID);
        }
    }

    public DomainItem Parent
    {
        get
        {
            return parent;
        }
        set
        {
            this.SetProperty(ref parent, value, strParent);
        }
    }

    public ObservableCollection<DomainItem> SubItems
    {
        get
        {
            return subItems;
        }
    }

}
