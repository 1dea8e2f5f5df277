/*
 * Registers the platform's app, record and session URL schemes for the current user in the Windows
 * registry, so that opening such a link makes the shell run this handler executable. RunSetup logs
 * and calls SetupAssociations, which resolves the app and handler paths and writes one key tree
 * per scheme under the current user's Software\Classes. Each tree holds a display name, the URL
 * Protocol marker, two metadata values, an icon taken from the app executable, and a
 * shell\open\command that passes the clicked link as one quoted argument. HasSteam is a separate
 * static check that looks for a steam class key.
 */
using System;
using System.Runtime.Versioning;

using Microsoft.Win32;

using Serilog;

using SkyFrost.Base;

namespace AppProtocolHandler;

[SupportedOSPlatform("windows")]
public class SetupProtocolsWindows
{
    /// <summary>
    /// Program compares this against a lowercased argument, so it must stay lowercase to match.
    /// </summary>
    public const string SETUP_COMMAND = "setup";

    readonly IPlatformProfile Platform;
    readonly ILogger Log;
    readonly HandlerDirectories Directories;

    public const string PROTOCOL_KEY_NAME = "ProtocolVersion";

    public SetupProtocolsWindows(IPlatformProfile platform, ILogger logger, HandlerDirectories directories)
    {
        Platform = platform;
        Directories = directories;
        Log = logger;
    }

    public bool RunSetup()
    {
        Log.Information("Setting up {name} Windows Protocols in the Registry.", Platform.Name);
        return SetupAssociations();
    }

    bool SetupAssociations()
    {
        string appExePath = Directories.GetAppExePath(Platform);
        string protocolHandlerExePath = Directories.handlerExePath;

        Log.Information("Using App Path: {appPath}", appExePath);
        Log.Information("Using Handler Path: {protocolHandlerPath}", protocolHandlerExePath);

        // Each scheme gets its own key tree. The loop continues past a scheme whose registry root
        // could not be opened, and true is returned once it ends.
        string[] protocols = [Platform.AppScheme, Platform.RecordScheme, Platform.SessionScheme];
        foreach (var protocol in protocols)
        {
            SetupAssociation(protocol, appExePath, protocolHandlerExePath);
        }

        Log.Information("Registration successful!");
        return true;
    }

    /// <summary>
    /// true selects HKEY_CLASSES_ROOT, which HasSteam reads. false opens the current user's
    /// Software\Classes for writing and yields null if either subkey is missing.
    /// </summary>
    static RegistryKey? GetRegistryRoot(bool useClassesRoot)
    {
        if (useClassesRoot) return Registry.ClassesRoot;
        return Registry.CurrentUser.OpenSubKey("Software", true)?.OpenSubKey("Classes", true);
    }

    // Set metadata on a key so that no external program causes us issues :fingercrossed:
    static void AddMetaData(RegistryKey location, string appExePath)
    {
        // use reserved casing here so we're never case ambiguous with anything else
        location.SetValue(PROTOCOL_KEY_NAME, 1);
        location.SetValue("RegisteredAppPath", appExePath);
    }

    void SetupAssociation(string protocol, string appExePath, string protocolHandlerPath)
    {
        Log.Information("Setting up {protocol} with {name} handler.", protocol, Platform.Name);
        var root = GetRegistryRoot(false);
        if (root == null)
        {
            LogRegistrationFailure();
            return;
        }

        // CreateSubKey opens the key if it already exists, so running setup again overwrites the
        // values in place.
        var protocolKey = root.CreateSubKey(protocol.ToLowerInvariant(), writable: true);
        protocolKey.SetValue(null, $"URL:{protocol} link");
        protocolKey.SetValue("URL Protocol", "");
        AddMetaData(protocolKey, appExePath);

        var defaultIconKey = protocolKey.CreateSubKey("DefaultIcon", true);
        // The ",1" suffix selects the icon resource at index 1 inside the app executable.
        defaultIconKey.SetValue(null, $"\"{appExePath},1\"");

        var shellKey = protocolKey.CreateSubKey("shell", true);
        shellKey.SetValue(null, "open");
        var commandKey = shellKey.CreateSubKey("open", true).CreateSubKey("command", true);
        // The shell replaces %1 with the full clicked URL. The quotes keep a path or URL that
        // contains spaces as a single argument.
        commandKey.SetValue(null, $"\"{protocolHandlerPath}\" \"%1\"");
    }

    void LogRegistrationFailure()
    {
        Log.Information("{name} Protocol Registration failed, please run: {processPath} setup manually.", Platform.Name, Environment.ProcessPath);
    }

    public static bool HasSteam()
    {
        try
        {
            // A missing key or any registry error counts as no Steam.
            var key = GetRegistryRoot(true)?.OpenSubKey(@"steam");
            if (key == null) return false;

            return key.SubKeyCount > 0;
        }
        catch
        {
            return false;
        }
    }
}
