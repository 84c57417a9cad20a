/*
 * Resolves the folder where the app keeps its data and caches the choice on the first read of
 * DataDirectory. A folder named by PortableFolderName beside the executable is used when it can be
 * created and written to; otherwise the per-user folder under local application data is used.
 * Choosing the portable folder also copies up to three small preference files across from the
 * per-user folder. IsPortable infers the mode from the chosen path's ending.
 */
using System;
using System.IO;

namespace wellavel;

internal static class AppPaths
{
    internal const string PortableFolderName = "wellavel-Daten";

    /// <summary>
    /// Null until DataDirectory is first read; after that the choice stays fixed for the process.
    /// </summary>
    private static string? dataDirectory;
    internal static string DataDirectory =>
        dataDirectory ??= Choose(AppDomain.CurrentDomain.BaseDirectory);

    /// <summary>
    /// The per-user folder ends in "wellavel", not "wellavel-Daten", so only the portable path
    /// matches this case-insensitive suffix test.
    /// </summary>
    internal static bool IsPortable =>
        DataDirectory.EndsWith(PortableFolderName, StringComparison.OrdinalIgnoreCase);

    internal static string File(string name) => Path.Combine(DataDirectory, name);

    internal static string LegacyDirectory => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "wellavel");

    internal static string Choose(string applicationFolder)
    {
        var portable = Path.Combine(applicationFolder, PortableFolderName);
        // Writable already creates the folder as part of its test.
        if (Writable(portable))
        {
            Migrate(LegacyDirectory, portable);
            return portable;
        }
        return LegacyDirectory;
    }

    private static bool Writable(string folder)
    {
        // Any of the four caught exceptions counts as not writable; any other exception propagates
        // to the caller.
        try
        {
            Directory.CreateDirectory(folder);
            // A random hidden file name makes it unlikely that the probe touches an existing file.
            var probe = Path.Combine(folder, "." + Guid.NewGuid().ToString("N") + ".probe");
            System.IO.File.WriteAllText(probe, "");
            System.IO.File.Delete(probe);
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        catch (System.Security.SecurityException) { return false; }
        catch (NotSupportedException) { return false; }
    }

    // Copies small preferences; never removes or otherwise manages the old folder.
    internal static void Migrate(string legacy, string portable)
    {
        foreach (var name in new[] { "license.txt", "language.txt", "demo-usage.txt" })
        {
            try
            {
                var from = Path.Combine(legacy, name);
                var to = Path.Combine(portable, name);
                // A file already in the portable folder is never overwritten, and each copy has
                // its own try, so one failure does not stop the remaining files.
                if (System.IO.File.Exists(from) && !System.IO.File.Exists(to)) System.IO.File.Copy(from, to);
            }
            catch (IOException) { continue; }
            catch (UnauthorizedAccessException) { continue; }
        }
    }
}
