/*
 * Namespaces that this part's files import but take no type from (the files compile against the
 * types of other namespaces). Declared here so that those using directives resolve.
 */
namespace TALRORO.WindowsPhoneDataEntities.DAO { }
namespace TALRORO.WindowsPhoneDataEntities.EO { }
namespace TALRORO.Common.Const { }
