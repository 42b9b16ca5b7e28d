// Stand-in for the CYRETEC backend: serves the diagnostics routes on 127.0.0.1 until Ctrl+C.
// usage: Backend [port] [store folder]
using Cyretec.Backend;

int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
string store = Path.GetFullPath(args.Length > 1 ? args[1] : "backend-data");
using var receiver = new DiagnosticsReceiver(port, store);
Console.WriteLine("backend stand-in on http://127.0.0.1:" + port + "/, storing into " + store + "; Ctrl+C ends it");
await Task.Delay(Timeout.Infinite);
