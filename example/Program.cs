// The start: the host's part for SplitWallets.dll, one command a line on standard input (see README).
using System;
using System.Collections.Concurrent;
using System.Threading;
using Example;

Host.Start(args);
var lines = new BlockingCollection<string>();
new Thread(() =>
{
    for (string line; (line = Console.ReadLine()) != null;) { lines.Add(line); }
    lines.CompleteAdding();
}) { IsBackground = true }.Start();
while (!lines.IsCompleted)
{
    // About 30 frames a second while no command comes.
    if (!lines.TryTake(out var line, 33)) { Host.Frame(); continue; }
    if (Console.IsInputRedirected) { Console.WriteLine("> " + line); }
    Console.Write(Host.Do(line));
}
