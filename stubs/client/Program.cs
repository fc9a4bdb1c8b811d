/*
 * Stands in for the game client, Client/Ralverix.Client.exe, which can't be had here. It reads the
 * release of .update/installed.json in the game folder (the manifest inside the envelope, without
 * checking the signature) and answers the modes the updater starts it in:
 *   --prepare-only                          exits 0.
 *   --verify                                hashes the release's files, prints those that don't
 *                                           match, exits 0 when all match and 1 otherwise.
 *   --ralverix-preflight-v1 <pid> <ticks>   hashes GameData with VSP1 lines, then waits until
 *                                           standard input closes.
 *   --ralverix-startup-v2[-deferred] <pid> <ticks> [flags]
 *                                           answers the VSC2 lines of standard input.
 *   anything else                           a plain start: a line in Client/launches.log.
 * The data-lease pipe is not served.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Ralverix.Client
{
    internal static class Program
    {
        private sealed class Release { public int version; public List<Asset> files; }
        private sealed class Asset { public string path, sha256; public long size; }

        private static readonly string Client = Path.GetDirectoryName(typeof(Program).Assembly.Location);
        private static readonly string Root = Path.GetDirectoryName(Client);

        static int Main(string[] args)
        {
            string mode = args.Length > 0 ? args[0] : "";
            if (mode == "--prepare-only") return 0;
            if (mode == "--verify")
            {
                var bad = Installed().files.Where(a => !Matches(a, null)).ToList();
                foreach (var asset in bad) Console.WriteLine(asset.path);
                return bad.Count == 0 ? 0 : 1;
            }
            if (mode == "--ralverix-preflight-v1")
            {
                string error = VerifyData();
                Console.WriteLine(error == null ? "VSP1 READY" : "VSP1 ERROR " + error);
                while (Console.In.ReadLine() != null) { }
                return 0;
            }
            if (mode == "--ralverix-startup-v2" || mode == "--ralverix-startup-v2-deferred")
            {
                Console.WriteLine("VSC2 WAITING");
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    if (line == "VSC2 SHOW" && mode.EndsWith("-deferred", StringComparison.Ordinal)) Console.WriteLine("VSC2 SHOWN");
                    else if (line.StartsWith("VSC2 PROGRESS ", StringComparison.Ordinal))
                    {
                        string[] parts = line.Split(' ');
                        Log("startup.log", parts[2] + " " + Encoding.UTF8.GetString(Convert.FromBase64String(parts[3])).Replace('\n', ' '));
                    }
                    else if (line == "VSC2 VERIFY")
                    {
                        string error = VerifyData();
                        Console.WriteLine(error == null ? "VSC2 VERIFIED" : "VSC2 ERROR " + error);
                    }
                    else if (line == "VSC2 RELEASE")
                    {
                        Console.WriteLine("VSC2 RELEASED");
                        Log("launches.log", string.Join(" ", args.Skip(3)));
                    }
                }
                return 0;
            }
            Log("launches.log", string.Join(" ", args));
            return 0;
        }

        private static Release Installed()
        {
            var serializer = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
            var envelope = (Dictionary<string, object>)serializer.DeserializeObject(File.ReadAllText(Path.Combine(Root, ".update", "installed.json")));
            return serializer.Deserialize<Release>(Encoding.UTF8.GetString(Convert.FromBase64String((string)envelope["manifest"])));
        }

        /// <summary>
        /// Hashes the release's GameData files and prints "VSP1 PROGRESS done total" as the bytes go
        /// by. Returns null when all match, else the error text.
        /// </summary>
        private static string VerifyData()
        {
            try
            {
                var data = Installed().files.Where(a => a.path.StartsWith("GameData/", StringComparison.OrdinalIgnoreCase)).ToList();
                long total = data.Sum(a => a.size), done = 0;
                Console.WriteLine("VSP1 PROGRESS 0 " + total);
                foreach (var asset in data)
                    if (!Matches(asset, n => { done += n; Console.WriteLine("VSP1 PROGRESS " + done + " " + total); }))
                        return "Oyun dosyası uyuşmuyor: " + asset.path;
                return null;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException || ex is FormatException || ex is ArgumentException)
            {
                return ex.Message;
            }
        }

        private static bool Matches(Asset asset, Action<int> read)
        {
            string path = Path.Combine(Root, asset.path.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(path) || new FileInfo(path).Length != asset.size) return false;
            using (var sha = SHA256.Create())
            using (var file = File.OpenRead(path))
            {
                var buffer = new byte[1024 * 1024]; int n;
                while ((n = file.Read(buffer, 0, buffer.Length)) > 0)
                {
                    sha.TransformBlock(buffer, 0, n, null, 0);
                    read?.Invoke(n);
                }
                sha.TransformFinalBlock(buffer, 0, 0);
                return BitConverter.ToString(sha.Hash).Replace("-", "").Equals(asset.sha256, StringComparison.OrdinalIgnoreCase);
            }
        }

        private static void Log(string file, string text)
        {
            File.AppendAllText(Path.Combine(Client, file), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine);
        }
    }
}
