/*
 * Keeps a persisted count of failed admin-code entries and the time until which entry stays
 * locked. RegisterFailure loads the stored state, adds one failure, takes a lock end from Backoff
 * once the free attempts are used up, and writes the result back. Reset deletes the file so the
 * next Load starts from zero. Nothing is cached between calls, and nothing here refuses entry:
 * comparing LockedUntilUtc with the clock is left to the caller.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace Softphone;

/// <summary>
/// Counts failed admin-code attempts and locks entry out with a growing delay. The admin code is 4 digits,
/// so a guesser has 10,000 candidates. The counter is DPAPI-encrypted and bound to the Windows user, so it
/// cannot be edited by hand.
/// </summary>
internal static class AdminLockout
{
    /// <summary>
    /// DateTime.MinValue in LockedUntilUtc means no lock is active.
    /// </summary>
    internal sealed record State(int Failures, DateTime LockedUntilUtc);

    internal const int FreeAttempts = 5;
    internal static readonly TimeSpan FirstLock = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan MaxLock = TimeSpan.FromMinutes(15);

    private const string FileName = "admin-lock.dat";
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SELLEZA.Softphone.AdminLockout.v1");

    /// <summary>
    /// Resolved on every Load, Save and Reset, so replacing it redirects all later reads and
    /// writes.
    /// </summary>
    internal static Func<string> PathProvider { get; set; } = () => Storage.DataFile(FileName);

    internal static State Load()
    {
        try
        {
            var path = PathProvider();
            // No file means no recorded failures.
            if (!File.Exists(path)) return new State(0, DateTime.MinValue);
            var plain = System.Security.Cryptography.ProtectedData.Unprotect(
                File.ReadAllBytes(path), Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<State>(plain) ?? new State(0, DateTime.MinValue);
        }
        catch (Exception ex) when (
            ex is System.Security.Cryptography.CryptographicException or JsonException
                or IOException or UnauthorizedAccessException)
        {
            // An existing file that can't be read or decrypted is treated as tampered with: it resumes at
            // the free-attempt ceiling under a full lock, so it still relocks on the next failure.
            var state = new State(FreeAttempts, DateTime.UtcNow + MaxLock);
            Save(state);
            return state;
        }
    }

    internal static State RegisterFailure(DateTime nowUtc)
    {
        var state = Load();
        var failures = state.Failures + 1;
        // With five free attempts, failures one to four store no lock, and the fifth stores now
        // plus 30 seconds.
        var until = failures >= FreeAttempts ? nowUtc + Backoff(failures) : DateTime.MinValue;
        var next = new State(failures, until);
        Save(next);
        return next;
    }

    /// <summary>
    /// From the fifth failure on, the lock starts at 30 seconds and doubles with each further failure,
    /// up to a 15-minute ceiling.
    /// </summary>
    internal static TimeSpan Backoff(int failures)
    {
        // Clamping the exponent at 10 keeps Math.Pow small, and the 15-minute ceiling is reached
        // well before that. Example: 6 failures give 30 × 2 = 60 s, and 10 failures give 960 s,
        // capped to 900 s.
        var exponent = Math.Clamp(failures - FreeAttempts, 0, 10);
        return TimeSpan.FromSeconds(Math.Min(FirstLock.TotalSeconds * Math.Pow(2, exponent), MaxLock.TotalSeconds));
    }

    internal static void Reset()
    {
        try
        {
            // Deleting a missing file does not throw, so Reset also works when nothing was
            // recorded.
            File.Delete(PathProvider());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static void Save(State state)
    {
        // Failures to persist are swallowed, so the caller still gets the new state even if it was
        // not stored.
        try
        {
            var bytes = System.Security.Cryptography.ProtectedData.Protect(
                JsonSerializer.SerializeToUtf8Bytes(state), Entropy,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            var path = PathProvider();
            // Writing to a side file and then replacing the target means an interrupted write
            // leaves the previous state readable rather than a half-written file.
            File.WriteAllBytes(path + ".tmp", bytes);
            File.Move(path + ".tmp", path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            System.Security.Cryptography.CryptographicException)
        {
        }
    }
}
