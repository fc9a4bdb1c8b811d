using System;
using System.IO;
using System.Linq;

namespace Ralverix.Update
{
    /// <summary>
    /// Where the game's launcher lies in the game folder: the client program that the release
    /// lists.
    /// </summary>
    internal static class LauncherLayout
    {
        private const string Launcher = "Client/Ralverix.Client.exe";

        public static string Select(Release release)
        {
            if (!release.files.Any(a => a.path.Equals(Launcher, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Güncelleme listesinde Ralverix istemcisi yok.");
            return Launcher;
        }

        public static string RequireGuarded(string root, string launcher)
        {
            if (!Launcher.Equals(launcher, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Geçersiz başlatıcı yolu: " + launcher);
            string path = Format.PathIn(root, Launcher, true);
            if (!File.Exists(path)) throw new FileNotFoundException("Ralverix istemcisi bulunamadı. Dosya kontrolünü tekrar çalıştırın.", path);
            return path;
        }

        public static string ForVerification(string root) { return RequireGuarded(root, Launcher); }

        /// <summary>
        /// The launcher's folder and GameData are hidden so that the game folder offers
        /// Ralverix.exe as its entry. File contents are not touched.
        /// </summary>
        public static void HideInnerFiles(string root, string launcher)
        {
            foreach (string folder in new[] { Path.GetDirectoryName(Format.PathIn(root, launcher, true)), Format.PathIn(root, "GameData", true) })
                if (Directory.Exists(folder)) new DirectoryInfo(folder).Attributes |= FileAttributes.Hidden;
        }
    }
}
