/*
 * Holds the two service options as a record stored as options.json in the shared folder. Read
 * never throws and falls back to the defaults, both true, for a missing, unreadable or null file.
 * Write creates the folder first.
 */
using System.IO;
using System.Text.Json;

namespace EvneVia
{
    // Options that the settings window can change while the service runs. The
    // service reads the file again every few seconds, so no restart is needed.
    internal sealed record SecureOptions(
        bool SkipClock = true,
        // Off when the active theme has no overlay frames.
        bool Eye = true)
    {
        /// <summary>
        /// HKLM key where the service sets and clears NoLockScreen.
        /// </summary>
        public const string PolicyKey = "SOFTWARE\\Policies\\Microsoft\\Windows\\Personalization";

        public static string FilePath => Path.Combine(SecurePaths.Shared, "options.json");

        public static SecureOptions Read()
        {
            try
            {
                return JsonSerializer.Deserialize<SecureOptions>(File.ReadAllText(FilePath)) ?? new();
            }
            catch { return new(); }
        }

        public void Write()
        {
            Directory.CreateDirectory(SecurePaths.Shared);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
    }
}
