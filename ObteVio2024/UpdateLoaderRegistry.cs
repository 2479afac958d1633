using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace ObteVio
{
    /// <summary>
    /// Registry loader-entry operations for AutoCAD application entries.
    /// </summary>
    internal sealed class UpdateLoaderRegistry : IUpdateLoaderRegistry
    {
        /// <summary>
        /// Enumerates the registry paths of every existing application entry across
        /// all AutoCAD versions and profiles of the current user.
        /// </summary>
        public IEnumerable<string> ApplicationKeys()
        {
            // An absent AutoCAD root gives an empty list rather than null, so callers can
            // enumerate the result without a check.
            List<string> keys = new List<string>();

            using (RegistryKey root = Registry.CurrentUser.OpenSubKey("Software\\Autodesk\\AutoCAD"))
            {
                if (root == null)
                    return keys;

                // Walks AutoCAD\<version>\<profile>\Applications\<name>. A level that cannot be
                // opened is skipped, so a missing Applications key under one profile does not stop
                // the other profiles.
                foreach (string autocadVersion in root.GetSubKeyNames())
                {
                    using (RegistryKey versionKey = root.OpenSubKey(autocadVersion))
                    {
                        if (versionKey == null)
                            continue;

                        foreach (string profile in versionKey.GetSubKeyNames())
                        {
                            using (RegistryKey applications = versionKey.OpenSubKey(profile + "\\Applications"))
                            {
                                if (applications == null)
                                    continue;

                                // The result is relative to HKEY_CURRENT_USER, the same hive that
                                // ReadLoader and WriteLoader open. Path.Combine joins with
                                // backslashes on Windows, the separator that registry subkey paths
                                // use.
                                foreach (string applicationName in applications.GetSubKeyNames())
                                    keys.Add(Path.Combine(
                                        "Software\\Autodesk\\AutoCAD",
                                        autocadVersion,
                                        profile,
                                        "Applications",
                                        applicationName));
                            }
                        }
                    }
                }
            }

            return keys;
        }

        /// <summary>
        /// Reads the LOADER value for a registry path, or null when the key is absent.
        /// </summary>
        public string ReadLoader(string path)
        {
            // Gives null both when the key is absent and when LOADER is missing or is not a string
            // value.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path))
                return key?.GetValue("LOADER") as string;
        }

        /// <summary>
        /// Writes the LOADER value for a registry path.
        /// </summary>
        public void WriteLoader(string path, string loader)
        {
            // Opens the key for writing. A key that has disappeared since enumeration is skipped,
            // not recreated.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path, true))
            {
                if (key != null)
                    key.SetValue("LOADER", loader, RegistryValueKind.String);
            }
        }
    }
}
