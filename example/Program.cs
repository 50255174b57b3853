// The host's part: starts the app the way Android does (MainApplication, then MainActivity, then
// the window with AppShell) on the device stand-in, then reads the user's commands, one a line:
//   show | go ROUTE | back | tap TEXT [ROW] | type PLACEHOLDER TEXT | pick PATH | answer TEXT | wait TEXT
using System;
using System.Collections.Generic;
using StandIn;

AndroidDevice.Start(typeof(SwitchToolkit.MainApplication).Assembly);

var ahead = new Queue<string>();
string? line;
while ((line = ahead.Count > 0 ? ahead.Dequeue() : Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0) continue;
    var parts = line.Split(' ', 2);
    var arg = parts.Length > 1 ? parts[1] : "";
    Console.WriteLine($"> {line}");
    // With piped input, the answers and picks written right after a command are what the user
    // gives to the dialogs and pickers that command opens, so they are queued before it runs.
    if (Console.IsInputRedirected && parts[0] is "tap" or "go" or "back")
    {
        string? next;
        while ((next = Console.ReadLine()) != null)
        {
            var nextParts = next.Trim().Split(' ', 2);
            if (nextParts[0] is not ("answer" or "pick") || nextParts.Length < 2)
            {
                ahead.Enqueue(next);
                break;
            }
            Console.WriteLine($"> {next.Trim()}");
            (nextParts[0] == "answer" ? AndroidDevice.Answers : AndroidDevice.Picks).Enqueue(nextParts[1]);
        }
    }
    try
    {
        switch (parts[0])
        {
            case "show": Console.Write(Screen.Show()); break;
            case "go": Screen.Go(arg); break;
            case "back": Screen.Back(); break;
            case "tap": Tap(arg); break;
            case "type":
                var typed = arg.Split(' ', 2);
                Screen.Type(typed[0], typed.Length > 1 ? typed[1] : "");
                break;
            case "pick": AndroidDevice.Picks.Enqueue(arg); break;
            case "answer": AndroidDevice.Answers.Enqueue(arg); break;
            case "wait":
                if (!Screen.WaitFor(arg)) Console.WriteLine($"(timed out waiting for '{arg}')");
                break;
            default: Console.WriteLine($"unknown command: {parts[0]}"); break;
        }
    }
    catch (Exception e)
    {
        Console.WriteLine($"error: {e.Message}");
    }
}

// "tap TEXT" taps what shows TEXT; "tap TEXT ROW" taps the button TEXT in the row that shows ROW,
// where TEXT is the first word.
static void Tap(string arg)
{
    try
    {
        Screen.Tap(arg);
    }
    catch (InvalidOperationException) when (arg.Contains(' '))
    {
        var words = arg.Split(' ', 2);
        Screen.Tap(words[0], words[1]);
    }
}
