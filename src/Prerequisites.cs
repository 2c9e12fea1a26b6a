/*
 * Decides, before a setup action runs, whether it may proceed, by checking the detected
 * SystemStatus and the release folder against rules for that action. Check first makes sure every
 * file the action needs exists in the release folder, then hands off to a single per-action check
 * that fills a Precheck. A Precheck carries a Blocker or a NothingToDo message, and no check sets
 * both, along with lists of warnings and notes for the user. RemovePlanBlocker applies the
 * programs-in-use rule to a whole removal plan instead of a single action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SarSetup
{
    /// <summary>執行某個動作之前的檢查結果。</summary>
    internal sealed class Precheck
    {
        /// <summary>
        /// Non-null means the action must not run; the message tells the user what to do first.
        /// </summary>
        public string Blocker { get; set; }

        /// <summary>
        /// Non-null means the system already is in the state the action would produce, or there is
        /// nothing to remove.
        /// </summary>
        public string NothingToDo { get; set; }

        /// <summary>
        /// Warnings let the action go ahead but describe risks, such as Secure Boot or programs
        /// that are using SAR.
        /// </summary>
        public List<string> Warnings { get; } = new List<string>();

        /// <summary>
        /// Notes describe extra steps the action will take, such as adding the certificate or
        /// opening the device dialog.
        /// </summary>
        public List<string> Notes { get; } = new List<string>();
    }

    internal static class Prerequisites
    {
        /// <summary>
        /// Added as a note when SarHost is to be installed but the SAR config file does not exist
        /// yet.
        /// </summary>
        public const string NoConfigNote = "還沒有 SAR 設定檔（default.json），SarHost 沒有它無法啟動。安裝 SarHost 之前會先開啟「管理虛擬裝置」，預設是播放裝置 output 與錄音裝置 input（都是立體聲），請確認底層音效卡後按「儲存」；按「取消」會中止安裝 SarHost。";

        public static Precheck Check(SetupAction action, SystemStatus status, ReleaseInfo release)
        {
            var result = new Precheck();
            // Missing files block every action before any per-action rule runs. For example, if
            // two required files are absent, both names appear in one message, joined with 、.
            var missing = SetupActions.RequiredFiles(action)
                .Where(name => !File.Exists(release.PathOf(name)))
                .ToList();
            if (missing.Count > 0)
            {
                result.Blocker = "工具所在的資料夾缺少 " + string.Join("、", missing) + "。請把整個發布資料夾一起複製，從資料夾裡執行這個工具。";
                return result;
            }

            // Any action not listed here, RestoreSarAsio among them, falls to the default branch.
            switch (action)
            {
                case SetupAction.InstallSar:
                    CheckInstallSar(result, status, release);
                    break;
                case SetupAction.InstallSarAsio:
                    CheckInstallSarAsio(result, status);
                    break;
                case SetupAction.InstallSarHost:
                    CheckInstallSarHost(result, status);
                    break;
                case SetupAction.UninstallSarHost:
                    CheckUninstallSarHost(result, status);
                    break;
                case SetupAction.UninstallSar:
                    CheckUninstallSar(result, status);
                    break;
                case SetupAction.RemoveSarLeftovers:
                    CheckRemoveSarLeftovers(result, status);
                    break;
                case SetupAction.RemoveDriverCertificate:
                    CheckRemoveDriverCertificate(result, status);
                    break;
                default:
                    CheckRestoreSarAsio(result, status);
                    break;
            }
            return result;
        }

        public static string RemovePlanBlocker(List<SetupAction> plan, SystemStatus status)
        {
            // Only the uninstall-SAR and restore-SarAsio steps are blocked by programs that use
            // SAR. A plan containing neither step passes even when such programs exist, and null
            // means the plan may go ahead.
            if ((plan.Contains(SetupAction.UninstallSar) || plan.Contains(SetupAction.RestoreSarAsio))
                && status.SarAsioUsers.Count > 0)
            {
                return "以下程式正在使用 SAR：" + UsersText(status) + "。請先關閉它們（例如 REAPER），再按一次「全部移除」。沒有移除任何東西。";
            }
            return null;
        }

        private static string UsersText(SystemStatus status)
        {
            return string.Join("、", status.SarAsioUsers);
        }

        private static void AddSecureBootWarning(Precheck result, SystemStatus status)
        {
            // Only a definite true adds the warning; null, meaning unknown, and false add nothing.
            if (status.SecureBootEnabled == true)
            {
                result.Warnings.Add("安全開機開著。這時 Windows 不會載入 SAR 0.13.1 的驅動程式，SAR 無法使用。請先到電腦的 BIOS 或 UEFI 設定關閉安全開機。");
            }
        }

        /// <summary>
        /// The installer must be readable and must match the fixed SHA-256 before the certificate
        /// file is checked. Warnings and notes are added only after both checks pass.
        /// </summary>
        private static void CheckInstallSar(Precheck result, SystemStatus status, ReleaseInfo release)
        {
            string hash;
            try
            {
                hash = FileHash.Sha256(release.PathOf(ReleaseInfo.MsiFileName));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                result.Blocker = "無法讀取 SAR 安裝程式：" + ex.Message;
                return;
            }
            // The comparison ignores case, so a hash written in lowercase would still match.
            if (!string.Equals(hash, ReleaseInfo.MsiSha256, StringComparison.OrdinalIgnoreCase))
            {
                result.Blocker = "SAR 安裝程式 " + ReleaseInfo.MsiFileName + " 的內容與官方 0.13.1 不符，可能下載不完整或被改過。請重新取得發布資料夾。";
                return;
            }

            var certificateError = DriverCertificate.CheckFile(release.PathOf(DriverCertificate.FileName));
            if (certificateError != null)
            {
                result.Blocker = certificateError;
                return;
            }

            AddSecureBootWarning(result, status);
            // A foreign driver version takes precedence over the repair notice, so at most one of
            // these two warnings is added. A DriverIsOfficial of null adds neither.
            if (status.DriverFileExists && status.DriverIsOfficial == false)
            {
                result.Warnings.Add("電腦上已經有其他版本的 SAR 驅動程式。建議先到 Windows 的「應用程式與功能」解除安裝 Synchronous Audio Router，再安裝 0.13.1。");
            }
            else if (status.SarProductInstalled)
            {
                result.Warnings.Add("SAR 0.13.1 已經安裝。再執行一次會修復安裝，重新寫入官方的所有檔案，SarAsio 會換回官方原版，之後要再按「" + SetupActions.Title(SetupAction.InstallSarAsio) + "」。");
            }

            // The note is also added when trust is unknown (null), not only when it is false.
            if (status.DriverCertificateTrusted != true)
            {
                result.Notes.Add("安裝前會先把 SAR 作者的驅動憑證加入 Windows 的受信任發行者，驅動程式才能不跳出「Windows 安全性」視窗、自動安裝。「全部移除」時會一併刪除這張憑證。");
            }
            if (status.SarAsioUsers.Count > 0)
            {
                result.Warnings.Add("以下程式正在使用 SAR：" + UsersText(status) + "。建議先關閉它們，否則安裝程式可能要求重新開機。");
            }
        }

        private static void CheckInstallSarAsio(Precheck result, SystemStatus status)
        {
            if (!status.SarInstalled)
            {
                result.Blocker = "SAR 還沒有安裝完整（需要驅動程式、SarAsio_x64.dll 與 ASIO 登錄項目）。請先按「" + SetupActions.Title(SetupAction.InstallSar) + "」。";
                return;
            }
            // Only the patched SarAsio of this same release counts as already done; the
            // ModifiedOther kind is replaced.
            if (status.SarAsioKind == SarAsioKind.ModifiedSame)
            {
                result.NothingToDo = "SarAsio 已經是本發布的羊大修正版補丁，不需要安裝。";
                return;
            }
            // Programs using SAR block this action rather than just warn about it, because the DLL
            // cannot be swapped while it is in use.
            if (status.SarAsioUsers.Count > 0)
            {
                result.Blocker = "以下程式正在使用 SAR：" + UsersText(status) + "。SarAsio 被使用時無法更換，請先關閉它們（例如 REAPER），再按一次。";
                return;
            }

            AddSecureBootWarning(result, status);
            if (status.DriverIsOfficial == false)
            {
                result.Warnings.Add("SAR 驅動程式不是官方 0.13.1。羊大修正版 SarAsio 是配合 0.13.1 驅動程式寫的，其他版本可能無法正常運作。");
            }
            // This warning is skipped when Secure Boot is on, because the Secure Boot warning
            // already explains why the driver is not loaded.
            if (status.DriverState != DriverState.Loaded && status.SecureBootEnabled != true)
            {
                result.Warnings.Add("SAR 驅動程式目前沒有載入。換 SarAsio 不受影響，但要重新開機讓驅動程式載入後，SAR 才能使用。");
            }
        }

        private static void CheckInstallSarHost(Precheck result, SystemStatus status)
        {
            // An identity problem blocks SarHost install before any other rule is checked; the
            // uninstall check applies the same rule.
            if (status.IdentityWarning != null)
            {
                result.Blocker = status.IdentityWarning;
                return;
            }
            if (!status.SarInstalled)
            {
                result.Blocker = "SAR 還沒有安裝完整。請先按「" + SetupActions.Title(SetupAction.InstallSar) + "」，再按「" + SetupActions.Title(SetupAction.InstallSarAsio) + "」。";
                return;
            }
            if (status.SarHostComplete)
            {
                result.NothingToDo = "SarHost 已經是本發布的版本，已設定登入時自動啟動，也正在執行，不需要安裝。";
                return;
            }

            if (!status.SarConfigExists)
            {
                result.Notes.Add(NoConfigNote);
            }
            // Both patched kinds count as acceptable here; any other kind only adds a warning and
            // does not block.
            if (status.SarAsioKind != SarAsioKind.ModifiedSame && status.SarAsioKind != SarAsioKind.ModifiedOther)
            {
                result.Warnings.Add("SarAsio 不是羊大修正版，DAW 不會接手 SarHost。建議先按「" + SetupActions.Title(SetupAction.InstallSarAsio) + "」。");
            }
            if (status.SarAsioUsers.Count > 0)
            {
                result.Warnings.Add("以下程式正在使用 SAR：" + UsersText(status) + "。安裝期間 SarHost 會暫停，SAR 聲道可能短暫靜音。建議先關閉它們。");
            }
        }

        private static void CheckUninstallSarHost(Precheck result, SystemStatus status)
        {
            if (status.IdentityWarning != null)
            {
                result.Blocker = status.IdentityWarning;
                return;
            }
            // SarHostPresent covers being installed, set to start at logon, or running. The action
            // only has nothing to do when all three are absent.
            if (!status.SarHostPresent)
            {
                result.NothingToDo = "SarHost 沒有安裝、沒有設定自動啟動，也沒有在執行，不需要移除。";
                return;
            }
            if (status.SarAsioUsers.Count > 0)
            {
                result.Warnings.Add("以下程式正在使用 SAR：" + UsersText(status) + "。移除 SarHost 後，它們下次開啟音訊裝置時會改回自己直接使用 SAR。");
            }
        }

        /// <summary>
        /// Rules are checked in this order: SAR is complete, SarAsio is not already official, a
        /// backup exists, and no program is using SAR. The first rule that fails ends the check.
        /// </summary>
        private static void CheckRestoreSarAsio(Precheck result, SystemStatus status)
        {
            if (!status.SarInstalled)
            {
                result.Blocker = "SAR 沒有安裝完整，沒有 SarAsio 可以還原。";
                return;
            }
            if (status.SarAsioKind == SarAsioKind.Official)
            {
                result.NothingToDo = "SarAsio 已經是官方原版，不需要還原。";
                return;
            }
            if (!status.BackupExists)
            {
                result.Blocker = "找不到原版備份 SarAsio_x64.dll.orig。請按「" + SetupActions.Title(SetupAction.InstallSar) + "」，SAR 已安裝時它會修復安裝，就能還原官方版。";
                return;
            }
            if (status.SarAsioUsers.Count > 0)
            {
                result.Blocker = "以下程式正在使用 SAR：" + UsersText(status) + "。SarAsio 被使用時無法更換，請先關閉它們，再按一次。";
                return;
            }
            if (status.SarHostPresent)
            {
                result.Warnings.Add("SarHost 還在（已安裝、會自動啟動或正在執行）。建議先按「" + SetupActions.Title(SetupAction.UninstallSarHost) + "」，或改用「全部移除」。");
            }
        }

        private static void CheckUninstallSar(Precheck result, SystemStatus status)
        {
            if (!status.SarProductInstalled)
            {
                result.NothingToDo = "Windows Installer 查不到官方 SAR 0.13.1，不需要解除安裝。";
                return;
            }
            // The message names this release's SarHost when that one is running, and otherwise the
            // other SarHost instance that was detected.
            if (status.SarHostRunning || status.OtherSarHost != null)
            {
                var host = status.SarHostRunning ? status.SarHostExe : status.OtherSarHost;
                result.Blocker = "SarHost 還在執行（" + host + "），它會開著 SAR 驅動程式，必須先停止才能解除安裝官方 SAR。請按「" + SetupActions.Title(SetupAction.UninstallSarHost) + "」，或執行 SarHost.exe --stop 後再試一次。";
                return;
            }
            // Programs using SAR are only checked after a running SarHost, so the SarHost message
            // takes precedence.
            if (status.SarAsioUsers.Count > 0)
            {
                result.Blocker = "以下程式正在使用 SAR：" + UsersText(status) + "。請先關閉它們（例如 REAPER），再試一次。";
            }
        }

        private static void CheckRemoveSarLeftovers(Precheck result, SystemStatus status)
        {
            // While the official product is still installed, removal is blocked, so the original
            // SarAsio backup stays available for a later restore.
            if (status.SarProductInstalled)
            {
                result.Blocker = "官方 SAR 0.13.1 還安裝著，現在刪除 SarAsio 的原版備份，之後就無法還原官方版，所以沒有刪除。";
                return;
            }
            // NothingToDo is set only when there are no leftover files and the folder is not
            // empty. In every other case the removal runs.
            if (status.SarLeftoverFiles.Count == 0 && !status.SarDirectoryEmpty)
            {
                result.NothingToDo = "SAR 安裝資料夾裡沒有修正版留下的檔案。";
            }
        }

        private static void CheckRemoveDriverCertificate(Precheck result, SystemStatus status)
        {
            // Only a definite false means there is nothing to do; null, meaning unknown, lets the
            // removal run.
            if (status.DriverCertificateTrusted == false)
            {
                result.NothingToDo = "受信任發行者裡沒有 SAR 作者的驅動憑證，不需要刪除。";
            }
        }
    }
}
