// Stand-in for FrooxEngine.Commands (Resonite's maker's library): the client side of a running Resonite's local command port.
// A command goes to 127.0.0.1 over TCP as one line of text: its type's name, a space, then its data.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace FrooxEngine.Commands;

public abstract class BaseCommand
{
    protected abstract string Data { get; }

    public override string ToString() => $"{GetType().Name} {Data}";
}

public class OpenURL : BaseCommand
{
    public Uri URL { get; }

    public OpenURL(Uri url)
    {
        URL = url;
    }

    protected override string Data => URL.ToString();
}

public static class CommandInterface
{
    const int COMMAND_PORT = 41245;

    public static bool IsCommandServerRunning
    {
        get
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, COMMAND_PORT);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }

    public static void SendCommand(BaseCommand command, int port)
    {
        using var client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);
        using var writer = new StreamWriter(client.GetStream());
        writer.WriteLine(command);
    }
}
