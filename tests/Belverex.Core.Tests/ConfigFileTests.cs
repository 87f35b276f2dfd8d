/*
 * Checks ConfigFile using Flip, which inverts every byte and so undoes itself, as both of its byte
 * functions, so a saved config round-trips without any readable text on disk.
 */
namespace Belverex.Core.Tests;

public class ConfigFileTests
{
    private static byte[] Flip(byte[] data) => data.Select(b => (byte)~b).ToArray();

    private static string TempPath() => Path.Combine(Path.GetTempPath(), $"belverex-test-{Guid.NewGuid():N}", "config");

    [Fact]
    public void ConfigIsKeptEncryptedOnDisk()
    {
        var file = new ConfigFile(TempPath(), Flip, Flip);
        var session = new Session("t1", new User("ann@example.com", "free", "user", new Trial("active", 14, 5)));
        // The address is trimmed of spaces and its trailing slash is dropped.
        var cfg = ConfigFile.FromSession(session, " http://server.test/ ");
        Assert.Equal(new AgentConfig("http://server.test", "t1", "ann@example.com"), cfg);

        file.Save(cfg);
        Assert.DoesNotContain("ann@example.com", File.ReadAllText(file.Path));
        Assert.Equal(cfg, file.Load());
        file.Delete();
        Assert.False(File.Exists(file.Path));
        Assert.Null(file.Load());
    }

    [Fact]
    public void LoadGivesNullForAFileThatDoesNotUnprotect()
    {
        var path = TempPath();
        new ConfigFile(path, Flip, Flip).Save(new AgentConfig("http://server.test", "t1", "ann@example.com"));
        // A decrypt function that throws makes Load give null instead of throwing.
        Assert.Null(new ConfigFile(path, Flip, _ => throw new InvalidOperationException("wrong key")).Load());
    }
}
