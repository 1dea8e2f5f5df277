/*
 * Entry point of a protocol handler executable: it finds its own folder and the app folder two
 * levels above it, and logs to a daily rolling file under Logs and to the console. It then takes
 * one of two paths. A single argument equal to the setup command registers the URL schemes in the
 * Windows registry. Any other arguments are treated as candidate URIs and given one at a time to
 * UriHandler until one succeeds. The exit code is 0 on success and 1 on failure, including when no
 * arguments are given.
 */
using System;
using System.IO;

using SkyFrost.Base;

using Serilog;

namespace AppProtocolHandler;

/// <summary>
/// Paths are derived once from the running executable. appRoot is the grandparent of the handler
/// folder, so a handler at &lt;root&gt;/a/b/handler.exe gives appRoot &lt;root&gt;, where
/// GetAppExePath looks for the app.
/// </summary>
public readonly struct HandlerDirectories
{
    public readonly string appRoot;
    public readonly string handlerRoot;
    public readonly string handlerExePath;

    /// <summary>
    /// Throws if the process path or its directory cannot be determined, so the later path joins
    /// can assume non-null strings.
    /// </summary>
    public HandlerDirectories() 
    {
        handlerExePath = Environment.ProcessPath ?? throw new Exception("Cannot start with invalid Process Path");
        handlerRoot = Path.GetDirectoryName(handlerExePath) ?? throw new Exception("Cannot start with invalid Process Path");
        appRoot = Path.GetFullPath(Path.Combine(handlerRoot, "..", ".."));
    }
    public string GetAppExePath(IPlatformProfile platform) => Path.Combine(appRoot, $"{platform.Name}.exe");
}


public static class Program
{
    static private IPlatformProfile Platform = PlatformProfile.RESONITE;
    const int SUCCESS = 0;
    const int FAILURE = 1;

    static void Main(string[] args)
    {
        var directories = new HandlerDirectories();
        // Relative paths then resolve against the handler folder, whichever directory the shell
        // launched it from.
        Directory.SetCurrentDirectory(directories.handlerRoot);
        var log = new Serilog.LoggerConfiguration()
            .WriteTo.File(Path.Combine(directories.handlerRoot, "Logs", "Log.log"), rollingInterval: Serilog.RollingInterval.Day)
            .WriteTo.Console()
            .CreateLogger();

        log.Information("Starting up {name} Protocol Handler, with args: {args}", Platform.Name, args);

        if (args.Length == 0)
        {
            log.Information("No arguments provided, Exiting");
            Environment.Exit(FAILURE);
            return;
        }

        // now handle our commands, either set up ourselves or passing in some URIs
        if (args.Length == 1 && args[0].ToLowerInvariant() == SetupProtocolsWindows.SETUP_COMMAND)
        {
            // Setup runs only for exactly one argument, compared after lowercasing, so "SETUP"
            // also runs it.
            Environment.Exit(Setup(log, directories));
        }
        else
        {
            Environment.Exit(Handle(log, directories, args));
        }
    }

    static int Handle(Serilog.ILogger log, HandlerDirectories directories, string[] args)
    {
        var uriHandler = new UriHandler(Platform, log, directories);
        var success = false;
        foreach (var argument in args)
        {
            // Arguments that are not absolute URIs are skipped without logging. The first URI the
            // handler accepts ends the loop, so any later arguments are ignored.
            if (Uri.TryCreate(argument, UriKind.Absolute, out var uri) && uri != null)
            {
                success = uriHandler.Handle(uri);
                if (success) break;
            }
        }
        if (success)
        {
            log.Information("Successfully handled a compatible Uri, Exiting.");
        }
        else
        {
            log.Information("Unsuccessful handling of a uri. Exiting.");
        }
        return success ? SUCCESS : FAILURE;
    }

    static int Setup(Serilog.ILogger log, HandlerDirectories directories)
    {
        // Registration exists only for Windows, so other systems get the failure code without a
        // log entry.
        if (!OperatingSystem.IsWindows()) return FAILURE;

        // Registry errors surface as exceptions and become the failure exit code here.
        try
        {
            var result = new SetupProtocolsWindows(Platform, log, directories).RunSetup();
            return result ? SUCCESS : FAILURE;
        }
        catch (Exception ex)
        {
            log.Error(ex, "Failed to setup, Windows Protocol Handlers");
            return FAILURE;
        }
    }
}
