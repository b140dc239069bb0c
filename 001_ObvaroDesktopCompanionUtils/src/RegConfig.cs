using Microsoft.Win32;

namespace Obvaro.Desktop.Companion.Utils
{
    /// <summary>
    /// Values an installer or an administrator sets under the product's registry key.
    /// </summary>
    public static class RegConfig
    {
        private static string KeyPath => @"Software\Obvaro\" + Globals.getProductName();

        /// <summary>
        /// The current user's value wins over the machine's; the default stands when neither is set.
        /// </summary>
        public static string? GetValue(string name, string? defaultValue)
        {
            foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                using var key = root.OpenSubKey(KeyPath);
                if (key?.GetValue(name) is string value)
                {
                    return value;
                }
            }
            return defaultValue;
        }
    }
}
