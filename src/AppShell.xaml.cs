/*
 * Builds the Shell from its XAML, then registers a route for each page type under its class name,
 * so Shell navigation can create a page from a string such as "MergeNspPage".
 */
using SwitchToolkit.UI.Main;
using SwitchToolkit.UI.Tools;
using SwitchToolkit.UI.Settings;

namespace SwitchToolkit
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            // Loads the XAML-defined shell before any routes are added.
            InitializeComponent();
            
            // Register routes for navigation
            Routing.RegisterRoute(nameof(WelcomePage), typeof(WelcomePage));
            // Each route name comes from nameof on the type, so renaming a page class renames its
            // route, and any navigation string that still uses the old name stops resolving.
            Routing.RegisterRoute(nameof(PckToNspPage), typeof(PckToNspPage));
            Routing.RegisterRoute(nameof(UnpackNspPage), typeof(UnpackNspPage));
            Routing.RegisterRoute(nameof(CreateXciPage), typeof(CreateXciPage));
            Routing.RegisterRoute(nameof(DecryptNcaPage), typeof(DecryptNcaPage));
            Routing.RegisterRoute(nameof(NcaFsExtractorPage), typeof(NcaFsExtractorPage));
            Routing.RegisterRoute(nameof(ConvertPropertiesPage), typeof(ConvertPropertiesPage));
            Routing.RegisterRoute(nameof(MergeNspPage), typeof(MergeNspPage));
            Routing.RegisterRoute(nameof(TitleKeyManagerPage), typeof(TitleKeyManagerPage));
            Routing.RegisterRoute(nameof(HomebrewManagerPage), typeof(HomebrewManagerPage));
            Routing.RegisterRoute(nameof(SetSelectPage), typeof(SetSelectPage));
            Routing.RegisterRoute(nameof(SettingsPage), typeof(SettingsPage));
            Routing.RegisterRoute(nameof(FileManagerPage), typeof(FileManagerPage));
            Routing.RegisterRoute(nameof(LibHacPage), typeof(LibHacPage));
        }
    }
}
