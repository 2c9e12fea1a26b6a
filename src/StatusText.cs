/*
 * Builds the start-page status lines from a SystemStatus snapshot in a fixed order: driver, Secure
 * Boot, driver certificate, SarAsio, backup, SarHost, autostart, running state, SAR configuration
 * and users, then any extra warnings. Each helper reads a few fields and either returns one line
 * or appends lines to the shared list. The SarAsio and SarHost version lines both go through
 * ForkLine. Nullable bools produce three texts: true, false, and null for a probe that could not
 * decide, which usually adds an error or detail string.
 */
using System.Collections.Generic;

namespace SarSetup
{
    // Turns the probe results into the text shown on the start page. Pure
    // formatting - no system access, so it is testable and side-effect free.
    internal static class StatusText
    {
        // One short line per item.
        public static List<string> Lines(SystemStatus status)
        {
            List<string> lines = new List<string>();
            lines.Add(DriverLine(status));
            // Can append two lines, a state line and a warning, so it takes the list rather than
            // returning a string.
            AddSecureBootLines(lines, status.SecureBootEnabled);
            lines.Add(DriverCertificateLine(status));
            AddSarAsioLines(lines, status);
            lines.Add("SarAsio 原版備份（SarAsio_x64.dll.orig）："
                + (status.BackupExists ? "有。" : "無。"));
            lines.Add(SarHostLine(status));
            lines.Add("SarHost 登入自動啟動：" + (status.AutostartRegistered ? "有。" : "無。"));
            lines.Add(SarHostRunningLine(status));
            // A null summary means no SAR configuration exists yet, so a hint about creating one
            // is shown instead.
            lines.Add(status.SarConfigSummary ??
                "SAR 設定：尚未建立。按「管理虛擬裝置」建立；"
                + "第 3 步安裝 SarHost 時也會先開啟它，建立預設的播放與錄音裝置。");
            lines.Add(UsersLine(status));
            // The last two entries appear only when there is something to warn about, so the list
            // length varies.
            if (status.IdentityWarning != null)
            {
                lines.Add(status.IdentityWarning);
            }
            if (status.MissingReleaseFiles.Count > 0)
            {
                lines.Add("注意：工具所在的資料夾缺少 "
                    + string.Join("、", status.MissingReleaseFiles)
                    + "，需要這些檔案的功能無法使用。請把整個發布資料夾一起複製。");
            }
            return lines;
        }

        static string DriverLine(SystemStatus status)
        {
            if (!status.DriverFileExists)
            {
                return "SAR 驅動：未安裝。";
            }

            string kind;
            // DriverIsOfficial is a bool?, so it is compared with true and false explicitly; null
            // means the file could not be read, and DriverError is shown in parentheses.
            if (status.DriverIsOfficial == true)
                kind = "官方 0.13.1";
            else if (status.DriverIsOfficial == false)
                kind = "其他版本（不是官方 0.13.1）";
            else
                kind = "已安裝，但無法讀取檔案判斷版本（" + status.DriverError + "）";
            // The load state is appended after a comma, for example "官方 0.13.1，已載入。".
            return "SAR 驅動：" + kind + "，" + DriverStateText(status.DriverState);
        }

        static string DriverStateText(DriverState state)
        {
            switch (state)
            {
                case DriverState.Loaded:
                    return "已載入。";
                case DriverState.NotLoaded:
                    return "未載入（可能需要重新開機；安全開機開著時也不會載入）。";
                // This text opens with a contrast word because it follows the installed kind in
                // the same sentence.
                case DriverState.NotRegistered:
                    return "但驅動程式服務沒有登記，未載入。"
                        + "請重新執行 SAR 0.13.1 安裝程式。";
                default:
                    return "無法判斷是否已載入。";
            }
        }

        static void AddSecureBootLines(List<string> lines, bool? enabled)
        {
            if (enabled == true)
            {
                lines.Add("安全開機：開啟。");
                lines.Add("警告：安全開機開著時，Windows 不會載入 "
                    + "SAR 0.13.1 的驅動程式，SAR 無法使用。"
                    + "請到電腦的 BIOS 或 UEFI 設定關閉安全開機。");
            }
            else if (enabled == false)
            {
                lines.Add("安全開機：關閉。");
            }
            else
            {
                lines.Add("安全開機：無法判斷（找不到相關設定，通常表示電腦以傳統 BIOS 方式開機，這時沒有安全開機）。");
            }
        }

        static string DriverCertificateLine(SystemStatus status)
        {
            // A switch on bool?: the default branch handles null, meaning trust could not be
            // checked, and shows DriverCertificateError.
            switch (status.DriverCertificateTrusted)
            {
                case true:
                    return "SAR 驅動憑證：已信任。";
                case false:
                    return "SAR 驅動憑證：未信任（安裝官方 SAR 時會自動加入）。";
                default:
                    return "SAR 驅動憑證：無法判斷（" + status.DriverCertificateError + "）。";
            }
        }

        static void AddSarAsioLines(List<string> lines, SystemStatus status)
        {
            switch (status.SarAsioKind)
            {
                case SarAsioKind.Missing:
                    lines.Add("SarAsio：未安裝。");
                    break;
                case SarAsioKind.Official:
                    lines.Add("SarAsio：官方原版。");
                    break;
                case SarAsioKind.ModifiedSame:
                // Both modified kinds share ForkLine; sameFile is true only for ModifiedSame.
                case SarAsioKind.ModifiedOther:
                    lines.Add(ForkLine("SarAsio", status.SarAsioVersion, status.ReleaseSarAsioVersion,
                        status.SarAsioKind == SarAsioKind.ModifiedSame));
                    break;
                // ForkEvidence and Unrecognized land here and show SarAsioDetail.
                default:
                    lines.Add("SarAsio：無法辨識（" + status.SarAsioDetail + "）。");
                    break;
            }
            // The registry warning applies to every kind except Missing, including unrecognized
            // files.
            if (status.SarAsioKind != SarAsioKind.Missing && !status.AsioRegistered)
            {
                lines.Add("警告：登錄檔裡沒有 SAR 的 ASIO 驅動程式項目，DAW 會找不到 SAR。"
                    + "請重新執行 SAR 0.13.1 安裝程式。");
            }
        }

        static string SarHostLine(SystemStatus status)
        {
            if (!status.SarHostInstalled)
            {
                return "SarHost：未安裝。";
            }
            // A null SarHostSameAsRelease counts as not the same file.
            return ForkLine("SarHost", status.SarHostVersion, status.ReleaseSarHostVersion,
                status.SarHostSameAsRelease == true);
        }

        /// <summary>
        /// Formats a modified component's line from its installed version, the release version
        /// beside the tool, and whether the files match. Example: installed "1.2", release "1.3",
        /// files differ, Compare negative, giving "… 1.2，可更新到 1.3。".
        /// </summary>
        static string ForkLine(string component, string installed, string release, bool sameFile)
        {
            string text = component + "：已安裝羊大修正版";
            // With no installed version, the result depends only on sameFile and no comparison is
            // made.
            if (installed == null)
            {
                return text
                    + (sameFile ? "（版本未標示，與本發布相同）。" : "（版本未標示，可更新）。");
            }

            text += " " + installed;
            if (sameFile)
            {
                return text + "（與本發布相同）。";
            }

            if (release == null)
            {
                return text + "（工具旁邊沒有可比對版本的發布檔案）。";
            }

            // Only the sign of the result is used. If Compare returns null, both order == 0 and
            // order > 0 are false, so the line reports that an update is available.
            int? order = ForkVersion.Compare(installed, release);
            if (order == 0)
            {
                return text + "（版本號與本發布相同，但檔案內容不同，可重新安裝）。";
            }
            return text + (order > 0
                ? "，比本發布的 " + release + " 新。"
                : "，可更新到 " + release + "。");
        }

        static string SarHostRunningLine(SystemStatus status)
        {
            if (status.SarHostRunning)
            {
                return "SarHost 執行中：是。";
            }
            // Reached only when this SarHost is not running, so it reports another running copy
            // instead.
            if (status.OtherSarHost != null)
            {
                return "SarHost 執行中：否，但有另一份 SarHost 在執行（" + status.OtherSarHost + "）。";
            }
            return "SarHost 執行中：否。";
        }

        static string UsersLine(SystemStatus status)
        {
            // When the tool is not elevated, the note is appended whether or not any users were
            // found.
            string note = status.IsElevated ? "" : "（目前不是以系統管理員身分執行，權限較高的程式可能沒列出。）";
            if (status.SarAsioUsers.Count == 0)
            {
                return "正在使用 SAR 的程式：沒有。" + note;
            }
            return "正在使用 SAR 的程式：" + string.Join("、", status.SarAsioUsers) + "。" + note;
        }
    }
}
