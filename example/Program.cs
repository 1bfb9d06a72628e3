// Starts the example as host or client on 127.0.0.1 and applies the lines typed on stdin between
// frames; the end of the input quits.
using System;
using System.Collections.Concurrent;
using System.Threading;
using Example;

if (args.Length != 2 || args[0] is not ("host" or "client") || !int.TryParse(args[1], out int port))
{
    Console.WriteLine("Usage: dotnet run --project example -- host|client PORT");
    return 1;
}
var game = new Game(args[0], port);
var lines = new ConcurrentQueue<string>();
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null) lines.Enqueue(line);
    lines.Enqueue("/quit");
}) { IsBackground = true }.Start();
while (!game.Quit)
{
    if (lines.TryDequeue(out var line)) game.Command(line);
    else game.Play(0);
}
return 0;
