// A caller of Belverex.Core, run against the stand-in server in stubs/: signs in, keeps the config
// encrypted on disk, reads the user, asks a question and signs out.
using System.Security.Cryptography;
using Belverex.Core;

if (args.Length != 4)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- SERVER EMAIL PASSWORD QUESTION");
    return 2;
}
var (server, email, password, question) = (args[0], args[1], args[2], args[3]);
var client = new BelverexClient(new HttpClient(), Environment.MachineName);
// The desktop program hands in its own encryption; here it is AES with a key made for this run.
using var aes = Aes.Create();
var file = new ConfigFile(Path.Combine(Path.GetTempPath(), $"belverex-{Guid.NewGuid():N}.config"),
    plain => { aes.GenerateIV(); return [.. aes.IV, .. aes.EncryptCbc(plain, aes.IV)]; },
    data => aes.DecryptCbc(data[16..], data[..16]));
try
{
    var features = await client.FeaturesAsync(server);
    Console.WriteLine($"sign-in methods: google {features.Google}, email {features.Email}, invite only {features.InviteOnly}");
    var session = await client.LoginAsync(server, email, password);
    Console.WriteLine($"signed in as {session.User.Email}");
    file.Save(ConfigFile.FromSession(session, server));
    var cfg = file.Load() ?? throw new BelverexException(0, "The saved config could not be read back");
    Console.WriteLine($"config saved encrypted to {file.Path} and loaded back for {cfg.Email}");
    var user = await client.MeAsync(cfg);
    Console.WriteLine($"user {user.Email}: plan {user.Plan}, {user.Trial.DaysLeft} trial days left, quota {user.Trial.Quota}");
    await foreach (var ev in client.AskAsync(cfg, new AskRequest(question)))
    {
        if (ev is AskEvent.Delta delta) Console.Write(delta.Text);
        else if (ev is AskEvent.Done done) Console.WriteLine($"\n(route {done.RouteName}, {done.Ms} ms)");
        else if (ev is AskEvent.Failure failure) Console.WriteLine($"error: {failure.Message}");
    }
    await client.SignOutAsync(cfg);
    try { await client.MeAsync(cfg); Console.WriteLine("signed out, but the server still knows this computer"); }
    catch (BelverexException e) { Console.WriteLine($"signed out; the server now says: {e.Message}"); }
    file.Delete();
    Console.WriteLine("config deleted");
    return 0;
}
catch (BelverexException e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}
