// Console front of the control-server stand-in: each line typed on standard input (a JSON
// MessageWrapper) goes to the connected kiosks, and every message they send back is printed.
using System;
using RenbeLor.Stubs;

var prefix = args.Length > 0 ? args[0] : "http://localhost:8181/";

using var server = new ControlServer(prefix);
server.MessageReceived += message => Console.WriteLine($"< {message}");
server.Start();

Console.WriteLine($"Control server stand-in listening on {prefix} (kiosk: --server-url {prefix.Replace("http", "ws")})");
Console.WriteLine("Type a JSON message and press Enter to send it, e.g.");
Console.WriteLine("{\"MessageType\":\"ChangeUrl\",\"MessageId\":\"1\",\"Payload\":{\"Browser\":\"Primary\",\"NewUrl\":\"https://example.org\"}}");

string line;

while ((line = Console.ReadLine()) != null)
{
    if (line.Trim().Length > 0)
    {
        await server.SendAsync(line);
    }
}
