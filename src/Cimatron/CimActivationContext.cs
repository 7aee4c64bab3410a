/*
 * Runs Cimatron API calls inside a Windows side-by-side activation context built from a manifest
 * placed beside this assembly, so files named in the manifest resolve from the Cimatron program
 * folder. Run creates the context lazily through EnsureCreated on first use and keeps the handle
 * in a static field. It then activates and deactivates the context on the calling thread around
 * each action.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace MeasPoints.Cimatron
{
    /// <summary>
    /// SxS aktivační kontext pro Cimatron API podle manifestu
    /// <c>CimatronApi.manifest</c> uloženého vedle této assembly.
    /// Soubory uvedené v manifestu se hledají v programové složce Cimatronu.
    /// </summary>
    internal static class CimActivationContext
    {
        /// <summary>
        /// EnsureCreated throws FileNotFoundException when this manifest is not in the same folder
        /// as the assembly.
        /// </summary>
        private const string ManifestFileName = "CimatronApi.manifest";
        /// <summary>
        /// Tells CreateActCtxW to use lpAssemblyDirectory as the folder where the manifest's files
        /// are looked up.
        /// </summary>
        private const uint ACTCTX_FLAG_ASSEMBLY_DIRECTORY_VALID = 0x00000004;

        /// <summary>
        /// Returns INVALID_HANDLE_VALUE on failure, which EnsureCreated compares with
        /// InvalidHandle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateActCtxW(ref ACTCTX actctx);

        /// <summary>
        /// <see href="https://learn.microsoft.com/en-us/windows/win32/api/winbase/nf-winbase-activateactctx"/>
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ActivateActCtx(IntPtr hActCtx, out IntPtr lpCookie);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeactivateActCtx(uint dwFlags, IntPtr lpCookie);

        /// <summary>
        /// Spustí danou akci v aktivačním kontextu Cimatron API.
        /// Kontext se vytvoří při prvním volání.
        /// </summary>
        public static T Run<T>(string cimatronProgramDir, Func<T> action)
        {
            // Only the first successful call uses cimatronProgramDir; later calls reuse the cached
            // context even when another folder is passed.
            EnsureCreated(cimatronProgramDir);
            IntPtr cookie;
            // Activation applies to the calling thread and hands back a cookie that the matching
            // deactivation needs.
            if (!ActivateActCtx(_hActCtx, out cookie))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "ActivateActCtx selhal");
            try
            {
                return action();
            }
            finally
            {
                // Runs even when the action throws, so the context never stays active on the
                // thread after Run returns.
                DeactivateActCtx(0, cookie);
            }
        }
        private static void EnsureCreated(string cimatronProgramDir)
        {
            if (_hActCtx != InvalidHandle)
                return;

            var ourDir = Path.GetDirectoryName(typeof(CimActivationContext).Assembly.Location);
            var manifest = Path.Combine(ourDir, ManifestFileName);
            if (!File.Exists(manifest))
                throw new FileNotFoundException("Chybí manifest pro Cimatron API", manifest);
            // cbSize tells Windows which struct size is passed; only size, flags, source and
            // assembly directory are set, and the rest stay zero or null.
            var ctx = new ACTCTX
            {
                cbSize = Marshal.SizeOf(typeof(ACTCTX)),
                dwFlags = ACTCTX_FLAG_ASSEMBLY_DIRECTORY_VALID,
                lpSource = manifest,
                lpAssemblyDirectory = cimatronProgramDir,
            };
            var handle = CreateActCtxW(ref ctx);
            if (handle == InvalidHandle)
                throw new Win32Exception(
                    Marshal.GetLastWin32Error(),
                    "CreateActCtx selhal (manifest: " + manifest +
                    ", složka: " + cimatronProgramDir + ")");
            // Cached for the life of the process and never released.
            _hActCtx = handle;
            Log.Info("Aktivační kontext Cimatron API vytvořen: " + cimatronProgramDir);
        }
        /// <summary>
        /// Must stay declared before _hActCtx, because static initializers run in text order and
        /// would otherwise fill _hActCtx from a still-zero value.
        /// </summary>
        private static readonly IntPtr InvalidHandle = new IntPtr(-1);
        private static IntPtr _hActCtx = InvalidHandle;

        /// <summary>
        /// Field order and types follow the native ACTCTXW layout; with CharSet.Unicode the strings
        /// marshal as wide-character pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ACTCTX
        {
            public int cbSize;
            public uint dwFlags;
            public string lpSource;
            public ushort wProcessorArchitecture;
            public ushort wLangId;
            public string lpAssemblyDirectory;
            public string lpResourceName;
            public string lpApplicationName;
            public IntPtr hModule;
        }
    }
}
