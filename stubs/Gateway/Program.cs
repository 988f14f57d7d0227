// Stand-in for the agent gateway server (not available here): runs GatewayStandIn from the command line.
//   dotnet run --project stubs/Gateway -- --urls http://127.0.0.1:9711 --user USER --password PASSWORD
//       [--workspace FOLDER] [--bot NAME]...
using Taltedex.Stubs.Gateway;

string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
if (Arg("--user") is not { } user || Arg("--password") is not { } password)
{
    Console.Error.WriteLine("usage: --urls http://127.0.0.1:PORT --user USER --password PASSWORD [--workspace FOLDER] [--bot NAME]...");
    return 2;
}
await using var gateway = await GatewayStandIn.StartAsync(user, password, Arg("--workspace"), Arg("--urls") ?? "http://127.0.0.1:9711", log: true);
for (var i = 0; i < args.Length - 1; i++)
    if (args[i] == "--bot") gateway.AddBot(args[i + 1]);
Console.WriteLine($"Gateway stand-in for {user} at {gateway.Url} (workspace {gateway.Workspace}); Ctrl+C stops it.");
await gateway.WaitForShutdownAsync();
return 0;
