/*
 * Wraps the Win32, Windows Installer and WinTrust calls the setup tool needs: attaching to the
 * parent console, looking up a process's image path and owner SID, telling whether the desktop
 * shell runs elevated, querying an MSI product's state and checking Authenticode signatures. The
 * process and token helpers follow the same sequence: OpenProcess with limited query rights, then
 * OpenProcessToken, then GetTokenInformation. Handles and unmanaged buffers are released in
 * finally blocks, so callers only get managed results. The process and token lookups report
 * failure as null rather than throwing.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace SarSetup
{
    internal static class NativeMethods
    {
        /// <summary>
        /// -1 tells AttachConsole to use the console of the parent process.
        /// </summary>
        private const int AttachParentProcess = -1;
        /// <summary>
        /// Limited query access is enough for image-name and token queries, and it can be granted
        /// on processes that refuse full query access.
        /// </summary>
        private const uint ProcessQueryLimitedInformation = 0x1000;
        private const uint TokenQuery = 0x0008;
        private const int TokenUserClass = 1;
        private const int TokenElevationTypeClass = 18;
        private const int TokenElevationClass = 20;
        /// <summary>
        /// Elevation type value for the elevated, full-rights token of an administrator.
        /// </summary>
        private const int TokenElevationTypeFull = 2;
        private const uint WtdUiNone = 2;
        private const uint WtdRevokeNone = 0;
        private const uint WtdChoiceFile = 1;
        private const uint WtdStateActionVerify = 1;
        private const uint WtdStateActionClose = 2;
        private const uint WtdCacheOnlyUrlRetrieval = 0x1000;
        /// <summary>
        /// MsiQueryProductState returns this value only when the product is installed.
        /// </summary>
        private const int InstallStateDefault = 5;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(int processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr process, int flags,
            StringBuilder exeName, ref int size);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint desiredAccess, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr token, int infoClass, IntPtr info,
            int length, out int returnLength);

        [DllImport("user32.dll")]
        private static extern IntPtr GetShellWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out int processId);

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr window, [In] ref Guid actionId,
            [In, Out] ref WinTrustData data);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiQueryProductState(string product);

        /// <summary>
        /// Action identifier that selects the generic verification policy for WinVerifyTrust.
        /// </summary>
        private static readonly Guid GenericVerifyV2 =
            new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

        /// <summary>
        /// Windows Installer 認為這個產品已經正確安裝。
        /// </summary>
        public static bool IsProductInstalled(string productCode)
        {
            // Any other state counts as not installed, including absent, advertised or broken
            // products and an invalid product code.
            return MsiQueryProductState(productCode) == InstallStateDefault;
        }

        /// <summary>
        /// Mirrors the native file-info structure. The field order and the sequential layout must
        /// match it, and the path is passed as a pointer to a wide string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint StructSize;
            [MarshalAs(UnmanagedType.LPWStr)] public string FilePath;
            public IntPtr FileHandle;
            public IntPtr KnownSubject;
        }

        /// <summary>
        /// Mirrors the native trust-data structure. UnionChoice tells WinVerifyTrust how to read
        /// File, and fields left at zero keep their default meaning.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public uint StructSize;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public uint UiChoice;
            public uint RevocationChecks;
            public uint UnionChoice;
            public IntPtr File;
            public uint StateAction;
            public IntPtr StateData;
            public IntPtr UrlReference;
            public uint ProviderFlags;
            public uint UiContext;
            public IntPtr SignatureSettings;
        }

        /// <summary>
        /// 接上啟動這個程式的父行程主控台，讓 Windows 子系統的程式也能把 --status 的結果印到主控台。
        /// </summary>
        public static bool TryAttachParentConsole()
        {
            // Fails when the process already has a console or the parent has none; StatusCommand
            // then keeps the null stream it already has.
            return AttachConsole(AttachParentProcess);
        }

        /// <summary>查該行程的映像完整路徑，被保護或已結束的程序查不到就回 null。</summary>
        public static string TryGetProcessImagePath(int processId)
        {
            IntPtr handle = OpenProcess(ProcessQueryLimitedInformation, false, processId);
            if (handle == IntPtr.Zero)
            {
                return null;
            }
            try
            {
                var buffer = new StringBuilder(1024);
                // Size goes in as the buffer capacity of 1024 characters and comes back as the
                // number of characters written, which is why ToString uses it as the length.
                int size = buffer.Capacity;
                return QueryFullProcessImageName(handle, 0, buffer, ref size)
                    ? buffer.ToString(0, size) : null;
            }
            finally
            {
                // The process handle is closed whether the name query succeeded or not.
                CloseHandle(handle);
            }
        }

        /// <summary>查該行程的執行身分 SID，查不到就回 null。</summary>
        public static SecurityIdentifier TryGetProcessOwner(int processId)
        {
            IntPtr handle = OpenProcess(ProcessQueryLimitedInformation, false, processId);
            if (handle == IntPtr.Zero)
            {
                return null;
            }
            IntPtr token = IntPtr.Zero;
            IntPtr buffer = IntPtr.Zero;
            try
            {
                if (!OpenProcessToken(handle, TokenQuery, out token))
                {
                    return null;
                }
                int length;
                // This first call passes no buffer and only asks for the needed size. Its false
                // return is expected and ignored, and a length that is not positive means the
                // token cannot be read.
                GetTokenInformation(token, TokenUserClass, IntPtr.Zero, 0, out length);
                if (length <= 0)
                {
                    return null;
                }
                buffer = Marshal.AllocHGlobal(length);
                if (!GetTokenInformation(token, TokenUserClass, buffer, length, out length))
                {
                    return null;
                }
                // TOKEN_USER 的第一個欄位是指向使用者 SID 的指標
                var sidPointer = Marshal.ReadIntPtr(buffer);
                // The pointer points into buffer, so the SecurityIdentifier has to be built here,
                // before finally frees that memory.
                return new SecurityIdentifier(sidPointer);
            }
            finally
            {
                // The buffer and the token are released only if they were obtained, and the
                // process handle always, because each early return leaves a different set of them
                // open.
                if (buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(buffer);
                }
                if (token != IntPtr.Zero)
                {
                    CloseHandle(token);
                }
                CloseHandle(handle);
            }
        }

        /// <summary>
        /// 判斷目前桌面 shell 的執行身分是不是已提高權限的系統管理員。
        /// 拿不到（沒有 shell、行程被保護）就回 null，呼叫端就當無法判斷。
        /// </summary>
        public static bool? TryIsShellElevated()
        {
            // There is no shell window when no desktop shell has registered one. In that case
            // elevation cannot be judged.
            var shell = GetShellWindow();
            if (shell == IntPtr.Zero)
            {
                return null;
            }
            // processId stays 0 if the window handle is no longer valid.
            GetWindowThreadProcessId(shell, out var processId);
            if (processId == 0)
            {
                return null;
            }
            var process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
            if (process == IntPtr.Zero)
            {
                return null;
            }
            var token = IntPtr.Zero;
            try
            {
                if (!OpenProcessToken(process, TokenQuery, out token))
                {
                    return null;
                }
                var elevationType = TryGetTokenInt32(token, TokenElevationTypeClass);
                var elevation = TryGetTokenInt32(token, TokenElevationClass);
                // Both values are required. If either query fails, the result is unknown rather
                // than guessed from the other value.
                if (elevationType == null || elevation == null)
                {
                    return null;
                }
                // A full elevation type or a non-zero elevation flag counts as elevated. For
                // example, type 2 with flag 1 gives true, and a limited type with flag 0 gives
                // false.
                return elevationType.Value == TokenElevationTypeFull || elevation.Value != 0;
            }
            finally
            {
                if (token != IntPtr.Zero)
                {
                    CloseHandle(token);
                }
                CloseHandle(process);
            }
        }

        /// <summary>
        /// Reads a token information class whose payload is a single 32-bit integer and returns
        /// null when the query fails. The 4-byte buffer is freed on every path.
        /// </summary>
        private static int? TryGetTokenInt32(IntPtr token, int infoClass)
        {
            var buffer = Marshal.AllocHGlobal(4);
            try
            {
                if (!GetTokenInformation(token, infoClass, buffer, 4, out var length))
                {
                    return null;
                }
                return Marshal.ReadInt32(buffer);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// 驗證檔案的 Authenticode 簽章，回傳 WinVerifyTrust 的結果（0 代表有效）。
        /// 不顯示任何使用者介面，也不做撤銷檢查。
        /// </summary>
        public static int VerifyAuthenticode(string path)
        {
            // StructSize tells WinTrust which layout version of the structure it has received.
            var fileInfo = new WinTrustFileInfo
            {
                StructSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)),
                FilePath = path,
                FileHandle = IntPtr.Zero,
                KnownSubject = IntPtr.Zero
            };
            // WinTrustData refers to the file info through a pointer, so the structure is first
            // copied into unmanaged memory.
            var fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            try
            {
                // false because the newly allocated block holds no earlier structure that would
                // need freeing.
                Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
                // Verifies with no UI and no revocation checks, and with cache-only URL retrieval,
                // so that certificate lookups do not go out to the network.
                var data = new WinTrustData
                {
                    StructSize = (uint)Marshal.SizeOf(typeof(WinTrustData)),
                    UiChoice = WtdUiNone,
                    RevocationChecks = WtdRevokeNone,
                    UnionChoice = WtdChoiceFile,
                    File = fileInfoPointer,
                    StateAction = WtdStateActionVerify,
                    ProviderFlags = WtdCacheOnlyUrlRetrieval
                };
                var action = GenericVerifyV2;
                // 0 means the signature is present and trusted. Any other value is a trust error
                // code, for example for an unsigned file.
                var result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);

                // 驗證完要關閉狀態，釋放驗證過程配置的資源
                data.StateAction = WtdStateActionClose;
                // data still holds the StateData that the verify call filled in, and the close
                // call needs it.
                WinVerifyTrust(IntPtr.Zero, ref action, ref data);
                return result;
            }
            finally
            {
                // DestroyStructure frees the unmanaged copy of FilePath made by StructureToPtr
                // before the block itself is freed.
                Marshal.DestroyStructure(fileInfoPointer, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(fileInfoPointer);
            }
        }
    }
}
