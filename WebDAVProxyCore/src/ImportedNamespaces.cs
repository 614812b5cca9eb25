/*
 * Namespaces that this part's files import but take no type from (the files compile against the
 * types of other namespaces). Declared here so that those using directives resolve.
 */
namespace TALRORO.APILibrary.APIEntity.Common { }
namespace WebDAVProxyCore.HttpSocket { }
namespace DriveSqliteClient.Database { }
namespace TALRORO.Common.Model.DataSet { }
namespace WellaNo.SyncEngine { }
namespace WebDAVProxyCore.APISvc.API { }
namespace WebDAVProxyCore.APISvc.WP.DataContract { }
namespace WebDAVProxyCore.Client { }
namespace WebDAVProxyCore.DB { }
namespace TALRORO.Common.Util.Cache { }
