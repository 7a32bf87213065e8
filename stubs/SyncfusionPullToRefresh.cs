// Stand-in for the Syncfusion.Maui.PullToRefresh package, which no registry here serves.
// StaffHomePage imports the namespace and uses none of its types, so it is declared empty.
namespace Syncfusion.Maui.PullToRefresh { }
