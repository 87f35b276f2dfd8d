using System.Text.Json;

namespace Belverex.Core;

/// Puts the config on disk, encrypted.
///
/// Encryption is passed in as a pair of functions rather than built in.
public sealed class ConfigFile
{
    private readonly Func<byte[], byte[]> _protect;
    private readonly Func<byte[], byte[]> _unprotect;

    public ConfigFile(string path, Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect)
    {
        _protect = protect;
        _unprotect = unprotect;
        Path = path;
    }

    public string Path { get; }

    public AgentConfig? Load()
    {
        try
        {
            if (!File.Exists(Path)) return null;
            // The bytes on disk are decrypted first, so a file written without the same protect
            // function fails here and reads as no config.
            var plain = _unprotect(File.ReadAllBytes(Path));
            return JsonSerializer.Deserialize<AgentConfig>(plain);
        }
        catch (Exception)
        {
            // A config we can't read is one we can't use either way.
            return null;
        }
    }

    public void Save(AgentConfig cfg)
    {
        // The path must include a directory part, since GetDirectoryName is assumed non-null.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        var tmp = Path + ".tmp";
        // Writing to a temporary file and then moving it over the real one means a crash mid-write
        // leaves the previous config in place instead of a truncated one.
        File.WriteAllBytes(tmp, _protect(JsonSerializer.SerializeToUtf8Bytes(cfg)));
        File.Move(tmp, Path, overwrite: true);
    }

    public void Delete()
    {
        if (File.Exists(Path)) File.Delete(Path);
    }

    /// Builds a config from a signed-in session.
    public static AgentConfig FromSession(Session s, string server) =>
        new(server.Trim().TrimEnd('/'), s.Token, s.User.Email);
}
