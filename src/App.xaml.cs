using LibHac;
using LibHac.Common.Keys;
using SwitchToolkit.Services;

namespace SwitchToolkit;

public partial class App : Application
{
    /// <summary>
    /// The one key service of the app. Its key set is never replaced, so keys loaded in Settings
    /// reach every service that holds GlobalKeySet.
    /// </summary>
    public static KeyManagementService KeyService { get; } = new();

    public static KeySet GlobalKeySet => KeyService.KeySet;

    public static Horizon GlobalHorizon { get; } = new(new HorizonConfiguration());

    public App()
    {
        InitializeComponent();
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var window = new Window(new AppShell());
        // The shell exists once the window is created.
        window.Created += (s, e) => PageRouter.RegisterShellPages();
        return window;
    }
}
