/*
 * Checks before launch that this machine and the installed package can run the client, and records
 * the outcome. Check runs the steps in order: the OS version gate, the self-contained runtime
 * check on the client folder, a load-and-free probe of each bundled native library, a probe of the
 * system shader compiler, and finally a hardware Direct3D 11 device. Each step either passes
 * silently or throws with a user-facing message. However it ends, a JSON report of the checks
 * passed so far is written under the root's .update folder, and any exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Ralverix.Security;

namespace Ralverix.Update
{
    public static class Prerequisites
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OsVersion
        {
            /// <summary>
            /// size must hold the struct's marshalled size before RtlGetVersion is called, as
            /// CheckPlatform does.
            /// </summary>
            public int size, major, minor, build, platform;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string servicePack;
        }
        [DllImport("ntdll.dll", CharSet = CharSet.Unicode)]
        private static extern int RtlGetVersion(ref OsVersion version);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryEx(string file, IntPtr reserved, uint flags);
        [DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr module);
        [DllImport("d3d11.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int D3D11CreateDevice(IntPtr adapter, int driver, IntPtr software, uint flags, uint[] levels, uint count, uint sdk, out IntPtr device, out uint level, out IntPtr context);

        /// <summary>
        /// All three conditions must hold: a 64-bit OS, major version 10 or higher, and build 14393
        /// or later. For example, major 10 with build 19045 passes, while build 10586 or a 32-bit
        /// OS fails. Windows 11 also reports major 10, so it passes on its build number.
        /// </summary>
        public static bool PlatformSupported(bool x64, int major, int build) { return x64 && major >= 10 && build >= 14393; }
        public static void CheckPlatform()
        {
            var v = new OsVersion { size = Marshal.SizeOf(typeof(OsVersion)) };
            // A nonzero status from RtlGetVersion counts the same as an unsupported version, so a
            // failed query also blocks launch.
            if (RtlGetVersion(ref v) != 0 || !PlatformSupported(Environment.Is64BitOperatingSystem, v.major, v.build))
                throw new InvalidOperationException("Ralverix için 64 bit Windows 10 (1607 veya sonrası) / Windows 11 gereklidir. Windows sürümünüzü güncelleyin.");
        }
        public static void Check(string root, Action<ProgressInfo> progress, CancellationToken cancel)
        {
            // The platform check runs before any progress report, so an unsupported OS fails
            // without the callback ever being invoked.
            CheckPlatform(); cancel.ThrowIfCancellationRequested();
            if (progress != null) progress(new ProgressInfo { text = ".NET, grafik ve ses bileşenleri denetleniyor…", percent = 96 });
            // Filled as each check passes; on failure it still holds the entries gathered before
            // the throw, which shows how far the checks got.
            var report = new Dictionary<string, string>();
            try
            {
                // The runtime configuration is checked before any DLL is loaded, so a
                // framework-dependent build is rejected with a configuration message rather than a
                // load error.
                var client = Format.PathIn(root, "Client", false); RequireSelfContained(client);
                report["dotnet"] = "Paket içindeki .NET çalışma ortamı; sistem kurulumu gerekmiyor.";
                // Each library is loaded by full path from the package's Client folder and freed
                // immediately. A successful load shows the file is present, matches the process
                // architecture and can resolve its own dependencies, without keeping it mapped.
                foreach (var dll in new[] { "hostfxr.dll", "hostpolicy.dll", "coreclr.dll", "clrjit.dll", "SDL3.dll", "FNA3D.dll", "FAudio.dll", "opus.dll", "zlib.dll", "libtheorafile.dll", "msquic.dll" })
                {
                    cancel.ThrowIfCancellationRequested();
                    var file = Format.PathIn(root, "Client/" + dll, true);
                    var module = LoadLibraryEx(file, IntPtr.Zero, 0x900);
                    // GetLastWin32Error is read right after the failed call, which depends on
                    // SetLastError = true on the import.
                    if (module == IntPtr.Zero) throw new InvalidOperationException(NativeFailure(dll, Marshal.GetLastWin32Error()));
                    FreeLibrary(module); report[dll] = "Yüklendi";
                }
                // The shader compiler is taken from the Windows system directory rather than the
                // package, with a different flags value from the bundled libraries.
                var compiler = LoadLibraryEx(Path.Combine(Environment.SystemDirectory, "d3dcompiler_47.dll"), IntPtr.Zero, 0x800);
                if (compiler == IntPtr.Zero) throw new InvalidOperationException(NativeFailure("Windows Direct3D shader derleyicisi", Marshal.GetLastWin32Error()));
                FreeLibrary(compiler); report["d3dcompiler_47.dll"] = "Windows bileşeni yüklendi";
                // Reaching WriteReport with true means every earlier entry in the report
                // succeeded.
                CheckGraphics(); report["graphics"] = "Direct3D 11 donanım aygıtı hazır.";
                WriteReport(root, true, report, null);
            }
            catch (Exception ex) { WriteReport(root, false, report, ex.Message); throw; }
        }
        /// <summary>
        /// Requires a self-contained layout: runtimeOptions must list includedFrameworks and must
        /// not name a framework or frameworks to resolve from a machine-wide install, and a fixed
        /// set of core runtime files must sit beside it. A missing config file surfaces as the
        /// exception from File.ReadAllText, not as InvalidDataException.
        /// </summary>
        public static void RequireSelfContained(string client)
        {
            var json = Format.Json().DeserializeObject(File.ReadAllText(Path.Combine(client, "Ralverix.Client.runtimeconfig.json"))) as Dictionary<string, object>;
            // json is null when the text does not deserialize to an object dictionary, for example
            // when the top level is an array.
            object options; if (json == null || !json.TryGetValue("runtimeOptions", out options)) throw new InvalidDataException("İstemci .NET yapılandırması eksik. Dosya kontrolünü tekrar çalıştırın.");
            var runtime = options as Dictionary<string, object>;
            if (runtime == null || !runtime.ContainsKey("includedFrameworks") || runtime.ContainsKey("framework") || runtime.ContainsKey("frameworks")) throw new InvalidDataException("İstemci kendi .NET çalışma ortamını içermiyor. Güncel tam paketi kullanın.");
            foreach (var name in new[] { "System.Private.CoreLib.dll", "System.Runtime.dll", "hostfxr.dll", "hostpolicy.dll", "coreclr.dll" })
                if (!File.Exists(Path.Combine(client, name))) throw new FileNotFoundException("Paket içindeki .NET dosyası eksik: " + name + ". Dosya kontrolünü tekrar çalıştırın.");
        }
        /// <summary>
        /// Code 193 gets a dedicated message about the wrong architecture; every other code is
        /// embedded in a generic repair message.
        /// </summary>
        public static string NativeFailure(string file, int code) { return code == 193 ? file + " bu bilgisayarın mimarisiyle uyumlu değil. 64 bit Ralverix paketini kullanın." : file + " yüklenemedi (Windows hata kodu " + code + "). Oyun dosyaları doğrulandı; Windows Update ile sistem bileşenlerini onarıp yeniden başlatın."; }
        /// <summary>
        /// Creates and immediately releases a hardware Direct3D 11 device, proving the driver can
        /// provide one of the three feature levels in levels, which are tried in array order.
        /// </summary>
        private static void CheckGraphics()
        {
            // Both pointers start at zero, so the finally block releases only what
            // D3D11CreateDevice actually returned, even when it throws.
            IntPtr device = IntPtr.Zero, context = IntPtr.Zero;
            try
            {
                uint level; var levels = new uint[] { 0xB000, 0xA100, 0xA000 };
                // hr is an HRESULT, so any negative value is a failure; it is shown as eight hex
                // digits. A missing d3d11.dll surfaces on this first call as DllNotFoundException,
                // which the catch turns into a repair message.
                var hr = D3D11CreateDevice(IntPtr.Zero, 1 /*HARDWARE*/, IntPtr.Zero, 0, levels, (uint)levels.Length, 7 /*D3D11_SDK_VERSION*/, out device, out level, out context);
                if (hr < 0) throw new InvalidOperationException("Direct3D 11 grafik aygıtı açılamadı (0x" + hr.ToString("X8") + "). Ekran kartı sürücünüzü Windows Update veya üreticinizin resmi uygulamasıyla güncelleyin.");
            }
            catch (DllNotFoundException) { throw new InvalidOperationException("Windows Direct3D bileşeni eksik. Windows Update üzerinden sisteminizi onarın; rastgele DLL indirmeyin."); }
            finally { if (context != IntPtr.Zero) Marshal.Release(context); if (device != IntPtr.Zero) Marshal.Release(device); }
        }
        /// <summary>
        /// Writes passed, a UTC round-trip timestamp, the per-check map and the error text (null on
        /// success) as JSON.
        /// </summary>
        private static void WriteReport(string root, bool passed, Dictionary<string, string> checks, string error)
        {
            var file = Format.PathIn(root, ".update/prerequisites.json", false);
            // The .update folder may not exist yet, so it is created before writing.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            Format.AtomicText(file, Format.Json().Serialize(new { passed, at = DateTime.UtcNow.ToString("o"), checks, error }));
        }
    }
}
