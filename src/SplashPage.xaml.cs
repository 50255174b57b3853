namespace SwitchToolkit;

/// <summary>
/// The nag page shown to an unregistered app before an action.
/// </summary>
public partial class SplashPage : ContentPage
{
    private const string RegistrationProductId = "switchtoolkit_registration";

    public SplashPage(bool showRegisterButton)
    {
        InitializeComponent();
        RegisterBtn.IsVisible = showRegisterButton;
    }

    private async void OnContinueClicked(object sender, EventArgs e)
    {
        await Navigation.PopModalAsync(animated: false);
    }

    /// <summary>
    /// Asks the store for the registration purchase. The registration itself is not recorded
    /// here, so the app stays unregistered.
    /// </summary>
    private async void OnRegisterClicked(object sender, EventArgs e)
    {
        var paid = await Billing.PurchaseClient.PurchaseAsync(RegistrationProductId);
        MessageLabel.Text = paid
            ? "✅ Purchase completed."
            : "❌ Purchase not completed. The app is still not registered.";
    }
}
