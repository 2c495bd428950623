// Stand-in of the EvreNex licence/distribution server (not the real server): starts it on
// 127.0.0.1 with the settings file given as the first argument (default licenseserver.json
// beside the program) and runs until Ctrl+C.
using AlnoRex.Stubs.LicenseServer;

var settingsPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "licenseserver.json");
var settings = LicenseServerSettings.Load(settingsPath);
using var server = new LicenseServerStandIn(settings);
server.Start();
Console.WriteLine($"Licence server stand-in on {server.Url} (latest version {settings.LatestVersion}, feedback -> {settings.FeedbackFile}). Refuses every licence.");
Console.WriteLine("Put {\"ServerUrl\": \"" + server.Url + "\"} into license.config.json. Ctrl+C stops.");

var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
