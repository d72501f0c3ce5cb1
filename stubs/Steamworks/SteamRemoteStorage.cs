// Stand-in for Steam's remote storage (Steamworks.SteamRemoteStorage); this is not Steam.
// It keeps the "cloud" files in a folder on this machine that the host sets, and has only the
// static members that the project's files call by name (through reflection).
using System;
using System.IO;
using System.Linq;

namespace Steamworks
{
    public static class SteamRemoteStorage
    {
        /// <summary>Stand-in host API (not Steam): the folder that holds the cloud files.</summary>
        public static string Folder { get; set; } = Path.Combine(Path.GetTempPath(), "SteamRemoteStorageStandIn");

        /// <summary>Stand-in host API (not Steam): whether cloud is enabled for app and account.</summary>
        public static bool CloudEnabled { get; set; } = true;

        private static string PathOf(string name)
        {
            return Path.Combine(Folder, name.Replace('/', Path.DirectorySeparatorChar));
        }

        private static string[] Names()
        {
            if (!Directory.Exists(Folder)) return Array.Empty<string>();
            return Directory.GetFiles(Folder, "*", SearchOption.AllDirectories)
                .Select(p => Path.GetRelativePath(Folder, p).Replace(Path.DirectorySeparatorChar, '/'))
                .OrderBy(n => n, StringComparer.Ordinal)
                .ToArray();
        }

        public static bool FileWrite(string pchFile, byte[] pvData, int cubData)
        {
            string path = PathOf(pchFile);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, pvData.Take(cubData).ToArray());
            return true;
        }

        public static int FileRead(string pchFile, byte[] pvData, int cubDataToRead)
        {
            string path = PathOf(pchFile);
            if (!File.Exists(path)) return 0;
            byte[] bytes = File.ReadAllBytes(path);
            int n = Math.Min(cubDataToRead, bytes.Length);
            Array.Copy(bytes, pvData, n);
            return n;
        }

        public static bool FileExists(string pchFile)
        {
            return File.Exists(PathOf(pchFile));
        }

        public static bool FileDelete(string pchFile)
        {
            string path = PathOf(pchFile);
            if (!File.Exists(path)) return false;
            File.Delete(path);
            return true;
        }

        public static int GetFileSize(string pchFile)
        {
            string path = PathOf(pchFile);
            return File.Exists(path) ? (int)new FileInfo(path).Length : 0;
        }

        public static int GetFileCount()
        {
            return Names().Length;
        }

        public static string GetFileNameAndSize(int iFile, out int pnFileSizeInBytes)
        {
            string[] names = Names();
            if (iFile < 0 || iFile >= names.Length)
            {
                pnFileSizeInBytes = 0;
                return string.Empty;
            }
            pnFileSizeInBytes = GetFileSize(names[iFile]);
            return names[iFile];
        }

        public static bool IsCloudEnabledForApp()
        {
            return CloudEnabled;
        }

        public static bool IsCloudEnabledForAccount()
        {
            return CloudEnabled;
        }
    }
}
