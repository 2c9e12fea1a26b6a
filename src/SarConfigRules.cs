/*
 * Holds the limits and checks for the SAR config. It creates and validates ids, checks names, and
 * makes Validate split problems into errors that block saving and warnings the user only confirms.
 * It also builds the sentences used on the status page.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SarSetup
{
    /// <summary>SAR 設定的規則：識別碼、名稱、聲道數、儲存前的檢查與說明文字。</summary>
    internal static class SarConfigRules
    {
        public const int MaxNameLength = 63;
        public const int MaxIdLength = 63;
        public const int MaxChannels = 32;

        /// <summary>
        /// ep_ 加 GUID 的 N 格式；與已有的識別碼（不分大小寫）撞到時，改用未被使用的最小編號 ep_1、ep_2…。
        /// </summary>
        public static string NewId(IEnumerable<string> existing, Guid guid)
        {
            // Nulls are ignored and the comparison ignores case. If the GUID id is taken, ep_1 is
            // tried next, then ep_2, until a free one is found; an existing EP_1 also blocks ep_1.
            var used = new HashSet<string>(existing.Where(id => id != null), StringComparer.OrdinalIgnoreCase);
            string id = "ep_" + guid.ToString("N");
            for (int number = 1; used.Contains(id); number++)
            {
                id = "ep_" + number;
            }
            return id;
        }

        /// <summary>1 到 63 個 ASCII 英文字母、數字、底線或連字號。</summary>
        public static bool IsValidId(string id)
        {
            // Only ASCII is accepted; char.IsLetterOrDigit would also let non-ASCII letters and
            // digits through.
            return !string.IsNullOrEmpty(id) && id.Length <= MaxIdLength
                && id.All(ch => (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z')
                    || (ch >= '0' && ch <= '9') || ch == '_' || ch == '-');
        }

        /// <summary>名稱可以使用就回 null，否則回傳原因。</summary>
        public static string NameProblem(string name)
        {
            // Checks in order: blank, then too long, then control characters, and returns the
            // first problem found.
            if (string.IsNullOrWhiteSpace(name))
            {
                return "名稱不能是空白。";
            }
            if (name.Length > MaxNameLength)
            {
                return "名稱「" + name + "」太長，最多 " + MaxNameLength + " 個字元。";
            }
            if (name.Any(char.IsControl))
            {
                return "名稱「" + name + "」裡有 Tab 或換行之類的控制字元。";
            }
            return null;
        }

        /// <summary>errors 有內容就不能儲存；warnings 只需要使用者確認。</summary>
        public static void Validate(SarConfigDocument document, List<AsioDriverInfo> drivers,
            List<string> errors, List<string> warnings)
        {
            string driverProblem = DriverProblem(document.DriverClsid, drivers);
            if (driverProblem != null)
            {
                warnings.Add(driverProblem);
            }
            if (document.Endpoints.Count == 0)
            {
                warnings.Add("沒有任何虛擬裝置：SarHost 與 DAW 只會用到底層音效卡本身的聲道。");
            }

            // Each device reports at most one error because of the else-if chain. An id that is
            // invalid or repeated hides any name or channel problem on that device.
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (SarEndpoint endpoint in document.Endpoints)
            {
                string label = "「" + endpoint.Name + "」";
                if (!IsValidId(endpoint.Id))
                {
                    errors.Add(label + "的識別碼「" + endpoint.Id + "」不合法，只能用 1 到 " + MaxIdLength + " 個英文字母、數字、底線或連字號。");
                }
                else if (!ids.Add(endpoint.Id))
                {
                    errors.Add(label + "的識別碼「" + endpoint.Id + "」和另一個裝置重複（不分大小寫）。");
                }
                else if (NameProblem(endpoint.Name) != null)
                {
                    // The name message already contains the name, so no label is added.
                    errors.Add(NameProblem(endpoint.Name));
                }
                else if (endpoint.ChannelCount < 1 || endpoint.ChannelCount > MaxChannels)
                {
                    errors.Add(label + "的聲道數 " + endpoint.ChannelCount + " 不合法，要在 1 到 " + MaxChannels + " 之間。");
                }
            }

            // Names are compared trimmed and ignoring case, so "Output" and " output " are counted
            // together; blank names are skipped.
            foreach (var group in document.Endpoints
                .Where(e => !string.IsNullOrWhiteSpace(e.Name))
                .GroupBy(e => e.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1))
            {
                warnings.Add("有 " + group.Count() + " 個虛擬裝置都叫「" + group.Key + "」，Windows 裡不容易分辨。");
            }
        }

        /// <summary>例如「播放裝置 output，立體聲」。</summary>
        public static string Sentence(SarEndpoint endpoint)
        {
            return (endpoint.IsRecording ? "錄音裝置 " : "播放裝置 ") + endpoint.Name + "，"
                + ChannelText(endpoint.ChannelCount);
        }

        /// <summary>狀態頁的一行：底層音效卡與虛擬裝置。</summary>
        public static string Summary(SarConfigDocument document, List<AsioDriverInfo> drivers)
        {
            string card;
            // The first of these that matches sets the text: an exact driver match, then no CLSID,
            // then a loose match, and otherwise not installed.
            AsioDriverInfo driver = AsioDrivers.Find(drivers, document.DriverClsid);
            if (driver != null)
            {
                card = driver.Name;
            }
            else if (string.IsNullOrEmpty(document.DriverClsid))
            {
                card = "未選擇";
            }
            else if (AsioDrivers.FindLoose(drivers, document.DriverClsid) != null)
            {
                card = "無法使用（目前設定的音效卡 CLSID 寫法與系統不一致，請重新選擇並儲存）";
            }
            else
            {
                card = "未安裝（CLSID " + document.DriverClsid + "）";
            }

            if (document.Endpoints.Count == 0)
            {
                return "SAR 設定：底層音效卡 " + card + "，沒有虛擬裝置。";
            }
            // Stereo is the usual case, so only other channel counts are spelled out.
            var devices = document.Endpoints.Select(e => e.Name + "，" + (e.IsRecording ? "錄音" : "播放")
                + (e.ChannelCount == 2 ? "" : "，" + ChannelText(e.ChannelCount)));
            // For a stereo playback output and a mono recording input this lists
            // output，播放、input，錄音，單聲道.
            return "SAR 設定：底層音效卡 " + card + "，虛擬裝置 " + document.Endpoints.Count + " 個（"
                + string.Join("、", devices) + "）。";
        }

        /// <summary>
        /// Uses the same order as Summary and adds a warning for a driver that exists only as
        /// 32-bit; null means the driver can be used.
        /// </summary>
        private static string DriverProblem(string clsid, List<AsioDriverInfo> drivers)
        {
            if (string.IsNullOrEmpty(clsid))
            {
                return "沒有選擇底層音效卡：SAR 需要一張音效卡（ASIO 驅動程式）才能發出聲音。";
            }
            AsioDriverInfo driver = AsioDrivers.Find(drivers, clsid);
            if (driver == null)
            {
                return AsioDrivers.FindLoose(drivers, clsid) != null
                    ? "目前設定的音效卡 CLSID 寫法與系統不一致，請重新選擇並儲存（CLSID " + clsid + "）。"
                    : "設定的底層音效卡沒有安裝（CLSID " + clsid + "），SAR 開啟時會失敗。";
            }
            if (!driver.Is64Bit)
            {
                return "底層音效卡 " + driver.Name + " 只有 32 位元版，64 位元的 DAW 與 SarHost 用不到。";
            }
            return null;
        }

        private static string ChannelText(int channels)
        {
            // 2 gives 立體聲, 1 gives 單聲道, and any other value such as 6 gives 6 聲道.
            return channels == 2 ? "立體聲" : channels == 1 ? "單聲道" : channels + " 聲道";
        }
    }
}
