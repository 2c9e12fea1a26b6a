namespace SarSetup
{
    /// <summary>每個安裝動作的按鈕文字與需要的發布檔案。</summary>
    internal static class SetupActions
    {
        public const string InstallScript = "install.ps1";
        public const string UninstallScript = "uninstall.ps1";

        public static string Title(SetupAction action)
        {
            switch (action)
            {
                case SetupAction.InstallSar:
                    return "第 1 步安裝 SAR 0.13.1";
                case SetupAction.InstallSarAsio:
                    return "第 2 步安裝 SarAsio";
                case SetupAction.InstallSarHost:
                    return "第 3 步安裝 SarHost";
                case SetupAction.UninstallSarHost:
                    return "移除 SarHost";
                case SetupAction.RestoreSarAsio:
                    return "還原 SarAsio";
                case SetupAction.UninstallSar:
                    return "解除安裝 SAR";
                case SetupAction.RemoveSarLeftovers:
                    return "刪除殘留檔案";
                default:
                    return "刪除驅動憑證";
            }
        }

        /// <summary>這個動作要用到的發布資料夾檔案。</summary>
        public static string[] RequiredFiles(SetupAction action)
        {
            switch (action)
            {
                case SetupAction.InstallSar:
                    return new[] { ReleaseInfo.MsiFileName, DriverCertificate.FileName };
                case SetupAction.InstallSarAsio:
                    return new[] { ReleaseInfo.SarAsioFileName, InstallScript };
                case SetupAction.InstallSarHost:
                    return new[] { ReleaseInfo.SarHostFileName, InstallScript };
                case SetupAction.UninstallSarHost:
                case SetupAction.RestoreSarAsio:
                    return new[] { UninstallScript };
                default:
                    return new string[0];
            }
        }
    }
}
