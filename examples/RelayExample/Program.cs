using RelayServer.Service;
using Shared;

// What RelayWorker.ExecuteAsync does, without the Windows service: the relay on the data folder and port given here.
var dataDirectory = Path.GetFullPath(args.Length > 0 ? args[0] : "relay-data");
var port = args.Length > 1 ? int.Parse(args[1]) : 7443;
L.Use(LanguageChoice.Resolve(null, LanguageChoice.System));

var authority = new RelayCertificateAuthority(dataDirectory, machineProtection: true);
var access = new RelayAccess(authority, new GroupStore(authority),
    new DeviceRegistry(authority.DataDirectory, authority.MachineProtection, () => authority.LegacyIds));
var engine = new RelayEngine(authority.Ca, authority.RelayCertificate, access);
engine.Log += Console.WriteLine;

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
engine.Start(port);
await stop.Task;
await engine.StopAsync();
