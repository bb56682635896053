using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Prilalor.Core.Auth;

/// <summary>
/// Keeps the Grasshopper plugin's sign-in on the computer. On Windows the file is encrypted with
/// DPAPI for the current user; elsewhere it is readable and writable by the user only.
/// </summary>
internal sealed class TokenStore
{
    // Entropy for DPAPI.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("prilalor.grasshopper.v1");

    // Pause between attempts to take the lock. A hung process does not hold the lock for
    // good, because the operating system releases it when that process goes.
    internal static TimeSpan LockRetry { get; set; } = TimeSpan.FromMilliseconds(250);

    private readonly string _path;

    /// <summary>
    /// With no path given, the session lives at the per-user default location.
    /// </summary>
    public TokenStore(string? path = null) => _path = path ?? DefaultPath();

    public static string DefaultPath() => System.IO.Path.Combine(
        RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support")
            : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "prilalor", "grasshopper-session.dat");

    /// <summary>
    /// The saved session, or an empty one when there is nothing usable. A file that will not
    /// read is treated as no earlier sign-in, not a crash.
    /// </summary>
    public StoredSession Load()
    {
        try
        {
            // A missing file means no earlier sign-in, so an empty session comes back without any
            // read.
            if (!File.Exists(_path)) return new StoredSession();
            var json = Decrypt(ReadShared(_path));
            // A file holding the JSON literal null deserializes to null, which also becomes an
            // empty session.
            return JsonSerializer.Deserialize<StoredSession>(json) ?? new StoredSession();
        }
        catch (Exception) { return new StoredSession(); }
    }

    /// <summary>
    /// Writes the session to a temp file of its own and then swaps it over the session file,
    /// so a reader never sees a half written file.
    /// </summary>
    public void Save(StoredSession session)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path)!);
        var bytes = Encrypt(JsonSerializer.Serialize(session));
        // The name takes the process id and a fresh GUID, so two saves never share a temp file,
        // even in one process.
        var tmp = $"{_path}.{ProcessId}.{Guid.NewGuid():N}.tmp";
        try
        {
            WriteRestricted(tmp, bytes);
            Swap(tmp, _path);
        }
        finally
        {
            // After a successful move the temp file no longer exists and this does nothing; after
            // a failure it removes the leftover.
            TryDelete(tmp);
        }
    }

    /// <summary>
    /// Takes an exclusive lock file beside the session file. The lock goes when the returned
    /// stream is disposed. Where the lock file cannot be opened for lack of access, no lock is taken.
    /// </summary>
    public async Task<IDisposable> LockAsync(TimeSpan wait, CancellationToken ct)
    {
        // The deadline is fixed once, so retries stop at about wait, however long each attempt
        // takes.
        var giveUp = DateTime.UtcNow + wait;
        while (true)
        {
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path)!);
                // FileShare.None makes a second opener fail with IOException, which is what
                // triggers the retry below.
                return new FileStream(_path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (UnauthorizedAccessException) { return NoLock.Instance; }
            catch (IOException) when (DateTime.UtcNow < giveUp)
            {
                // Cancelling ct ends the wait by throwing rather than returning.
                await Task.Delay(LockRetry, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Reads shared with writers and deleters. Writes go to a temp file and then swap over,
    /// so this only ever sees a whole file, never one mid write.
    /// </summary>
    private static byte[] ReadShared(string path)
    {
        using var read = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        using var buffer = new MemoryStream();
        read.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// Outside Windows the temp file belongs to the user only from the first byte, so the
    /// sign-in is never world readable for even a moment.
    /// </summary>
    private static void WriteRestricted(string file, byte[] bytes)
    {
        // On Windows the bytes are already DPAPI-encrypted, so default file access is relied on
        // here.
        if (IsWindows) { File.WriteAllBytes(file, bytes); return; }
        // CreateNew fails rather than reuse an existing file that could carry wider permissions.
        using (var stream = new FileStream(file, FileMode.CreateNew, FileAccess.Write))
        {
            // .NET Framework cannot create with a mode: the empty file is narrowed before any byte goes in.
            RestrictToUser(file);
            stream.Write(bytes, 0, bytes.Length);
        }
        // This sets exactly user read and write, whatever the umask did to the mode at creation.
        RestrictToUser(file);
    }

    /// <summary>Windows holds the destination briefly while something reads it.</summary>
    private static void Swap(string tmp, string path)
    {
        // There are five attempts with pauses of 20, 40, 60 and 80 ms, about 200 ms in all. The
        // fifth failure is thrown.
        for (var attempt = 1; ; attempt++)
        {
            try { File.Move(tmp, path, overwrite: true); return; }
            catch (IOException) when (attempt < 5) { Thread.Sleep(20 * attempt); }
        }
    }

    private static void TryDelete(string file)
    {
        try
        {
            // Failures are ignored, so cleanup never hides the result of the save.
            if (File.Exists(file)) File.Delete(file);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    // Part of the temp file name, so processes saving at the same time never share one.
    private static readonly int ProcessId = Process.GetCurrentProcess().Id;

    private static byte[] Encrypt(string json)
    {
        var raw = Encoding.UTF8.GetBytes(json);
        // Outside Windows the file holds plain UTF-8 JSON, protected only by its file mode.
        return !IsWindows ? raw : ProtectedData.Protect(raw, Entropy, DataProtectionScope.CurrentUser);
    }

    private static string Decrypt(byte[] bytes)
    {
        // Unprotect throws for data from another user or other entropy, and Load turns that into
        // an empty session.
        var raw = IsWindows ? ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.CurrentUser) : bytes;
        return Encoding.UTF8.GetString(raw);
    }

    // No other user on the computer should read the session file.
    private static void RestrictToUser(string file)
    {
        if (!IsWindows) File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    /// <summary>
    /// This stands in for a lock where the lock file cannot be opened, so callers can always
    /// dispose what they get.
    /// </summary>
    private sealed class NoLock : IDisposable
    {
        public static readonly NoLock Instance = new();
        public void Dispose() { }
    }
}
