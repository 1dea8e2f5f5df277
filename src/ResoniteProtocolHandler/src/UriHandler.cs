using System;
using System.IO;

using FrooxEngine.Commands;

using Microsoft.AspNetCore.WebUtilities;

using Serilog;

using SkyFrost.Base;

namespace AppProtocolHandler;

public class UriHandler
{
    readonly ILogger Log;
    readonly HandlerDirectories Directories;

    private IPlatformProfile Platform { get; set; }
    /// <summary>
    /// Keys are checked in this order, so when a query has both, the world value is used.
    /// </summary>
    private readonly static string[] ValidQueryKeys = ["world", "session"];
    private string[] ValidSchemes { get; set; }

    public UriHandler(IPlatformProfile platform, ILogger logger, HandlerDirectories directories)
    {
        Log = logger;
        Platform = platform;
        Directories = directories;
        ValidSchemes = [Platform.SessionScheme, Platform.RecordScheme];
    }

    public bool Handle(Uri uri)
    {
        Log.Information("Processing valid URI: {uri}", uri);
        if (ValidSchemes.Contains(uri.Scheme))
        {
            Log.Information("Valid Scheme, launching this URL");
            return SendOrLaunch(new OpenURL(uri));
        }
        else if (uri.Scheme == Platform.AppScheme)
        {
            Log.Information("{appScheme} URL found, launching it", Platform.AppScheme);
            return HandleAppURI(uri);
        }

        Log.Information("Invalid URI Scheme: {scheme}", uri.Scheme);
        return false;
    }

    bool Handle(string uriStr) => Uri.TryCreate(uriStr, UriKind.Absolute, out var uri) && Handle(uri);

    bool HandleAppURI(Uri uri)
    {
        // Query includes the leading "?", which ParseQuery accepts. A URI without a query has
        // nothing to unwrap and fails.
        if (string.IsNullOrEmpty(uri.Query)) return false;

        var parsedQuery = QueryHelpers.ParseQuery(uri.Query);
        foreach (var validKey in ValidQueryKeys)
        {
            // we've found a key our URI uses
            if (parsedQuery.TryGetValue(validKey, out var toHandle))
            {
                // For example, an app URI with ?session=<session link> sends that link back to
                // Handle(string), which returns false if it is not absolute. An inner app-scheme
                // link would be unwrapped again.
                return Handle(toHandle!);
            }
        }

        return false;
    }

    bool SendOrLaunch(OpenURL command)
    {
        if (SendCommand(command))
        {
            Log.Information("Successfully sent Open Command to running copy of {name}.", Platform.Name);
            return true;
        }

        Log.Information("We couldn't find {name} running, we'll try to launch it using your URI", Platform.Name);
        return LaunchAppAndJoin(command.URL);
    }

    bool SendCommand(BaseCommand? commandObject)
    {
        if (commandObject != null && CommandInterface.IsCommandServerRunning)
        {
            // The command goes to the fixed port given here, and true is returned as soon as the
            // send call returns.
            CommandInterface.SendCommand(commandObject, 41245);
            return true;
        }
        return false;
    }

    bool LaunchAppAndJoin(Uri toJoin)
    {
        System.Diagnostics.ProcessStartInfo startInfo;
        if (OperatingSystem.IsWindows() && SetupProtocolsWindows.HasSteam())
        {
            var arguments = $"-Open {Uri.EscapeDataString(toJoin.ToString())}";
            var uri = $"steam://rungameid/2519830//{arguments}";
            startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = uri,
                UseShellExecute = true
            };
            Log.Information("Detected Steam, launching App with Steam. Using uri: {uri}", uri);
        }
        else
        {
            var appExePath = Directories.GetAppExePath(Platform);
            if (!File.Exists(appExePath))
            {
                Log.Error("Couldn't find {name} at {appPath}, unable to process Uri",Platform.Name, appExePath);
                return false;
            }

            startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = appExePath,
                UseShellExecute = true,
                Arguments = $"-Open {toJoin.AbsoluteUri}"
            };
            Log.Information("Launching app without steam at: {appPath}", appExePath);
        }

        try
        {
            var process = System.Diagnostics.Process.Start(startInfo);
            // Start can return null when no new process is created, and that counts as failure.
            return process != null;
        }
        catch (Exception ex)
        {
            Log.Warning("Failed to start {name}", Platform.Name);
            Log.Warning(ex.ToString());
            return false;
        }
    }
}
