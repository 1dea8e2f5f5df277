// Stand-in for a running Resonite's local command port (the host program, not rebuilt here):
// listens on 127.0.0.1:41245 and prints each command line that it receives, until it is stopped.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

var listener = new TcpListener(IPAddress.Loopback, 41245);
listener.Start();
Console.WriteLine("Command port stand-in listening on {0}", listener.LocalEndpoint);
while (true)
{
    using var client = listener.AcceptTcpClient();
    using var reader = new StreamReader(client.GetStream());
    while (reader.ReadLine() is { } line)
    {
        Console.WriteLine(line);
    }
}
