/*
 * The app's root Shell; InitializeComponent builds its contents from the paired XAML.
 */
namespace UIMock;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
    }
}
