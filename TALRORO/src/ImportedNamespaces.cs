/*
 * Namespaces that this project's files import but take no type from (the files compile against the
 * types of other namespaces). Declared here so that those using directives resolve.
 */
namespace TALRORO.Common.Enum { }
namespace TALRORO.WindowsPhoneDataEntities.EnumConstant { }
namespace TALRORO.WindowsPhoneDataEntities.DTO { }
namespace TALRORO.APILibrary.DataBase { }
namespace TALRORO.Common.Classes { }
