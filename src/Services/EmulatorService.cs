/*
 * Finds which Android apps are installed and starts a chosen one, optionally handing it a game
 * file. Apps are found either from a fixed table of package names or from every non-system app on
 * the device. Every method works through the PackageManager of the application context captured at
 * construction and catches its own exceptions, so failures show up as an empty list or a false
 * return plus a log line. To launch a game, the file is exposed through a FileProvider content
 * URI. An ACTION_VIEW intent is tried first, with a fallback to ACTION_SEND when no activity in
 * the target package answers the view intent.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Util;
using AndroidX.Core.Content;
using Java.IO;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SwitchToolkit.Services;

/// <summary>
/// Service for detecting and communicating with installed Switch emulators on Android
/// </summary>
public class EmulatorService
{
    /// <summary>
    /// This is the application context rather than an activity, so every StartActivity call here
    /// must add ActivityFlags.NewTask; without that flag Android refuses to start an activity from
    /// a non-activity context.
    /// </summary>
    private readonly Context _context;

    /// <summary>
    /// Known Switch emulator packages
    /// </summary>
    public static readonly Dictionary<string, string> KnownEmulators = new()
    {
        { "org.yuzu.yuzu_emu", "Yuzu" },
        { "org.yuzu.yuzu_emu.ea", "Yuzu Early Access" },
        { "org.ryujinx.android", "Ryujinx" },
        { "emu.skyline", "Skyline" },
        { "org.strato.emu", "Strato" },
        { "com.github.strato.emu", "Strato (GitHub)" }
    };

    public EmulatorService()
    {
        _context = Android.App.Application.Context;
    }

    /// <summary>
    /// Gets list of installed Switch emulators
    /// </summary>
    public List<EmulatorInfo> GetInstalledEmulators()
    {
        // Holds only entries whose lookup succeeded. An empty list means none were installed, the
        // PackageManager was missing, or every lookup failed.
        var installed = new List<EmulatorInfo>();
        var pm = _context.PackageManager;

        Log.Info("EmulatorService", "Starting emulator detection...");
        
        if (pm == null)
        {
            Log.Error("EmulatorService", "PackageManager is null!");
            return installed;
        }

        // Each table entry is looked up by its exact package name, so a build installed under any
        // other package id is not detected here; GetAllInstalledApps lists those instead.
        foreach (var emulator in KnownEmulators)
        {
            try
            {
                Log.Debug("EmulatorService", $"Checking for: {emulator.Value} ({emulator.Key})");
                // GetPackageInfo throws NameNotFoundException for a package that is not installed,
                // which is the normal not-found path below; the null test only guards the
                // binding's nullable return.
                var info = pm.GetPackageInfo(emulator.Key, 0);
                if (info != null)
                {
                    Log.Info("EmulatorService", $"✓ Found: {emulator.Value} ({emulator.Key})");
                    installed.Add(new EmulatorInfo
                    {
                        PackageName = emulator.Key,
                        DisplayName = emulator.Value,
                        IsInstalled = true
                    });
                }
            }
            catch (PackageManager.NameNotFoundException)
            {
                Log.Debug("EmulatorService", $"✗ Not found: {emulator.Value} ({emulator.Key})");
            }
            catch (Exception ex)
            {
                // Any other failure skips just this entry, so one bad lookup does not stop the
                // scan of the remaining packages.
                Log.Error("EmulatorService", $"Error checking {emulator.Key}: {ex.Message}");
            }
        }

        Log.Info("EmulatorService", $"Detection complete. Found {installed.Count} known emulators");
        return installed;
    }

    /// <summary>
    /// Gets all installed apps that could potentially be emulators
    /// </summary>
    public List<EmulatorInfo> GetAllInstalledApps()
    {
        var apps = new List<EmulatorInfo>();
        var pm = _context.PackageManager;

        if (pm == null) return apps;

        try
        {
            // MatchAll asks for every package the caller can see, but on newer Android versions
            // package visibility rules can still narrow what comes back.
            var packages = pm.GetInstalledApplications(PackageInfoFlags.MatchAll);
            
            if (packages == null || packages.Count == 0)
            {
                Log.Warn("EmulatorService", "GetInstalledApplications returned null or empty");
                return apps;
            }

            Log.Info("EmulatorService", $"GetInstalledApplications returned {packages.Count} total packages");

            foreach (var package in packages)
            {
                // Skip system apps, but include user-installed emulators
                var isSystemApp = (package.Flags & ApplicationInfoFlags.System) != 0;
                if (isSystemApp)
                    continue;

                // Skip our own app
                if (package.PackageName == _context.PackageName)
                    continue;

                try
                {
                    // If the label is null the package name is used, so DisplayName is never null.
                    // A throw here drops only this one package.
                    var appName = pm.GetApplicationLabel(package)?.ToString() ?? package.PackageName;
                    apps.Add(new EmulatorInfo
                    {
                        PackageName = package.PackageName ?? "",
                        DisplayName = appName,
                        IsInstalled = true
                    });
                }
                catch (Exception ex)
                {
                    Log.Debug("EmulatorService", $"Error getting app info for {package.PackageName}: {ex.Message}");
                }
            }

            // Sort by name
            apps = apps.OrderBy(a => a.DisplayName).ToList();
            Log.Info("EmulatorService", $"Found {apps.Count} user-installed apps (after filtering system apps)");
        }
        catch (Exception ex)
        {
            Log.Error("EmulatorService", $"Error getting installed apps: {ex.Message}\n{ex.StackTrace}");
        }

        // If the outer catch fires before the sort, the entries added so far are returned
        // unsorted. Otherwise the list is ordered by DisplayName using the default, culture-aware
        // string comparer.
        return apps;
    }

    /// <summary>
    /// Launches an emulator with a game file
    /// </summary>
    public bool LaunchGameInEmulator(string emulatorPackage, string gamePath)
    {
        // Returns true as soon as StartActivity returns, which only means Android accepted the
        // intent, not that the emulator loaded the game. Any exception, whether from FileProvider,
        // the permission grant or StartActivity, gives false.
        try
        {
            // Android-compatible intent for file launching
            Intent intent = new Intent(Intent.ActionView);
            // SetPackage restricts matching to the emulator's own activities, so no chooser is
            // shown and no other app can receive the file.
            intent.SetPackage(emulatorPackage);

            // Create a content URI for the file (Android-compatible way)
            var file = new Java.IO.File(gamePath);
            // The authority must match the one this app's FileProvider is declared with.
            // GetUriForFile throws when the path lies outside the provider's configured roots,
            // which lands in the catch and returns false.
            var contentUri = FileProvider.GetUriForFile(_context, _context.PackageName + ".fileprovider", file);
            
            // Many emulators expect ACTION_VIEW with content URI
            intent.SetDataAndType(contentUri, "application/octet-stream");
            intent.AddFlags(ActivityFlags.NewTask);
            // The grant flags on the intent pass read and write access to whichever activity
            // receives it. The explicit GrantUriPermission call below also grants the named
            // package directly.
            intent.AddFlags(ActivityFlags.GrantReadUriPermission);
            intent.AddFlags(ActivityFlags.GrantWriteUriPermission);

            // Grant permissions to the emulator
            _context.GrantUriPermission(emulatorPackage, contentUri, ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission);

            // Try to start the activity
            if (!IsIntentAvailable(intent))
            {
                // The replacement ACTION_SEND intent is not checked with IsIntentAvailable. If it
                // has no receiver either, StartActivity throws ActivityNotFoundException and the
                // method returns false.
                Log.Info("EmulatorService", $"ACTION_VIEW not available, trying ACTION_SEND");
                
                // Try ACTION_SEND as alternative
                intent = new Intent(Intent.ActionSend);
                intent.SetPackage(emulatorPackage);
                // ACTION_SEND carries the file in EXTRA_STREAM rather than in the intent data, so
                // the URI goes there and the MIME type is set on its own.
                intent.PutExtra(Intent.ExtraStream, contentUri);
                intent.SetType("application/octet-stream");
                intent.AddFlags(ActivityFlags.NewTask);
                intent.AddFlags(ActivityFlags.GrantReadUriPermission);
                intent.AddFlags(ActivityFlags.GrantWriteUriPermission);
                _context.GrantUriPermission(emulatorPackage, contentUri, ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission);
            }

            Log.Info("EmulatorService", $"Starting activity for {emulatorPackage} with URI: {contentUri}");
            _context.StartActivity(intent);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("EmulatorService", $"Failed to launch emulator: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Opens the emulator without a specific game
    /// </summary>
    public bool LaunchEmulator(string emulatorPackage)
    {
        try
        {
            // Get the launcher intent
            var pm = _context.PackageManager;
            if (pm == null) return false;

            // GetLaunchIntentForPackage returns null when the package is not installed or has no
            // launcher activity. That case returns false without logging anything.
            Intent? intent = pm.GetLaunchIntentForPackage(emulatorPackage);
            if (intent != null)
            {
                intent.AddFlags(ActivityFlags.NewTask);
                _context.StartActivity(intent);
                return true;
            }
            return false;
        }
        catch (Exception ex)
        {
            Log.Error("EmulatorService", $"Failed to launch emulator: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Checks if an intent is available
    /// </summary>
    private bool IsIntentAvailable(Intent intent)
    {
        var pm = _context.PackageManager;
        if (pm == null) return false;

        // DefaultOnly keeps only activities whose filters include CATEGORY_DEFAULT, which are the
        // ones startActivity can resolve for this intent. A single match is enough to count as
        // available.
        var list = pm.QueryIntentActivities(intent, PackageInfoFlags.DefaultOnly);
        return list != null && list.Count > 0;
    }
}

/// <summary>
/// Plain record filled in by both listing methods, and both always set IsInstalled to true.
/// </summary>
public class EmulatorInfo
{
    public string PackageName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public bool IsInstalled { get; set; }
}
