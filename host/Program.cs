// The start: plays the Android host (stubs/Platform) for the app. It starts the app as the phone does, prints
// the app's log lines and each alert, action sheet and prompt, answers each with the next line of standard input
// (the text of the button pressed, or the text typed), and at end of input lets the app finish what it is doing,
// raises Stopped (OnSleep) and ends.
using System.Collections.Concurrent;
using BrideZa;
using DrasaRo.Platform;

var lines = new BlockingCollection<string>();
var phone = new Phone
{
    Log = line => Console.WriteLine($"[phone] {line}"),
    Answer = dialog =>
    {
        Console.WriteLine($"[{dialog}]");
        return Task.Run(() => lines.TryTake(out var line, Timeout.Infinite) ? line : null);
    },
};
App.ApplicationLogHandler += (sender, entry) => Console.WriteLine($"[log] {entry.Name}: {entry.Message}");

phone.Start(DrasaRo.MauiProgram.CreateMauiApp);
for (string line; (line = Console.ReadLine()) != null;)
    lines.Add(line);
lines.CompleteAdding();

if (!phone.Loop.WaitIdle(TimeSpan.FromSeconds(30)))
    Console.WriteLine("[phone] the app is still busy after 30 s");
phone.Stop();
phone.Loop.Stop();
