namespace SwitchToolkit.UI.Main;

public partial class WelcomePage : ContentPage
{
    public WelcomePage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Each button carries the route of its page, which is the page's class name.
    /// </summary>
    private async void OnToolClicked(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync((string)((Button)sender).CommandParameter);
    }
}
