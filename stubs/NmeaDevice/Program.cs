// Stands in for the boat's NMEA-0183 source (chart plotter / multiplexer on TCP, LocalNetworkServices): serves
// each client the sentences of FILE a line at a time, looping.
// `dotnet run --project stubs/NmeaDevice -- --port 10110 [--interval 200] [FILE]` (FILE defaults to sample.nmea).
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NmeaDevice;

public static class NmeaServer
{
    public static async Task Main(string[] args)
    {
        string Arg(string name, string d) => Array.IndexOf(args, name) is var i && i >= 0 && i + 1 < args.Length ? args[i + 1] : d;
        var file = args.Where((a, i) => !a.StartsWith("--") && (i == 0 || !args[i - 1].StartsWith("--"))).LastOrDefault()
            ?? Path.Combine(AppContext.BaseDirectory, "sample.nmea");
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(Arg("--port", "10110")));
        listener.Start();
        Console.WriteLine($"Serving {file} on {listener.LocalEndpoint}");
        await Serve(listener, File.ReadAllLines(file).Where(l => l.Trim().Length > 0).ToArray(), int.Parse(Arg("--interval", "200")), CancellationToken.None);
    }

    /// <summary>Accepts clients until cancelled; each gets the lines in turn, one every intervalMs, ending in CR LF.</summary>
    public static async Task Serve(TcpListener listener, string[] lines, int intervalMs, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            var client = await listener.AcceptTcpClientAsync(token);
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    try
                    {
                        var stream = client.GetStream();
                        for (var i = 0; !token.IsCancellationRequested; i = (i + 1) % lines.Length)
                        {
                            await stream.WriteAsync(Encoding.ASCII.GetBytes(lines[i].Trim() + "\r\n"), token);
                            await Task.Delay(intervalMs, token);
                        }
                    }
                    catch (Exception)
                    {
                        // The client went away.
                    }
                }
            });
        }
    }
}
