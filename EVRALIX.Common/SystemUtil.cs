using System;
using System.IO;

namespace EVRALIX.Common
{
    /// <summary>
    /// Where the system keeps its data files (configuration bags, product definitions, device lists, logs).
    /// </summary>
    public static class SystemUtil
    {
        /// <summary>App setting that names the data folder.</summary>
        public const String SystemRootDataFolderSetting = "SystemRootDataFolder";

        /// <summary>
        /// The folder named by the SystemRootDataFolder setting; without it, EVRALIX\Dacss under the user's
        /// application data. The folder is created when missing.
        /// </summary>
        public static String GetSystemRootDataFolder()
        {
            String folder;
            if (!DacssConfigurationManager.GetString(SystemRootDataFolderSetting, out folder) || String.IsNullOrWhiteSpace(folder))
            {
                folder = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EVRALIX"), "Dacss");
            }
            folder = Environment.ExpandEnvironmentVariables(folder);
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The file's path in the data folder. The name may hold sub folders, separated by '\' or '/'; they are
        /// created when missing.
        /// </summary>
        public static String GetSystemDataFilespec(String fileName)
        {
            String relative = (fileName ?? String.Empty).Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
            String filespec = Path.Combine(GetSystemRootDataFolder(), relative);
            String folder = Path.GetDirectoryName(filespec);
            if (!String.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            return filespec;
        }
    }
}
