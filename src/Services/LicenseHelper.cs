/*
 * Derives a machine identifier, checks license keys against it, and records or clears the accepted
 * key in the Windows registry. GetMachineId and GetLegacyMachineId first try a native library that
 * EnsureShieldLoaded extracts from an embedded resource, and otherwise hash hardware values into a
 * XXXX-XXXX-XXXX-XXXX string. ValidateLicenseKey accepts either a signed payload bound to one of
 * those IDs with an expiry, or a legacy key equal to a salted hash of the current ID. SaveLicense
 * writes a key only after it validates, and DeactivateLicense sets a marker and deletes the stored
 * value across hives and views. The one piece of shared state is the flag that limits native
 * extraction to one attempt per process.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace GalneTia.Setup.Services
{
    /// <summary>
    /// All methods are static, and the only mutable state is _shieldInitialized, so public methods
    /// can be called in any order; each ID method loads the native library itself before using it.
    /// </summary>
    public static class LicenseHelper
    {
        /// <summary>
        /// Registry path written by SaveLicense and cleared by DeactivateLicense, under HKCU and
        /// HKLM.
        /// </summary>
        private const string REG_KEY_GALNETIA = @"SOFTWARE\GalneTia";
        /// <summary>
        /// Only DeactivateLicense touches this path, and only to delete the stored value; nothing
        /// in this class writes to it.
        /// </summary>
        private const string REG_KEY_LEGACY = @"SOFTWARE\WallJoinPro";
        /// <summary>
        /// Name of the value that holds the key text under either path.
        /// </summary>
        private const string REG_VALUE = "LicenseKey";
        /// <summary>
        /// Marker value: DeactivateLicense sets it to "1" and SaveLicense deletes it, so its
        /// presence records an explicit deactivation.
        /// </summary>
        private const string REG_DEACTIVATED = "_deactivated";

        // ✅ RSA PUBLIC KEY (Verification Only)
        public const string RSA_PUBLIC_KEY = "<RSAKeyValue><Modulus>w8kcU3CPqGFvQMRDBRDhqlL/kHCiSyEkf8ZSHCATqqOecbb0+VvKBO885pIjAQ2AdMJQCSCovEJPTQGtwraaZQO0hBHC9hDz5mWGNTALof7FtLwhBPm0yvNQua2olgUPCSBl6+O4Uryquj8O7RovNN90yJ6lZhhcZwZSN5Aqs4hj5j4M/mAmYuHgTY2mheHcpoDl8UGEN/RF1Vb9JEmheKtGp6cNF+7WhgBvJ8R0kXWLVsztt9uxwZSsAJ1CcMvkMyhOzdKgrKvq6HpdSiAsbRMAuV2kU9zmVluw2pUtu8hYsvTaztvizBGkoa50Ic5MYdLWVwwK+54kox6kXQtxXw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        // ─── C++ Shield Native DLL Import ───
        [DllImport("GalneTia.Shield.dll", EntryPoint = "Shield_GetMachineId", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Native_Shield_GetMachineId([Out] StringBuilder outBuffer, int maxLen);

        /// <summary>
        /// Callers accept a result only when the function returns 1 and the buffer holds at least
        /// 19 characters, the length of four groups of four plus three dashes.
        /// </summary>
        [DllImport("GalneTia.Shield.dll", EntryPoint = "Shield_GetLegacyMachineId", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Native_Shield_GetLegacyMachineId([Out] StringBuilder outBuffer, int maxLen);

        // ─── Windows API Imports ───
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool SetDllDirectory(string lpPathName);

        /// <summary>
        /// Called after SetDllDirectory with the full path of the extracted file, so the module is
        /// already in the process when the DllImport entries above first bind by name.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        /// <summary>
        /// Used only for the volume serial number; callers pass null name buffers with size 0 and
        /// discard the other outputs.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool GetVolumeInformation(
            string rootPathName, System.Text.StringBuilder volumeNameBuffer, int volumeNameSize,
            out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags,
            System.Text.StringBuilder fileSystemNameBuffer, int fileSystemNameSize);

        /// <summary>
        /// Set in the finally block after the first attempt, whether or not it succeeded, so later
        /// calls skip extraction even if loading failed.
        /// </summary>
        private static bool _shieldInitialized = false;

        /// <summary>
        /// Extracts and loads the GalneTia.Shield.dll from embedded resources in Setup.exe.
        /// </summary>
        public static void EnsureShieldLoaded()
        {
            // Returns at once after any earlier attempt, so callers can call this before every
            // native call at little cost.
            if (_shieldInitialized) return;
            try
            {
                // A random folder name under the temp path gives each attempt its own copy; the
                // dot from GetRandomFileName is removed so the name has no extension.
                string shieldDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "GalneTia_Shield_" + System.IO.Path.GetRandomFileName().Replace(".", ""));
                // Returning here skips loading, but the finally block still marks the attempt as
                // done.
                if (System.IO.Directory.Exists(shieldDir)) return;
                System.IO.Directory.CreateDirectory(shieldDir);
                string shieldFile = System.IO.Path.Combine(shieldDir, "GalneTia.Shield.dll");
                bool extracted = false;

                // If the resource is absent the stream is null, nothing is loaded, and the later
                // native calls throw and fall back to managed code.
                using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("GalneTia.Setup.Resources.GalneTia.Shield.dll"))
                {
                    if (stream != null)
                    {
                        byte[] bytes = new byte[stream.Length];
                        stream.Read(bytes, 0, bytes.Length);
                        // CreateNew throws if a file already exists at this path; that exception
                        // lands in the catch below and loading is skipped.
                        using (var fs = new System.IO.FileStream(shieldFile, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None))
                        {
                            fs.Write(bytes, 0, bytes.Length);
                        }
                        extracted = true;
                    }
                }

                if (extracted && System.IO.File.Exists(shieldFile))
                {
                    // The directory is registered before loading so the native library and
                    // anything it depends on resolve from the same folder; neither return value is
                    // checked, and a failure shows up only when a native call throws.
                    SetDllDirectory(shieldDir);
                    LoadLibrary(shieldFile);
                }
            }
            catch { /* Non-fatal fallback if extraction fails */ }
            finally
            {
                _shieldInitialized = true;
            }
        }

        public static string GetMachineId()
        {
            try
            {
                // Never throws, so a failed extraction only means the native attempt below throws
                // and is caught.
                EnsureShieldLoaded();

                // 1. Try Native C++ Security Shield first
                try
                {
                    StringBuilder sb = new StringBuilder(64);
                    // Any other return code or a shorter string drops through to the managed
                    // computation instead of being returned.
                    if (Native_Shield_GetMachineId(sb, 64) == 1 && sb.Length >= 19)
                    {
                        return sb.ToString();
                    }
                }
                catch { /* Native DLL load failed, fallback to C# */ }

                // 2. C# Fallback Implementation
                string processorId = "";
                try
                {
                    // Takes the first processor that reports a non-empty ProcessorId; if the query
                    // fails or none does, processorId stays empty and still enters the hash.
                    using (var searcher = new System.Management.ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
                    {
                        foreach (var obj in searcher.Get())
                        {
                            processorId = obj["ProcessorId"]?.ToString() ?? "";
                            if (!string.IsNullOrEmpty(processorId)) break;
                        }
                    }
                }
                catch { }

                string baseBoardProduct = "";
                string systemProductName = "";
                try
                {
                    // The 64-bit view makes a 32-bit process read the same BIOS key a 64-bit
                    // process would.
                    using (var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                    using (var biosKey = hklm.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"))
                    {
                        if (biosKey != null)
                        {
                            baseBoardProduct = biosKey.GetValue("BaseBoardProduct")?.ToString() ?? "";
                            systemProductName = biosKey.GetValue("SystemProductName")?.ToString() ?? "";
                        }
                    }
                }
                catch { }

                string rawKey;
                // Either BIOS value being present selects the hardware form; for example processor
                // "abc ", board "X1" and no product give "GALNETIA_VAULT_HW_ABC_X1_", and the HW
                // and VOL prefixes keep the two raw strings apart.
                if (!string.IsNullOrEmpty(baseBoardProduct) || !string.IsNullOrEmpty(systemProductName))
                {
                    // ✅ Primary Source (BIOS board and product information)
                    rawKey = $"GALNETIA_VAULT_HW_{processorId.Trim().ToUpper()}_{baseBoardProduct.Trim()}_{systemProductName.Trim()}";
                }
                else
                {
                    // ✅ Fallback when BIOS information is unavailable
                    uint volSerial = 0;
                    try
                    {
                        // If the call fails, volSerial keeps 0; X8 pads to eight hex digits, so
                        // serial 0x1A2B becomes "00001A2B".
                        GetVolumeInformation("C:\\", null, 0, out volSerial, out _, out _, null, 0);
                    }
                    catch { }
                    rawKey = $"GALNETIA_VAULT_VOL_{processorId.Trim().ToUpper()}_{volSerial:X8}";
                }

                // The hash yields 32 bytes and 64 hex characters, of which only the first 16
                // characters are kept, grouped as XXXX-XXXX-XXXX-XXXX, which is the 19 characters
                // the native check expects.
                using (var sha256 = SHA256.Create())
                {
                    byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(rawKey));
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < bytes.Length; i++)
                        sb.Append(bytes[i].ToString("X2"));
                    string clean = sb.ToString();
                    return $"{clean.Substring(0, 4)}-{clean.Substring(4, 4)}-{clean.Substring(8, 4)}-{clean.Substring(12, 4)}";
                }
            }
            catch
            {
                // Reached only if something outside the inner try blocks throws; hashing machine
                // and user name means this ID differs per Windows user, unlike the hardware-based
                // form.
                string fallback = "LSPK_" + Environment.MachineName + "_" + Environment.UserName;
                using (var sha256 = SHA256.Create())
                {
                    byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(fallback));
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < bytes.Length; i++)
                        sb.Append(bytes[i].ToString("X2"));
                    string clean = sb.ToString();
                    return $"{clean.Substring(0, 4)}-{clean.Substring(4, 4)}-{clean.Substring(8, 4)}-{clean.Substring(12, 4)}";
                }
            }
        }

        /// <summary>
        /// Programmatically computes the matching MachineID for legacy activations.
        /// </summary>
        public static string GetLegacyMachineId()
        {
            // Same structure as GetMachineId, but the outer failure returns an empty string, which
            // ValidateLicenseKey treats as no match.
            try
            {
                EnsureShieldLoaded();

                // 1. Try Native C++ Security Shield first
                try
                {
                    StringBuilder sb = new StringBuilder(64);
                    if (Native_Shield_GetLegacyMachineId(sb, 64) == 1 && sb.Length >= 19)
                    {
                        return sb.ToString();
                    }
                }
                catch { }

                // 2. C# Fallback Implementation
                string processorId = "";
                try
                {
                    using (var searcher = new System.Management.ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
                    {
                        foreach (var obj in searcher.Get())
                        {
                            processorId = obj["ProcessorId"]?.ToString() ?? "";
                            if (!string.IsNullOrEmpty(processorId)) break;
                        }
                    }
                }
                catch { }

                // Unlike GetMachineId, the volume serial always enters this raw string, not only
                // when BIOS values are missing.
                uint volSerial = 0;
                try
                {
                    GetVolumeInformation("C:\\", null, 0, out volSerial, out _, out _, null, 0);
                }
                catch { }

                string machineGuid = "";
                try
                {
                    using (var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                    using (var cryptoKey = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    {
                        // Read through the 64-bit view; if the key or value is missing,
                        // machineGuid stays empty and the hash is still computed.
                        machineGuid = cryptoKey?.GetValue("MachineGuid")?.ToString() ?? "";
                    }
                }
                catch { }

                // Processor, serial and GUID are joined even when some are empty, so a machine
                // with no readable values still gets a fixed ID, for example
                // "GALNETIA_VAULT__00000000_".
                string rawKey = $"GALNETIA_VAULT_{processorId.Trim().ToUpper()}_{volSerial:X8}_{machineGuid.Trim()}";

                using (var sha256 = SHA256.Create())
                {
                    byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(rawKey));
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < bytes.Length; i++)
                        sb.Append(bytes[i].ToString("X2"));
                    string clean = sb.ToString();
                    // Same truncation and grouping as GetMachineId, so both IDs have the same
                    // 19-character shape.
                    return $"{clean.Substring(0, 4)}-{clean.Substring(4, 4)}-{clean.Substring(8, 4)}-{clean.Substring(12, 4)}";
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Lets IDs be compared regardless of dashes, spaces or case; for example "ab12-cd34 "
        /// becomes "AB12CD34", and null or empty gives "".
        /// </summary>
        public static string NormalizeMachineId(string id)
        {
            if (string.IsNullOrEmpty(id)) return "";
            return id.Replace("-", "").Replace(" ", "").Trim().ToUpper();
        }

        /// <summary>
        /// Supports both RSA Public Key validation (Version 2.0) and legacy deterministic activation.
        /// </summary>
        public static LicenseValidationResult ValidateLicenseKey(string licenseKey)
        {
            // The result starts invalid, and each return path below sets a Message; only the
            // lifetime, unexpired and legacy paths set IsValid.
            var result = new LicenseValidationResult { IsValid = false };

            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                result.Message = "License key is empty.";
                return result;
            }

            // The optional prefix is matched case-insensitively and removed before splitting.
            string cleanKey = licenseKey.Trim();
            if (cleanKey.StartsWith("LSKEY-", StringComparison.OrdinalIgnoreCase))
            {
                cleanKey = cleanKey.Substring(6);
            }
            // Removes line breaks inside the key, so a key pasted across several lines is joined
            // back into one string.
            cleanKey = cleanKey.Replace("\r", "").Replace("\n", "").Trim();

            // Computed once and used by both the signed and the legacy checks.
            string currentMachineId = NormalizeMachineId(GetMachineId());
            // Splits at the first '|' or '.' into at most two parts; standard Base64 contains
            // neither character, so a well-formed signed key splits once, while "AAA.BBB.CCC"
            // gives a second part that fails Base64 decoding and goes to the legacy check.
            string[] parts = cleanKey.Split(new[] { '|', '.' }, 2);

            // ✅ Check Version 2.0 (RSA Signature) Support
            if (parts.Length == 2)
            {
                // Any exception here, such as invalid Base64 or a failed key import, skips to the
                // legacy check instead of rejecting the key.
                try
                {
                    byte[] payloadBytes = Convert.FromBase64String(parts[0]);
                    byte[] signatureBytes = Convert.FromBase64String(parts[1]);

                    string payloadStr = Encoding.UTF8.GetString(payloadBytes);
                    string[] payloadParts = payloadStr.Split('|');

                    // The payload must read GALNETIA|machineId|expiry, and fields after the third
                    // are ignored. Any other payload falls through to the legacy check with no
                    // message.
                    if (payloadParts.Length >= 3 && payloadParts[0] == "GALNETIA")
                    {
                        // Normalized so dashes or case in the payload's ID do not affect the
                        // machine comparison.
                        string keyMachineId = NormalizeMachineId(payloadParts[1]);
                        string expirationStr = payloadParts[2].Trim().ToUpper();

                        // Verify signature using RSA Public Key
                        bool signatureValid = false;
                        using (var rsa = new RSACryptoServiceProvider())
                        {
                            rsa.FromXmlString(RSA_PUBLIC_KEY);
                            // VerifyData hashes the exact decoded payload bytes with SHA-256 and
                            // checks the signature with PKCS#1 v1.5 padding; a failed check
                            // returns at once and does not try the legacy form.
                            signatureValid = rsa.VerifyData(payloadBytes, "SHA256", signatureBytes);
                        }

                        if (!signatureValid)
                        {
                            result.Message = "Invalid digital signature (Tampered key).";
                            return result;
                        }

                        // Check Machine Binding
                        bool isMatch = string.Equals(currentMachineId, keyMachineId, StringComparison.OrdinalIgnoreCase);
                        // A key whose ID matches GetLegacyMachineId is also accepted; an empty
                        // legacy ID is excluded so it cannot match an empty ID in the payload.
                        if (!isMatch)
                        {
                            // Cross-check with legacy Machine ID
                            string currentLegacyMachineId = NormalizeMachineId(GetLegacyMachineId());
                            if (!string.IsNullOrEmpty(currentLegacyMachineId) && string.Equals(currentLegacyMachineId, keyMachineId, StringComparison.OrdinalIgnoreCase))
                            {
                                isMatch = true;
                            }
                        }

                        if (!isMatch)
                        {
                            result.Message = "License key is bound to a different machine.";
                            return result;
                        }

                        // Stores the ID as written in the payload, not the normalized form used
                        // for comparison.
                        result.MachineId = payloadParts[1];

                        // Check Expiration
                        if (expirationStr == "LIFETIME")
                        {
                            result.IsValid = true;
                            result.IsLifetime = true;
                            result.Message = "Active Lifetime License";
                            return result;
                        }

                        // Needs exactly yyyy-MM-dd; a value that is neither LIFETIME nor such a
                        // date leaves this block and falls through to the legacy check.
                        if (DateTime.TryParseExact(expirationStr, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime expiry))
                        {
                            result.ExpirationDate = expiry;
                            // Inclusive of the expiry day in UTC: an expiry equal to today is
                            // valid with 0 days remaining, and one three days later reports 3.
                            if (DateTime.UtcNow.Date <= expiry.Date)
                            {
                                int daysRemaining = (expiry.Date - DateTime.UtcNow.Date).Days;
                                result.IsValid = true;
                                result.IsLifetime = false;
                                result.Message = $"Active License (Expires in {daysRemaining} days: {expiry:yyyy-MM-dd})";
                                return result;
                            }
                            else
                            {
                                result.Message = $"License expired on {expiry:yyyy-MM-dd}.";
                                return result;
                            }
                        }
                    }
                }
                catch { /* Fallback to legacy format if not matching Version 2.0 */ }
            }

            // ✅ Check Legacy Deterministic Hash Support
            string salt = "<LEGACY_LICENSE_SALT>";
            // A legacy key is a salted SHA-256 of the normalized current machine ID, so it matches
            // only on the machine whose GetMachineId produced that ID.
            string legacyInput = currentMachineId + salt;

            using (var sha256 = SHA256.Create())
            {
                byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(legacyInput));
                StringBuilder sb = new StringBuilder();
                // Takes the first 16 of the 32 hash bytes, giving 32 hex characters.
                for (int i = 0; i < 16; i++)
                    sb.Append(hashBytes[i].ToString("X2"));

                string fullHash = sb.ToString();
                // The dashed form covers only the first 16 of those hex characters, in the same
                // grouping as the machine IDs.
                string formattedHash = $"{fullHash.Substring(0, 4)}-{fullHash.Substring(4, 4)}-{fullHash.Substring(8, 4)}-{fullHash.Substring(12, 4)}";

                // Replacing the letter O with zero accepts a key typed with O for 0; hex output
                // uses only 0-9 and A-F, so the target is unchanged by this step.
                string cleanInput = cleanKey.Replace("-", "").ToUpper().Replace("O", "0");
                string cleanTarget = fullHash.Replace("-", "").ToUpper().Replace("O", "0");

                // Two accepted forms: all 32 hex characters with or without dashes, or exactly the
                // 19-character dashed short form.
                if (cleanInput == cleanTarget || cleanKey.ToUpper().Replace("O", "0") == formattedHash)
                {
                    result.IsValid = true;
                    result.IsLifetime = true;
                    result.Message = "Active Lifetime License (Legacy)";
                    return result;
                }
            }

            // Also reached by a signed key with a valid structure whose expiry string could not be
            // parsed, and by any input that failed to decode as a signed key.
            result.Message = "Invalid license key.";
            return result;
        }

        /// <summary>
        /// Nothing is written unless the key validates; after that it returns true even if every
        /// registry write below fails, since each is caught on its own.
        /// </summary>
        public static bool SaveLicense(string key)
        {
            try
            {
                var validation = ValidateLicenseKey(key);
                if (!validation.IsValid)
                {
                    return false;
                }

                // Stores the trimmed key as entered, including any LSKEY- prefix and inner line
                // breaks, since ValidateLicenseKey strips those again on every check.
                string finalKey = key.Trim();

                // Save to GalneTia
                try
                {
                    // Default registry view of HKCU; the next block writes the same value through
                    // the explicit 64-bit view.
                    using (var baseKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(REG_KEY_GALNETIA))
                    {
                        // The marker is removed before the key is written, so saving a key undoes
                        // an earlier DeactivateLicense.
                        baseKey?.DeleteValue(REG_DEACTIVATED, false);
                        baseKey?.SetValue(REG_VALUE, finalKey);
                    }
                }
                catch { }

                // Save to CurrentUser\GalneTia (64-bit view)
                try
                {
                    using (var hkcu = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry64))
                    using (var subKey = hkcu.CreateSubKey(REG_KEY_GALNETIA))
                    {
                        subKey?.DeleteValue(REG_DEACTIVATED, false);
                        subKey?.SetValue(REG_VALUE, finalKey);
                    }
                }
                catch { }

                // ✅ Save to LocalMachine\GalneTia, accessible to all local users
                try
                {
                    // Writing under HKLM needs rights the process may lack; any failure is
                    // swallowed and the HKCU copies remain.
                    using (var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                    using (var galneTiaKey = hklm.CreateSubKey(REG_KEY_GALNETIA))
                    {
                        try
                        {
                            var security = galneTiaKey?.GetAccessControl();
                            if (security != null)
                            {
                                // Grants the built-in Users group read and set-value rights on
                                // this key, inherited by subkeys, so accounts without admin rights
                                // can read and rewrite the shared value.
                                var usersSid = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null);
                                var rule = new System.Security.AccessControl.RegistryAccessRule(
                                    usersSid,
                                    System.Security.AccessControl.RegistryRights.ReadKey | System.Security.AccessControl.RegistryRights.SetValue,
                                    System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                                    System.Security.AccessControl.PropagationFlags.None,
                                    System.Security.AccessControl.AccessControlType.Allow);
                                security.AddAccessRule(rule);
                                galneTiaKey.SetAccessControl(security);
                            }
                        }
                        catch { }
                        // Written even if the access-rule update above failed.
                        galneTiaKey?.SetValue(REG_VALUE, finalKey);
                    }
                }
                catch { }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each step catches its own exceptions, so this returns true whenever it runs, no matter
        /// how many deletions succeed.
        /// </summary>
        public static bool DeactivateLicense()
        {
            try
            {
                // ✅ Soft deactivation: Mark as explicitly deactivated
                try
                {
                    using (var baseKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(REG_KEY_GALNETIA))
                    {
                        // The marker is written only under HKCU; the HKLM copy loses its value in
                        // the loop below but gets no marker.
                        baseKey?.SetValue(REG_DEACTIVATED, "1");
                        baseKey?.DeleteValue(REG_VALUE, false);
                    }
                }
                catch { }

                try
                {
                    using (var hkcu = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry64))
                    using (var subKey = hkcu.CreateSubKey(REG_KEY_GALNETIA))
                    {
                        subKey?.SetValue(REG_DEACTIVATED, "1");
                        subKey?.DeleteValue(REG_VALUE, false);
                    }
                }
                catch { }

                // Also clear legacy registry key
                try
                {
                    // The legacy path is opened for writing only if it exists; a missing key gives
                    // null and nothing happens.
                    using (var baseKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(REG_KEY_LEGACY, true))
                    {
                        baseKey?.DeleteValue(REG_VALUE, false);
                    }
                }
                catch { }

                // ✅ Clear matching keys from all registry hives and views dynamically
                string[] rootPaths = new[] { REG_KEY_GALNETIA, REG_KEY_LEGACY };
                // Two hives, three views and two paths give twelve attempts; only the LicenseKey
                // value is deleted, and the keys and the HKCU marker stay.
                var hives = new[] { Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryHive.LocalMachine };
                var views = new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32, Microsoft.Win32.RegistryView.Default };

                foreach (var hive in hives)
                {
                    foreach (var view in views)
                    {
                        foreach (var rootPath in rootPaths)
                        {
                            try
                            {
                                using (var rootKey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view))
                                using (var subKey = rootKey.OpenSubKey(rootPath, true))
                                {
                                    // Under HKLM this needs write access to the key; a failed open
                                    // or delete is skipped and the loop goes on.
                                    subKey?.DeleteValue(REG_VALUE, false);
                                }
                            }
                            catch { }
                        }
                    }
                }

                // Success means only that the method finished, not that any value was removed.
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
