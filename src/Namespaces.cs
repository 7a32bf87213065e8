// Namespaces that StaffHomePage imports and that no package serves. The page uses no type
// from them, so each one is declared empty.
namespace SchoolPro.API.Models { }
namespace SchoolPro.Model { }
namespace SchoolPro.Core.API.Control { }
namespace SchoolPro.Core.API.Services.Interface { }
namespace SchoolPro.Core.API.Socket { }
namespace SchoolPro.BaseColor { }
namespace SchoolPro.Core.API.Data { }
namespace SchoolPro.API.GraphQLModels { }
namespace SchoolPro.API.GraphQlQueries { }
namespace SchoolPro.API.GraphQLResponseModels { }
namespace SchoolPro.Views.Online.Event { }
namespace SchoolPro.Views.Common { }
namespace SchoolPro.Helper.Speed { }
namespace SchoolPro.Model.TimeTable { }
namespace SchoolPro.ViewModels { }
namespace SchoolPro.Core { }
namespace SchoolPro.Core.API.Models.Response { }
namespace SchoolPro.Pages.BookOnline { }
namespace SchoolPro.API.GraphQLInputModels { }
