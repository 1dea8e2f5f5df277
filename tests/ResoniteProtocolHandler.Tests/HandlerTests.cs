/*
 * Tests the protocol handler end to end by running its built executable with link arguments and
 * checking its exit code, its output and what the Resonite.exe beside it writes to Resonite.log.
 * The constructor builds a fresh temporary layout and Dispose deletes it, so each test starts with
 * no log. One test listens on port 41245 itself and expects an OpenURL line instead of a launch.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

using Xunit;

namespace AppProtocolHandler.Tests;

// Each test starts the built handler executable from a temporary layout: the handler in <root>/Tools/ProtocolHandler/,
// the stand-in app in <root>/Resonite.exe. One class, so the test that listens on the command port never runs beside the others.
public class HandlerTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own directory.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("resonite-handler-").FullName;
    readonly string handlerDir;

    public HandlerTests()
    {
        handlerDir = Directory.CreateDirectory(Path.Combine(root, "Tools", "ProtocolHandler")).FullName;
        // Every build output file goes into the handler folder, Resonite.exe included; the test
        // that deletes only the root copy shows that the root copy is the one the handler needs.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory))
        {
            File.Copy(file, Path.Combine(handlerDir, Path.GetFileName(file)));
        }
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Resonite.exe"), Path.Combine(root, "Resonite.exe"));
    }

    /// <summary>
    /// The recursive delete also removes the handler's Logs folder and Resonite.log.
    /// </summary>
    public void Dispose() => Directory.Delete(root, true);

    // The launched stand-in app shares the handler's output, so reading it to the end also waits for the app.
    (int exitCode, string output) RunHandler(params string[] args)
    {
        var start = new ProcessStartInfo(Path.Combine(handlerDir, "ResoniteProtocolHandler")) { RedirectStandardOutput = true };
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        using var process = Process.Start(start)!;
        // Reading to the end before WaitForExit keeps a full output pipe from blocking the child.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    string AppLaunches()
    {
        var appLog = Path.Combine(root, "Resonite.log");
        // No log file means the app never started, so an empty string stands for no launches.
        return File.Exists(appLog) ? File.ReadAllText(appLog) : "";
    }

    [Fact]
    public void SessionLink_WithoutRunningApp_LaunchesAppWithOpen()
    {
        var (exitCode, output) = RunHandler("ressession:///S-1");

        Assert.Equal(0, exitCode);
        Assert.Equal("-Open ressession:///S-1\n", AppLaunches());
        Assert.Contains("Starting up Resonite Protocol Handler", output);
        // Assert.Single also requires exactly one file in the Logs folder.
        Assert.Contains("Starting up Resonite Protocol Handler", File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(handlerDir, "Logs")))));
    }

    [Fact]
    public async Task RecordLink_WithRunningApp_SendsOpenURLCommand()
    {
        var listener = new TcpListener(IPAddress.Loopback, 41245);
        listener.Start();
        try
        {
            var received = Task.Run(() =>
            {
                // the handler connects once to see that the port accepts, then again to send the command
                while (true)
                {
                    using var client = listener.AcceptTcpClient();
                    using var reader = new StreamReader(client.GetStream());
                    // A connection that closes without sending a line yields null, so the loop
                    // waits for the next one.
                    if (reader.ReadLine() is { } line) return line;
                }
            });

            var (exitCode, _) = RunHandler("resrec:///U-1/R-1");

            Assert.Equal(0, exitCode);
            // The time limit makes the test fail, rather than hang, if no command line arrives.
            Assert.Equal("OpenURL resrec:///U-1/R-1", await received.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Equal("", AppLaunches());
        }
        finally
        {
            // Stopping in finally frees the port even when an assertion throws.
            listener.Stop();
        }
    }

    [Theory]
    [InlineData("resonite:?session=ressession%3A%2F%2F%2FS-1")]
    [InlineData("resonite:?world=ressession:///S-1")]
    public void AppLink_HandlesItsInnerLink(string link)
    {
        var (exitCode, _) = RunHandler(link);

        Assert.Equal(0, exitCode);
        Assert.Equal("-Open ressession:///S-1\n", AppLaunches());
    }

    [Fact]
    public void SeveralArguments_FirstHandledLinkWins()
    {
        var (exitCode, _) = RunHandler("http://example.com/", "ressession:///S-1", "resrec:///U-1/R-1");

        Assert.Equal(0, exitCode);
        Assert.Equal("-Open ressession:///S-1\n", AppLaunches());
    }

    [Theory]
    [InlineData]
    [InlineData("http://example.com/")]
    [InlineData("resonite:open")]
    [InlineData("resonite:?user=U-1")]
    public void UnhandledArguments_FailWithoutLaunching(params string[] args)
    {
        var (exitCode, _) = RunHandler(args);

        Assert.Equal(1, exitCode);
        Assert.Equal("", AppLaunches());
    }

    [Fact]
    public void SessionLink_WithoutAppExe_FailsAndLogsError()
    {
        File.Delete(Path.Combine(root, "Resonite.exe"));

        var (exitCode, output) = RunHandler("ressession:///S-1");

        Assert.Equal(1, exitCode);
        Assert.Contains("Couldn't find Resonite", output);
    }
}
