// Starts the internet stand-in alone, so that a job can be tried by hand against it.
using LanraLix.Stubs;

var folder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "lanralix-stubs");
await using var internet = await StubInternet.StartAsync(folder);
Console.WriteLine($"HTTPS_PROXY={internet.ProxyUrl}");
Console.WriteLine($"SSL_CERT_FILE={internet.Certificates.CaPath}");
Console.WriteLine($"plain HTTP stand-ins (Yggdrasil at /api/yggdrasil, Unified Pass at /<serverId>/): {internet.HttpBase}");
Console.WriteLine($"catalog server stand-in (the App's CatalogEndpoint setting): {internet.CatalogEndpoint}");
Console.WriteLine("Press Ctrl+C to stop.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
