using System.IO;

namespace Obvaro.Desktop.Companion.Utils
{
    public static class Globals
    {
        // The same name as Logger's log file.
        private const string ProductName = "New Obvaro";

        /// <summary>The name of the Run value, the settings file and the data folder.</summary>
        public static string getProductName() => ProductName;

        /// <summary>The name the user sees, in the main window's title.</summary>
        public static string getProductDisplayName() => ProductName;

        /// <summary>
        /// The per-user local folder of the product, created when missing: the settings file, the
        /// WebView2 profile and the log live there.
        /// </summary>
        public static string getUserDataFolder()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obvaro", ProductName);
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
