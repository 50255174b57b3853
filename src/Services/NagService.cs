using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using SwitchToolkit;

namespace SwitchToolkit.Services;

/// <summary>
/// Service to handle the nag screen and check registration status.
/// </summary>
public static class NagService
{
    /// <summary>
    /// Checks if the app is registered.
    /// </summary>
    public static bool IsRegistered()
    {
        // A missing preference counts as unregistered.
        return Preferences.Get("app_registered", false);
    }

    /// <summary>
    /// Shows the nag screen as a modal page for unregistered users.
    /// </summary>
    public static async Task ShowNagBeforeAction(Page currentPage, string actionName)
    {
        if (IsRegistered())
            return;

        // Navigate to nag screen
        var nagPage = new SplashPage(showRegisterButton: true);
        // This returns once the modal page is pushed, not when it is dismissed.
        await currentPage.Navigation.PushModalAsync(nagPage, animated: false);

        Android.Util.Log.Info("NagService", $"Nag screen shown for action: {actionName}, waiting for completion...");
    }
}
