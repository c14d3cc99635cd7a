/*
 * IDistributedCache on a folder, so sessions survive a restart of the process. One file per key
 * (named by the SHA-256 of the key), holding the entry's absolute expiry, sliding window and last
 * access, followed by the value; the whole file is encrypted with Data Protection. An expired
 * entry reads as missing and its file is deleted.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Caching.Distributed;

namespace Syrilio.Config;

public sealed class FileSessionStore : IDistributedCache
{
    private readonly string _folder;
    private readonly IDataProtector _protector;
    private readonly TimeProvider _clock;

    /// <summary>Creates the folder; an IOException or UnauthorizedAccessException means it can't be used.</summary>
    public FileSessionStore(string folder, IDataProtectionProvider protection, TimeProvider clock)
    {
        _folder = Directory.CreateDirectory(folder).FullName;
        _protector = protection.CreateProtector("Syrilio.FileSessionStore");
        _clock = clock;
        // Prove the folder is writable now rather than on the first request.
        var probe = Path.Combine(_folder, ".probe");
        File.WriteAllBytes(probe, []);
        File.Delete(probe);
    }

    /// <summary>One store per database: the root plus the database name of the connection string.</summary>
    public static string DirectoryFor(string root, string connectionString)
    {
        var name = ConnectionStringResolver.DatabaseName(connectionString);
        if (string.IsNullOrWhiteSpace(name)) name = "default";
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return Path.Combine(root, name);
    }

    private string FileOf(string key) =>
        Path.Combine(_folder, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))) + ".session");

    public byte[]? Get(string key) => Read(key, touch: true);

    public Task<byte[]?> GetAsync(string key, CancellationToken token = default) => Task.FromResult(Get(key));

    public void Refresh(string key) => Read(key, touch: true);

    public Task RefreshAsync(string key, CancellationToken token = default) { Refresh(key); return Task.CompletedTask; }

    public void Remove(string key) => File.Delete(FileOf(key));

    public Task RemoveAsync(string key, CancellationToken token = default) { Remove(key); return Task.CompletedTask; }

    public void Set(string key, byte[] value, DistributedCacheEntryOptions options)
    {
        var now = _clock.GetUtcNow();
        var absolute = options.AbsoluteExpiration
            ?? (options.AbsoluteExpirationRelativeToNow is { } rel ? now + rel : DateTimeOffset.MaxValue);
        Write(key, new Entry(absolute.UtcTicks, options.SlidingExpiration?.Ticks ?? 0, now.UtcTicks, value));
    }

    public Task SetAsync(string key, byte[] value, DistributedCacheEntryOptions options, CancellationToken token = default)
    {
        Set(key, value, options);
        return Task.CompletedTask;
    }

    private byte[]? Read(string key, bool touch)
    {
        var file = FileOf(key);
        Entry entry;
        try { entry = Entry.Parse(_protector.Unprotect(File.ReadAllBytes(file))); }
        catch (FileNotFoundException) { return null; }
        catch (CryptographicException) { File.Delete(file); return null; }
        var now = _clock.GetUtcNow().UtcTicks;
        if (now >= entry.AbsoluteTicks || (entry.SlidingTicks > 0 && now >= entry.LastAccessTicks + entry.SlidingTicks))
        {
            File.Delete(file);
            return null;
        }
        if (touch && entry.SlidingTicks > 0) Write(key, entry with { LastAccessTicks = now });
        return entry.Value;
    }

    private void Write(string key, Entry entry)
    {
        var file = FileOf(key);
        var tmp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(tmp, _protector.Protect(entry.ToBytes()));
        File.Move(tmp, file, overwrite: true);
    }

    private sealed record Entry(long AbsoluteTicks, long SlidingTicks, long LastAccessTicks, byte[] Value)
    {
        public byte[] ToBytes()
        {
            var bytes = new byte[24 + Value.Length];
            BitConverter.TryWriteBytes(bytes.AsSpan(0), AbsoluteTicks);
            BitConverter.TryWriteBytes(bytes.AsSpan(8), SlidingTicks);
            BitConverter.TryWriteBytes(bytes.AsSpan(16), LastAccessTicks);
            Value.CopyTo(bytes, 24);
            return bytes;
        }

        public static Entry Parse(byte[] bytes) => new(
            BitConverter.ToInt64(bytes, 0), BitConverter.ToInt64(bytes, 8), BitConverter.ToInt64(bytes, 16), bytes[24..]);
    }
}
