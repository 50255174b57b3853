/*
 * Writes page templates for five pages straight into the current Shell's non-public _itemTemplates
 * dictionary through reflection. The keys are the same class-name strings AppShell uses for its
 * routes. If the field is missing, its value is null, or the value is not an IDictionary, the
 * method writes an error line to debug output and returns without registering anything. Any
 * exception thrown along the way is caught and logged the same way.
 */
using SwitchToolkit.UI.Main;
using SwitchToolkit.UI.Tools;
using SwitchToolkit.UI.Settings;

namespace SwitchToolkit
{
    public class PageRouter
    {
        /// <summary>
        /// Registers top-level pages in Shell's internal dictionary.
        /// This makes them available as direct Shell navigation targets.
        /// </summary>
        public static void RegisterShellPages()
        {
            try
            {
                var shellType = typeof(Shell);
                // The field is looked up by name among Shell's own non-public instance members, so
                // a Shell without it makes GetField return null.
                var itemTemplatesDict = shellType.GetField("_itemTemplates", 
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                
                if (itemTemplatesDict == null)
                {
                    System.Diagnostics.Debug.WriteLine("[PageRouter] ERROR: Cannot find _itemTemplates field in Shell");
                    return;
                }
                
                // The value is read from Shell.Current, so this must run once a Shell is current;
                // with none, GetValue on this instance field throws and the catch logs it.
                var dictValue = itemTemplatesDict.GetValue(Shell.Current);
                if (dictValue == null)
                {
                    System.Diagnostics.Debug.WriteLine("[PageRouter] ERROR: _itemTemplates is null");
                    return;
                }
                
                var itemTemplates = dictValue as System.Collections.IDictionary;
                if (itemTemplates == null)
                {
                    System.Diagnostics.Debug.WriteLine("[PageRouter] ERROR: _itemTemplates is not a dictionary");
                    return;
                }

                var newTemplate = new DataTemplate(() => new MergeNspPage());
                // The indexer adds the key or replaces an existing entry, so calling this method
                // again just swaps in fresh templates; each template builds a new page instance
                // whenever its content is created.
                itemTemplates["MergeNspPage"] = newTemplate;
                System.Diagnostics.Debug.WriteLine("[PageRouter] Registered MergeNspPage");

                newTemplate = new DataTemplate(() => new TitleKeyManagerPage());
                itemTemplates["TitleKeyManagerPage"] = newTemplate;
                System.Diagnostics.Debug.WriteLine("[PageRouter] Registered TitleKeyManagerPage");

                newTemplate = new DataTemplate(() => new HomebrewManagerPage());
                itemTemplates["HomebrewManagerPage"] = newTemplate;
                System.Diagnostics.Debug.WriteLine("[PageRouter] Registered HomebrewManagerPage");

                newTemplate = new DataTemplate(() => new SetSelectPage());
                itemTemplates["SetSelectPage"] = newTemplate;
                System.Diagnostics.Debug.WriteLine("[PageRouter] Registered SetSelectPage");

                newTemplate = new DataTemplate(() => new SettingsPage());
                itemTemplates["SettingsPage"] = newTemplate;
                System.Diagnostics.Debug.WriteLine("[PageRouter] Registered SettingsPage");
                
                // Verify they're actually registered
                System.Diagnostics.Debug.WriteLine($"[PageRouter] Dictionary now contains {itemTemplates.Count} entries");
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[PageRouter] ERROR: {ex.Message}");
            }
        }
    }
}
