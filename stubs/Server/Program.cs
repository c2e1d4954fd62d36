// The stand-in server's console: the world under the folder given (./server by default), frames
// every 0.1 s, and a typed host event a line until "quit" or the end of the input.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using StandIn;

var host = new Host(Path.GetFullPath(args.Length > 0 ? args[0] : "server"));
Console.WriteLine(Host.Usage);
var lines = new BlockingCollection<string>();
new Thread(() =>
{
    for (string l; (l = Console.ReadLine()) != null;) lines.Add(l);
    lines.CompleteAdding();
}) { IsBackground = true }.Start();
while (!lines.IsCompleted)
{
    if (!lines.TryTake(out string line, 100)) host.Frames(0.1f);
    else
    {
        try { if (!host.Run(line)) break; }
        catch (Exception e) { Console.WriteLine("? " + e.Message + "\n" + Host.Usage); }
    }
}
