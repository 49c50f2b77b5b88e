using Microsoft.Win32;

namespace PelnoMex.Methods.Windows
{
    public static class RegistryMethods
    {
        public static void WriteStringValue(RegistryHive hive, string keyPath, string name, string value)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            using (var key = baseKey.CreateSubKey(keyPath))
            {
                key.SetValue(name, value, RegistryValueKind.String);
            }
        }

        /// <summary>
        /// A HKLM value from the 64-bit view, else from the 32-bit view; null when absent.
        /// </summary>
        public static string GetString3264Value(string keyPath, string name)
        {
            return GetString(RegistryView.Registry64, keyPath, name) ?? GetString(RegistryView.Registry32, keyPath, name);
        }

        private static string GetString(RegistryView view, string keyPath, string name)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (var key = baseKey.OpenSubKey(keyPath))
            {
                return key?.GetValue(name)?.ToString();
            }
        }
    }
}
