/*
 * Reads and writes the SAR config file. Reading returns null for a missing file and decodes
 * strictly as UTF-8, dropping a leading BOM. Writing goes through a temp file. When a config
 * already exists, a replace keeps the old file as .bak, and Recover turns a failed replace into a
 * message saying where each copy now is. NeedsWrite decides whether saving is needed at all, and
 * SaveBrokenCopy keeps the bytes of an unreadable file under a new name that does not overwrite an
 * earlier copy.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace SarSetup
{
    /// <summary>
    /// 設定檔的讀寫：只收 UTF-8，寫入時先寫暫存檔再取代原檔，原檔留成 .bak。
    /// </summary>
    internal static class SarConfigFile
    {
        /// <summary>
        /// No BOM is emitted, and invalid bytes throw DecoderFallbackException instead of becoming
        /// U+FFFD.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        /// <summary>檔案不存在回 null；讀不到時丟出 IOException 或 UnauthorizedAccessException。</summary>
        public static byte[] ReadBytes(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            return File.ReadAllBytes(path);
        }

        /// <summary>UTF-8（可以有 BOM）轉成文字；其他編碼丟出 SarConfigException，不悄悄替換字元。</summary>
        public static string Decode(byte[] bytes)
        {
            string text;
            try
            {
                text = StrictUtf8.GetString(bytes);
            }
            catch (DecoderFallbackException)
            {
                throw new SarConfigException("無法辨識的編碼（不是 UTF-8）");
            }
            // GetString keeps a BOM as a U+FEFF character, so it is removed here.
            return text.Length > 0 && text[0] == '\uFEFF' ? text.Substring(1) : text;
        }

        /// <summary>檔案不存在回 null。</summary>
        public static string ReadText(string path)
        {
            byte[] bytes = ReadBytes(path);
            return bytes == null ? null : Decode(bytes);
        }

        /// <summary>
        /// Without an unreadable original, unchanged text is not written even when edits were
        /// made and undone.
        /// </summary>
        public static bool NeedsWrite(bool dirty, string originalText, string newText)
        {
            // A missing original always needs a write. With an original "a", new text "a" gives
            // false even when dirty, and a clean document is never written.
            return originalText == null || (dirty && !string.Equals(originalText, newText, StringComparison.Ordinal));
        }

        /// <summary>把無法辨識的原檔照原樣另存成 default.json.broken-日期-時間，不覆蓋已有的複本。</summary>
        public static string SaveBrokenCopy(string path, byte[] bytes, DateTime moment)
        {
            // The invariant culture keeps the digits ASCII. If the name is already taken, -2, -3
            // and so on are appended until a free one is found.
            string name = path + ".broken-" + moment.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            string copy = name;
            for (int number = 2; File.Exists(copy); number++)
            {
                copy = name + "-" + number;
            }
            // CreateNew fails instead of overwriting a file that appears after the existence
            // check.
            using (var stream = new FileStream(copy, FileMode.CreateNew, FileAccess.Write))
            {
                stream.Write(bytes, 0, bytes.Length);
            }
            return copy;
        }

        public static void Write(string path, string text)
        {
            Write(path, text, (temp, target, backup) => File.Replace(temp, target, backup));
        }

        /// <summary>
        /// replace(暫存檔, 設定檔, 備份) 把暫存檔換成設定檔並把原檔留成備份。失敗時丟出
        /// SarConfigWriteException，訊息說明設定檔是否改變、要到哪裡找回原檔與新設定。
        /// </summary>
        public static void Write(string path, string text, Action<string, string, string> replace)
        {
            string temp = path + ".tmp";
            string backup = path + ".bak";
            // Creates the folder for a first save; GetFullPath gives a bare file name a directory
            // part.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            try
            {
                File.WriteAllText(temp, text, new UTF8Encoding(false));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                TryDelete(temp);
                throw new SarConfigWriteException("無法寫入暫存檔 " + temp + "：" + ex.Message + "。設定檔沒有改變。");
            }

            // File.Replace needs an existing destination, so a first save moves the temp file
            // instead.
            if (!File.Exists(path))
            {
                // The first write has no original to back up.
                File.Move(temp, path);
                return;
            }
            try
            {
                // Only IO and access errors become SarConfigWriteException; the message from
                // Recover says what state the files are in.
                replace(temp, path, backup);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new SarConfigWriteException(Recover(path, temp, backup, ex.Message));
            }
        }

        /// <summary>
        /// A failed replace either left the original in place, or moved it to the backup, from
        /// which it is moved back; only when that fails too are both files left for the user.
        /// </summary>
        private static string Recover(string path, string temp, string backup, string reason)
        {
            // The original is still in place, so the temp file is dropped and nothing changed.
            if (File.Exists(path))
            {
                TryDelete(temp);
                return "無法取代設定檔 " + path + "：" + reason + "。設定檔沒有改變。";
            }
            // Neither the original nor the backup exists, so the temp file is kept as the only
            // copy of the new settings.
            if (!File.Exists(backup))
            {
                return "無法取代設定檔 " + path + "：" + reason + "。現在沒有設定檔；新的設定留在 " + temp + "。";
            }
            try
            {
                File.Move(backup, path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return "無法取代設定檔 " + path + "：" + reason + "。也無法還原原檔（" + ex.Message + "）：原本的設定在 "
                    + backup + "，新的設定在 " + temp + "。";
            }
            // The original is back in place, so the new settings in temp are discarded.
            TryDelete(temp);
            return "無法取代設定檔 " + path + "：" + reason + "。已從 " + backup + " 還原原檔，設定檔沒有改變。";
        }

        private static void TryDelete(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // 留下的暫存檔下次寫入時會被覆蓋。
            }
        }
    }
}
