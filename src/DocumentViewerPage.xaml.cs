namespace UIMock;

// Shows one stored document, opened modally from the profile page.
public partial class DocumentViewerPage : ContentPage
{
    public DocumentViewerPage(string url, string title)
    {
        InitializeComponent();
        lblTitle.Text = title;
        webView.Source = url;
    }

    private async void OnCloseClicked(object sender, EventArgs e)
    {
        await Navigation.PopModalAsync();
    }
}
