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

await server.WaitForShutdownAsync();
return 0;
