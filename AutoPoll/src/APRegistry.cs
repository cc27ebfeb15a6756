/*
 * Reads and writes the program's settings under the current user's registry key. Each public
 * property is a thin wrapper over a typed getter and setter pair that ends in Get or Set. Nothing
 * is cached, so every read opens the key again and sees the latest write. Reads never throw: a
 * missing key, a missing value, an access failure or a value of an unexpected kind all yield the
 * property's default. Writes create the key when needed and let any failure reach the caller.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace AutoPoll
{
    /// <summary>
    /// Program-wide settings kept in HKEY_CURRENT_USER\Software\AutoPoll, one value per property,
    /// named after it (bool and int as REG_DWORD, string as REG_SZ, string[] as REG_MULTI_SZ). A
    /// value that is missing or unreadable gives the default for a new machine.
    /// </summary>
    public static class APRegistry
    {
        /// <summary>
        /// Relative to HKEY_CURRENT_USER, and shared by Get and Set so readers and writers always
        /// address the same key.
        /// </summary>
        private const string KeyPath = @"Software\AutoPoll";

        /// <summary>
        /// Looked up again on every access rather than stored, so each default built from it
        /// follows the current Documents folder.
        /// </summary>
        private static string Documents
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments); }
        }

        /// <summary>
        /// Default output and capture folder. Callers append file names, so it always ends in a
        /// backslash.
        /// </summary>
        public static string DefaultDownloadDir
        {
            get
            {
                // Unlike the other string settings, a stored empty string is treated like a
                // missing one here, because GetString substitutes its default only for null.
                string dir = GetString("DefaultDownloadDir", "");
                if (dir.Length == 0)
                    dir = Documents;
                // For example, a stored "C:\Data" comes back as "C:\Data\", and an empty value
                // gives the Documents path plus a backslash.
                return dir.EndsWith("\\") ? dir : dir + "\\";
            }
            // The value is stored as given; the trailing backslash is added only on read.
            set { SetString("DefaultDownloadDir", value); }
        }
        public static string DefaultLocalFileDir
        {
            // A stored empty string is returned as empty, not replaced by Documents, since only a
            // missing or non-string value takes the default.
            get { return GetString("DefaultLocalFileDir", Documents); }
            set { SetString("DefaultLocalFileDir", value); }
        }
        public static string DefaultEventLogFile
        {
            get { return GetString("DefaultEventLogFile", Path.Combine(Documents, "AutoPollEventLog.txt")); }
            set { SetString("DefaultEventLogFile", value); }
        }
        public static string IPAddress
        {
            get { return GetString("IPAddress", "0.0.0.0"); }
            set { SetString("IPAddress", value); }
        }
        public static int IPPort
        {
            get { return GetInt("IPPort", 23); }
            set { SetInt("IPPort", value); }
        }
        public static int Timeout
        {
            get { return GetInt("Timeout", 30); }
            set { SetInt("Timeout", value); }
        }
        public static string RedirectorUserName
        {
            get { return GetString("RedirectorUserName", ""); }
            set { SetString("RedirectorUserName", value); }
        }
        public static string RedirectorPassword
        {
            get { return GetString("RedirectorPassword", ""); }
            set { SetString("RedirectorPassword", value); }
        }
        public static string ModemPortName
        {
            get { return GetString("ModemPortName", "COM1"); }
            set { SetString("ModemPortName", value); }
        }
        public static string[] PhoneNumbers
        {
            // Never null: a missing value reads as a new empty array.
            get { return GetStrings("PhoneNumbers"); }
            set { SetStrings("PhoneNumbers", value); }
        }
        public static string[] InitStrings
        {
            get { return GetStrings("InitStrings"); }
            set { SetStrings("InitStrings", value); }
        }
        public static bool AutoLoadSetup
        {
            get { return GetBool("AutoLoadSetup", false); }
            set { SetBool("AutoLoadSetup", value); }
        }
        public static bool AutoEventLog
        {
            get { return GetBool("AutoEventLog", false); }
            set { SetBool("AutoEventLog", value); }
        }
        public static string LastSetupFile
        {
            get { return GetString("LastSetupFile", ""); }
            set { SetString("LastSetupFile", value); }
        }
        public static bool EnableBroadcast
        {
            get { return GetBool("EnableBroadcast", false); }
            set { SetBool("EnableBroadcast", value); }
        }
        public static int BroadcastIPPort
        {
            get { return GetInt("BroadcastIPPort", 3270); }
            set { SetInt("BroadcastIPPort", value); }
        }
        public static bool SuppressBroadcastHeader
        {
            get { return GetBool("SuppressBroadcastHeader", false); }
            set { SetBool("SuppressBroadcastHeader", value); }
        }
        public static bool UseTextBroadcastHeaders
        {
            get { return GetBool("UseTextBroadcastHeaders", false); }
            set { SetBool("UseTextBroadcastHeaders", value); }
        }
        public static bool CustomRedirectorAddressAndPort
        {
            get { return GetBool("CustomRedirectorAddressAndPort", false); }
            set { SetBool("CustomRedirectorAddressAndPort", value); }
        }
        public static string CustomRedirectorAddress
        {
            get { return GetString("CustomRedirectorAddress", ""); }
            set { SetString("CustomRedirectorAddress", value); }
        }
        public static int CustomRedirectorPort
        {
            get { return GetInt("CustomRedirectorPort", 0); }
            set { SetInt("CustomRedirectorPort", value); }
        }

        private static object Get(string name)
        {
            try
            {
                // Opened without the writable flag, only for this one read, and disposed before
                // the value is used.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath))
                {
                    // The key is null until the first Set has created it; GetValue gives null for
                    // a value that does not exist.
                    return key == null ? null : key.GetValue(name);
                }
            }
            catch (Exception)
            {
                // Any failure, such as denied access, is handled exactly like a missing value, so
                // the caller gets the default.
                return null;
            }
        }

        private static void Set(string name, object value, RegistryValueKind kind)
        {
            // CreateSubKey opens the key for writing, creating it if absent; nothing here catches,
            // so a failed write throws to the caller.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                key.SetValue(name, value, kind);
            }
        }

        private static string GetString(string name, string def)
        {
            // A value of another kind, such as a REG_DWORD, fails the cast, gives null, and so
            // falls back to the default.
            string s = Get(name) as string;
            return s == null ? def : s;
        }

        private static void SetString(string name, string value)
        {
            // Null is written as an empty string, so later reads return "" rather than the
            // default.
            Set(name, value == null ? "" : value, RegistryValueKind.String);
        }

        private static int GetInt(string name, int def)
        {
            object v = Get(name);
            // A REG_DWORD is read back as an int; any other kind, including a string holding
            // digits, gives the default.
            return v is int ? (int)v : def;
        }

        private static void SetInt(string name, int value)
        {
            Set(name, value, RegistryValueKind.DWord);
        }

        private static bool GetBool(string name, bool def)
        {
            object v = Get(name);
            // Any nonzero DWORD reads as true, so a value of 2 set by hand counts as true.
            return v is int ? (int)v != 0 : def;
        }

        private static void SetBool(string name, bool value)
        {
            // Written as 1 or 0, which GetBool reads back unchanged.
            Set(name, value ? 1 : 0, RegistryValueKind.DWord);
        }

        private static string[] GetStrings(string name)
        {
            string[] v = Get(name) as string[];
            return v == null ? new string[0] : v;
        }

        private static void SetStrings(string name, string[] value)
        {
            // Null is stored as an empty REG_MULTI_SZ, which reads back as an empty array.
            Set(name, value == null ? new string[0] : value, RegistryValueKind.MultiString);
        }
    }
}
