// Stand-in for the controller server: starts it and prints the profile links to add.
using ControllerStub;

var options = ControllerOptions.Parse(args);
if (options is null)
{
    Console.Error.WriteLine(ControllerOptions.Usage);
    return 2;
}

await using var server = await ControllerServer.StartAsync(options);
Console.WriteLine($"Controller stand-in on {server.Url} (data '{options.DataFile}')");
Console.WriteLine($"CA fingerprint: {server.Certificates.CaFingerprint}");
foreach (var provider in server.Data.IdentityProviders)
{
    Console.WriteLine($"Profile URL ({provider.Type}): {server.ProfileUrl(provider.Name)}");
}

if (server.UpdateUrl != null)
{
    Console.WriteLine($"Update file URL: {server.UpdateUrl}");
}

Console.WriteLine("Commands on stdin: pause (stop answering), resume");
_ = Task.Run(() =>
{
    while (Console.ReadLine() is { } line)
    {
        server.Paused = line.Trim() switch { "pause" => true, "resume" => false, _ => server.Paused };
        Console.WriteLine(server.Paused ? "paused" : "answering");
    }
});
await server.WaitForShutdownAsync();
return 0;
