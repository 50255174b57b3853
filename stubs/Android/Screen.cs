// Stand-in for the user's eyes and hands on the device's screen: reads the page shown, taps,
// types and navigates, on the main thread. Used by the example and the tests.
using System.Reflection;
using System.Text;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace StandIn;

public static class Screen
{
    /// <summary>The page on top: the last modal page, else the shell's current page.</summary>
    public static Page CurrentPage => AndroidDevice.Run(() =>
        AndroidDevice.Window!.Navigation.ModalStack.LastOrDefault() ?? Shell.Current.CurrentPage);

    static IEnumerable<Element> Shown(Page page) => page.GetVisualTreeDescendants().OfType<Element>()
        .Where(e => !AncestorsAndSelf(e).OfType<VisualElement>().Any(v => !v.IsVisible));

    static IEnumerable<Element> AncestorsAndSelf(Element element)
    {
        for (var e = element; e != null && e is not Page; e = e.Parent) yield return e;
    }

    /// <summary>The page's title, then each label, button and entry in order.</summary>
    public static string Show() => AndroidDevice.Run(() =>
    {
        var page = CurrentPage;
        var text = new StringBuilder($"== {page.Title} ==\n");
        foreach (var element in Shown(page))
        {
            var line = element switch
            {
                Label label => label.Text,
                Button button => $"[{button.Text}]" + (button.IsEnabled ? "" : " (disabled)"),
                Entry entry => $"<{entry.Placeholder}: {entry.Text}>",
                _ => null,
            };
            if (!string.IsNullOrEmpty(line)) text.AppendLine("  " + line.TrimEnd('\n').Replace("\n", "\n  "));
        }
        return text.ToString();
    });

    public static void Go(string route) => Wait(AndroidDevice.Run(() => Shell.Current.GoToAsync(route)));

    /// <summary>Lets the main thread finish what a tap started, up to its first background wait.</summary>
    static void Settle()
    {
        for (int i = 0; i < 3; i++)
        {
            Thread.Sleep(30);
            AndroidDevice.Run(() => { });
        }
    }

    /// <summary>The back key: closes the modal page on top, else goes back in the shell.</summary>
    public static void Back() => Wait(AndroidDevice.Run(() =>
        AndroidDevice.Window!.Navigation.ModalStack.Count > 0
            ? AndroidDevice.Window.Navigation.PopModalAsync()
            : Shell.Current.GoToAsync("..")));

    /// <summary>Taps the button showing text (in the row that shows row, if given), else a tappable row showing text.</summary>
    public static void Tap(string text, string? row = null)
    {
        TapNow(text, row);
        Settle();
    }

    static void TapNow(string text, string? row) => AndroidDevice.Run(() =>
    {
        var shown = Shown(CurrentPage).ToList();
        IEnumerable<Element> scope = shown;
        if (row != null)
        {
            var rowLabel = shown.OfType<Label>().FirstOrDefault(l => l.Text == row)
                ?? throw new InvalidOperationException($"No row shows '{row}'");
            scope = AncestorsAndSelf(rowLabel).Select(a => a.GetVisualTreeDescendants().OfType<Button>().FirstOrDefault(b => b.Text == text))
                .Where(b => b != null).Take(1)!;
        }
        if (scope.OfType<Button>().FirstOrDefault(b => b.Text == text) is { } button)
        {
            if (!button.IsEnabled) throw new InvalidOperationException($"Button '{text}' is disabled");
            button.SendClicked();
            return;
        }
        var label = shown.OfType<Label>().FirstOrDefault(l => l.Text == text)
            ?? throw new InvalidOperationException($"Nothing shows '{text}'");
        var tappable = AncestorsAndSelf(label).OfType<View>().FirstOrDefault(v => v.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
            ?? throw new InvalidOperationException($"'{text}' can't be tapped");
        var tap = tappable.GestureRecognizers.OfType<TapGestureRecognizer>().First();
        typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(tap, new object?[] { tappable, null });
    });

    public static void Type(string placeholder, string text) => AndroidDevice.Run(() =>
    {
        var entry = Shown(CurrentPage).OfType<Entry>().FirstOrDefault(e => e.Placeholder == placeholder)
            ?? throw new InvalidOperationException($"No entry shows '{placeholder}'");
        entry.Text = text;
    });

    static int s_dialogsSeen;

    /// <summary>Waits until a dialog not waited for before, or a label on the current page, shows text.</summary>
    public static bool WaitFor(string text, int timeoutMs = 30000) => AndroidDevice.WaitFor(() =>
    {
        lock (AndroidDevice.Dialogs)
        {
            int match = AndroidDevice.Dialogs.FindIndex(s_dialogsSeen, d => d.Contains(text));
            if (match >= 0)
            {
                s_dialogsSeen = match + 1;
                return true;
            }
        }
        return Shown(CurrentPage).OfType<Label>().Any(l => l.Text?.Contains(text) == true);
    }, timeoutMs);

    static void Wait(Task task)
    {
        if (!task.Wait(30000)) throw new TimeoutException("Navigation did not finish");
    }
}
