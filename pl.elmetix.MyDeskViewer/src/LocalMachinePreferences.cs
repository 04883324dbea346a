/*
 * Keeps per-machine viewer preferences: the UI language, whether a machine password is set, and a
 * random 32-byte secret stored encrypted with Windows DPAPI. The static constructor reads the
 * language once from AppConfigStorage. After that, the language changes through SaveLanguage, or
 * is adopted from server state when none was saved. GetOrCreateMachineSecret creates the secret
 * lazily: it prefers a machine-scope file, migrates a per-user legacy file, or generates and
 * stores a new one. The Sync lock guards all shared fields, and the Changed event tells listeners
 * when language or password state changes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewer
{
    internal static class LocalMachinePreferences
    {
        static readonly object Sync = new object();
        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect. A blob only decrypts with the same
        /// bytes, so changing the hashed text makes stored secrets unreadable and leads to a new
        /// one being generated.
        /// </summary>
        static readonly byte[] AdditionalEntropy = SHA256.HashData(Encoding.UTF8.GetBytes("elmetix.pl|MyDeskViewer|machine-auth-v1"));
        /// <summary>
        /// Set on every path of GetOrCreateMachineSecret, so later calls return it without touching
        /// disk.
        /// </summary>
        static string _machineSecret;
        static string _language = LanguageFiles.SystemDefault;
        static bool _languageSaved;
        static bool _machinePasswordSet;

        /// <summary>
        /// Runs once before the class is first used, so Language and HasSavedLanguage reflect the
        /// stored setting from the start.
        /// </summary>
        static LocalMachinePreferences()
        {
            _language = LoadSavedLanguage(out _languageSaved);
        }

        /// <summary>
        /// Raised after language or password state changes. Every place that raises it swallows
        /// handler exceptions.
        /// </summary>
        public static event Action Changed;

        static string MachineSettingsDirectoryPath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "elmetix.pl",
                    "eView");
            }
        }

        /// <summary>
        /// Per-user location holding secrets written under CurrentUser scope, which are read and
        /// migrated from here.
        /// </summary>
        static string LegacySettingsDirectoryPath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "elmetix.pl",
                    "MyDeskViewer");
            }
        }

        static string MachineAuthPath { get { return Path.Combine(MachineSettingsDirectoryPath, "machine-auth.v1.dat"); } }
        static string LegacyMachineAuthPath { get { return Path.Combine(LegacySettingsDirectoryPath, "machine-auth.v1.dat"); } }

        public static string Language
        {
            get { lock (Sync) return _language; }
        }

        public static bool HasSavedLanguage
        {
            get { lock (Sync) return _languageSaved; }
        }

        public static bool MachinePasswordSet
        {
            get { lock (Sync) return _machinePasswordSet; }
        }

        public static string GetOrCreateMachineSecret()
        {
            lock (Sync)
            {
                if (!string.IsNullOrWhiteSpace(_machineSecret))
                    return _machineSecret;

                // Preferred store is machine-scope DPAPI, which any account on this computer can
                // decrypt.
                if (TryLoadMachineSecret(MachineAuthPath, DataProtectionScope.LocalMachine, out var secret))
                {
                    _machineSecret = secret;
                    return secret;
                }

                // A secret found only in the per-user legacy file is re-saved under machine scope.
                // A failed re-save is ignored, and the legacy file still works on the next call.
                if (TryLoadMachineSecret(LegacyMachineAuthPath, DataProtectionScope.CurrentUser, out secret))
                {
                    TrySaveMachineSecret(MachineAuthPath, secret, DataProtectionScope.LocalMachine);
                    _machineSecret = secret;
                    return secret;
                }

                // 32 random bytes encode to 44 Base64 chars ending in one '=', which is trimmed to
                // 43 URL-safe chars. If the machine folder cannot be written, the secret goes to
                // the legacy per-user file. If both fail, it lives only in memory for this
                // process.
                secret = ToBase64Url(RandomNumberGenerator.GetBytes(32));
                if (!TrySaveMachineSecret(MachineAuthPath, secret, DataProtectionScope.LocalMachine))
                    TrySaveMachineSecret(LegacyMachineAuthPath, secret, DataProtectionScope.CurrentUser);
                _machineSecret = secret;
                return secret;
            }
        }

        static bool TryLoadMachineSecret(string path, DataProtectionScope scope, out string secret)
        {
            secret = "";
            try
            {
                if (!File.Exists(path))
                    return false;

                var protectedBytes = File.ReadAllBytes(path);
                var rawSecret = ProtectedData.Unprotect(protectedBytes, AdditionalEntropy, scope);
                var value = Encoding.UTF8.GetString(rawSecret).Trim();
                // Clears the decrypted byte copy; from here on, only the string value holds the
                // secret.
                CryptographicOperations.ZeroMemory(rawSecret);
                // Content that does not decode to exactly 32 bytes counts as missing, like an
                // absent file.
                if (!TryDecodeSecret(value, out _))
                    return false;

                secret = value;
                return true;
            }
            catch
            {
                // Any I/O or decryption error returns false instead of throwing.
                return false;
            }
        }

        static bool TrySaveMachineSecret(string path, string secret, DataProtectionScope scope)
        {
            try
            {
                var directory = Path.GetDirectoryName(path);
                if (string.IsNullOrWhiteSpace(directory))
                    return false;
                Directory.CreateDirectory(directory);

                var rawSecret = Encoding.UTF8.GetBytes(secret);
                var protectedBytes = ProtectedData.Protect(rawSecret, AdditionalEntropy, scope);
                CryptographicOperations.ZeroMemory(rawSecret);

                // Writing to a temp name first means path is only replaced once the whole blob is
                // on disk. The process id keeps two processes from sharing one temp file.
                var tempPath = path + ".tmp." + Environment.ProcessId;
                File.WriteAllBytes(tempPath, protectedBytes);
                File.Move(tempPath, path, overwrite: true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static void SaveLanguage(string language)
        {
            var normalized = LanguageSettings.Normalize(language);
            lock (Sync)
            {
                AppConfigStorage.SetLanguage(normalized);
                _language = normalized;
                _languageSaved = true;
            }
            LanguageSettings.Apply(normalized);
            try { Changed?.Invoke(); } catch { }
        }

        public static bool AdoptLanguageIfUnset(string language)
        {
            var normalized = LanguageSettings.Normalize(language);
            // Checked and saved under one lock, so a language the user saves meanwhile is not
            // overwritten.
            lock (Sync)
            {
                if (_languageSaved)
                    return false;
                // Sync is a re-entrant Monitor lock, so SaveLanguage can take it again here.
                SaveLanguage(normalized);
            }
            return true;
        }

        public static void ApplyServerState(string language, bool passwordSet)
        {
            bool adoptLanguage;
            lock (Sync)
            {
                _machinePasswordSet = passwordSet;
                adoptLanguage = !_languageSaved;
            }

            // On the adopt path, SaveLanguage raises Changed, so the else branch raises it itself
            // to report the password change.
            if (adoptLanguage)
                AdoptLanguageIfUnset(language);
            else
                try { Changed?.Invoke(); } catch { }
        }

        public static void ApplyMachinePasswordState(bool passwordSet)
        {
            lock (Sync) _machinePasswordSet = passwordSet;
            try { Changed?.Invoke(); } catch { }
        }

        public static string GenerateMachinePassword()
        {
            const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            Span<char> chars = stackalloc char[4];
            for (var i = 0; i < chars.Length; i++)
                chars[i] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];
            return new string(chars);
        }

        static string LoadSavedLanguage(out bool saved)
        {
            try
            {
                // Any failure reading the config falls back to the system default and marks the
                // language as not saved, so server state can adopt one later.
                if (AppConfigStorage.TryGetLanguage(out var language))
                {
                    saved = true;
                    return LanguageSettings.Normalize(language);
                }
            }
            catch { }

            saved = false;
            return LanguageFiles.SystemDefault;
        }

        /// <summary>
        /// URL-safe Base64 without padding, the form that TryDecodeSecret reverses.
        /// </summary>
        private static string ToBase64Url(byte[] data)
        {
            return Convert.ToBase64String(data)
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
        }

        private static bool TryDecodeSecret(string value, out byte[] secret)
        {
            secret = Array.Empty<byte>();
            try
            {
                var normalized = (value ?? "").Trim().Replace('-', '+').Replace('_', '/');
                // Restores padding. A 43-char value has 43 % 4 = 3, so one '=' is added; a length
                // already divisible by 4 gets none.
                normalized += new string('=', (4 - normalized.Length % 4) % 4);
                secret = Convert.FromBase64String(normalized);
                // Only a 32-byte result is valid, matching the size of a generated secret.
                return secret.Length == 32;
            }
            catch
            {
                return false;
            }
        }
    }
}
