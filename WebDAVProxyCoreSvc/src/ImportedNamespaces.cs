/*
 * Namespaces that this part's files import but take no type from (the files compile against the
 * types of other namespaces). Declared here so that those using directives resolve.
 */
namespace DriveProxyCore.Drives { }
namespace DriveProxyCore.Util { }
namespace DriveProxyLib.Util { }
namespace DriveSvc.FuncLIb.CloudStorage { }
namespace TALRORO.Common.Myntory { }
namespace TALRORO.Common.UI { }
namespace TALRORO.WindowsPhoneDataEntities.Client { }
namespace TALRORO.WPF.GetLoginUserTask { }
namespace TALRORO.APILibrary.ViewModels { }
namespace TALRORO.APILibrary.BLL { }
namespace TALRORO.NotificationManager { }
namespace TALRORO.UserProfileManager.BLL { }
