/*
 * Runs a console self-test of the configuration parser and serializer, the validation rules, the
 * driver list merge and the file writer, with no admin rights and no UI. Run creates a uniquely
 * named temp folder and passes each named test body to Test. Test catches any exception and
 * decides pass or fail by whether the shared failure counter grew, while Check counts every
 * assertion. The counters and writer are static, so Run must assign them before any test runs. The
 * folder is deleted at the end, and the return value is 0 only when nothing failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SarSetup {

/// <summary>
/// 不需要管理員權限也不需要介面就能執行的自測。
///
/// 涵蓋：解析、輸出的格式、合併時保留未知欄位、識別碼、儲存前的檢查、提醒文字、
/// ASIO 驅動程式的合併、寫檔、原子性寫入的還原與消毒。
/// </summary>
internal static class SelfTest
{
    /// <summary>
    /// Shared by all tests. Test records it before a body and compares afterwards, so a failed
    /// Check and an escaped exception both mark that test as failed.
    /// </summary>
    private static int failures;
    /// <summary>
    /// Counts Check calls only. An exception that ends a test early adds to failures but not to
    /// checks, so the checks after it are never counted.
    /// </summary>
    private static int checks;
    /// <summary>
    /// Assigned by Run. Test and Check write through it, so calling them before Run has set it
    /// would dereference null.
    /// </summary>
    private static TextWriter output;

    /// <summary>
    /// Resets both counters on entry, so a second call reports totals for that run only.
    /// </summary>
    public static int Run(TextWriter writer)
    {
        output = writer;
        failures = 0;
        checks = 0;

        // The GUID in N format gives each run its own folder, so a folder left by an earlier run
        // never mixes with this one.
        string directory = Path.Combine(
            Path.GetTempPath(), "SarSetupSelfTest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            Test("解析使用者範例設定檔", TestParseExample);
            Test("合併時保留未知欄位", TestMergePreservesUnknown);
            Test("輸出格式與 SarAsio 相同", TestFormat);
            Test("JSON 剖析錯誤與 BOM", TestParseErrors);
            Test("識別碼產生", TestIds);
            Test("儲存前檢查", TestValidation);
            Test("說明文字", TestSentences);
            Test("預設設定", TestDefault);
            Test("ASIO 驅動程式清單合併", TestDriverMerge);
            // Each file test receives the same root folder. They work in separate subfolders, or
            // on a file name no other test uses, so their files do not interfere.
            Test("寫檔（暫存檔、取代、備份）", () => TestWrite(directory));
            Test("讀檔編碼（不是 UTF-8 時不悄悄替換字元）", () => TestEncoding(directory));
            Test("取代失敗時還原原檔並照實回報", () => TestWriteFailure(directory));
            Test("沒有更動時不寫檔、無法辨識的原檔另存",
                () => TestNoChangeAndBrokenCopy(directory));
        }
        finally
        {
            // Only IOException and UnauthorizedAccessException are swallowed, so a locked leftover
            // file cannot hide the summary line. Any other exception still propagates.
            try { Directory.Delete(directory, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        output.WriteLine("共 " + checks + " 項檢查，失敗 " + failures + " 項。");
        // The exit code is 1 when at least one Check failed or one test body threw.
        return failures == 0 ? 0 : 1;
    }

    /// <summary>
    /// If the body throws, its remaining checks are skipped and the exception counts as one
    /// failure. For example, two failed Checks followed by a throw raise failures by 3 but print a
    /// single failure line.
    /// </summary>
    private static void Test(string name, Action body)
    {
        int before = failures;
        try
        {
            body();
        }
        catch (Exception exception)
        {
            failures++;
            output.WriteLine("  例外：" + exception.GetType().Name + "：" + exception.Message);
        }
        output.WriteLine((failures == before ? "通過：" : "失敗：") + name);
    }

    /// <summary>
    /// A false condition prints its description but does not stop the test, so later checks in the
    /// same body still run.
    /// </summary>
    private static void Check(bool condition, string what)
    {
        checks++;
        if (!condition)
        {
            failures++;
            output.WriteLine("  不符：" + what);
        }
    }

    /// <summary>
    /// Used both as the installed driver in the validation tests and as the CLSID of the default
    /// documents.
    /// </summary>
    private const string SampleClsid = "{2B896935-EEAA-4475-A713-C7BEB0AE42AD}";

    /// <summary>
    /// Parses compact single-line JSON. The round-trip check compares two serializations with each
    /// other, not with the input, because the output is indented.
    /// </summary>
    private static void TestParseExample()
    {
        var document = SarConfigDocument.Parse(
            "{\"driverClsid\":\"" + SampleClsid + "\",\"enableApplicationRouting\":false," +
            "\"endpoints\":[" +
            "{\"channelCount\":2,\"description\":\"output\",\"id\":\"ep_1\",\"type\":\"playback\"}," +
            "{\"channelCount\":2,\"description\":\"input\",\"id\":\"ep_2\",\"type\":\"recording\"}" +
            "]}");
        Check(document.DriverClsid == SampleClsid, "driverClsid");
        Check(document.Endpoints.Count == 2, "兩個裝置");
        Check(document.Endpoints[0].Id == "ep_1" && !document.Endpoints[0].IsRecording
              && document.Endpoints[0].ChannelCount == 2, "第一個裝置");
        Check(document.Endpoints[1].Id == "ep_2" && document.Endpoints[1].IsRecording, "第二個裝置");
        // The query uses upper case while the parsed id is lower case, so this check requires
        // KnownIds to compare case-insensitively.
        Check(document.KnownIds.Contains("EP_1"), "已知識別碼不分大小寫");
        // 沒有任何修改再寫一次結果必須與原文相同。
        Check(SarConfigDocument.Parse(document.Serialize()).Serialize() == document.Serialize(),
              "寫出再讀回結果相同");
    }

    /// <summary>
    /// The input holds values a writer might not normalize: channelCount 2.0, the number 1.5e3,
    /// null, extra fields, an endpoint missing description and channelCount, and a bare string in
    /// the endpoints array.
    /// </summary>
    private static void TestMergePreservesUnknown()
    {
        var document = SarConfigDocument.Parse(
            "{\n" +
            "  \"driverClsid\": \"{OLD}\",\n" +
            "  \"enableApplicationRouting\": true,\n" +
            "  \"waveRtMinimumFrames\": 3,\n" +
            "  \"host\": {\"sampleRate\": 44100, \"maxDawFrames\": 512},\n" +
            "  \"zzzFuture\": [1.5e3, null, \"x\"],\n" +
            "  \"applications\": [{\"description\": \"chrome\", \"path\": \"C:\\\\a\\\\chrome.exe\", " +
            "\"defaults\": [{\"id\": \"ep_1\", \"role\": \"console\", \"type\": \"playback\"}]}],\n" +
            "  \"endpoints\": [\n" +
            "    {\"id\": \"ep_1\", \"description\": \"output\", \"type\": \"playback\", " +
            "\"channelCount\": 2.0, \"attachPhysical\": true, \"physicalChannelBase\": 4, \"extra\": \"keep\"},\n" +
            "    {\"id\": \"ep_2\", \"description\": \"多聲道\", \"type\": \"recording\", \"channelCount\": 4},\n" +
            "    {\"id\": \"ep_3\", \"description\": \"刪我\", \"type\": \"recording\", \"channelCount\": 2},\n" +
            "    {\"id\": \"bad\", \"type\": \"playback\"},\n" +
            "    \"not an object\"\n" +
            "  ]\n" +
            "}");

        // Of the five array entries, the one id "bad" lacks description and channelCount and the
        // bare string is not an object. Both are expected in UnreadableEndpoints.
        Check(document.Endpoints.Count == 3, "三個可讀的裝置");
        Check(document.UnreadableEndpoints.Count == 2, "兩個無法辨識的項目");

        // 改名、改類型、刪除一個、新增一個。
        document.DriverClsid = SampleClsid;
        document.Endpoints[0].Name = "主輸出";
        document.Endpoints[1].IsRecording = false;
        document.Endpoints.RemoveAt(2);
        // The taken list combines the remaining endpoint ids with KnownIds, so ids seen in the
        // parsed text count as taken as well as the current ones.
        string newId = SarConfigRules.NewId(
            document.Endpoints.Select(e => e.Id).Concat(document.KnownIds), Guid.NewGuid());
        document.Endpoints.Add(new SarEndpoint
        {
            Id = newId, Name = "新的", IsRecording = true, ChannelCount = 2
        });

        string text = document.Serialize();
        // Reparsed with the generic Json parser so raw fields can be inspected. JsonNumber.Raw
        // keeps the literal number text, which lets the checks see whether a number was
        // reformatted.
        var saved = (JsonObject)Json.Parse(text);

        Check((string)saved["driverClsid"] == SampleClsid, "新的 driverClsid");
        Check((bool)saved["enableApplicationRouting"], "enableApplicationRouting 保留");
        Check(((JsonNumber)saved["waveRtMinimumFrames"]).Raw == "3", "waveRtMinimumFrames 保留");
        Check(((JsonNumber)((JsonObject)saved["host"])["sampleRate"]).Raw == "44100", "host 物件保留");
        Check(((JsonNumber)((List<object>)saved["zzzFuture"])[0]).Raw == "1.5e3",
              "未知欄位與數字原文保留");
        Check(((List<object>)saved["applications"]).Count == 1, "applications 保留");

        var endpoints = (List<object>)saved["endpoints"];
        // Five entries are expected: the three edited or added endpoints in list order, then the
        // two unreadable entries, with the bare string at index 4.
        Check(endpoints.Count == 5, "三個裝置加兩個原樣保留的項目");
        var first = (JsonObject)endpoints[0];
        Check((string)first["description"] == "主輸出", "改名");
        Check((bool)first["attachPhysical"] && ((JsonNumber)first["physicalChannelBase"]).Raw == "4",
              "attachPhysical 與 physicalChannelBase 保留");
        Check((string)first["extra"] == "keep", "裝置裡的未知欄位保留");
        // The channel count was not edited, so its literal text "2.0" must survive rather than be
        // rewritten as "2".
        Check(((JsonNumber)first["channelCount"]).Raw == "2.0", "聲道數沒變時保留原文");

        var second = (JsonObject)endpoints[1];
        // Only the type changed on this endpoint, so the expected channel count is still the
        // original 4.
        Check((string)second["type"] == "playback" && ((JsonNumber)second["channelCount"]).Raw == "4",
              "改類型時聲道數 4 保留");
        Check((string)second["id"] == "ep_2", "修改時識別碼不變");

        // The new endpoint lands at index 2, after the two kept endpoints and before the
        // unreadable entries.
        var added = (JsonObject)endpoints[2];
        Check((string)added["id"] == newId && (string)added["type"] == "recording"
              && ((JsonNumber)added["channelCount"]).Raw == "2", "新增的裝置是立體聲");
        Check(!text.Contains("刪我"), "刪除的裝置不在輸出");
        Check(endpoints[4] as string == "not an object", "無法辨識的項目原樣保留");

        // 寫出再讀回必須能正常解析。
        var reparsed = SarConfigDocument.Parse(text);
        // Reading the merged output back must again yield three endpoints, and the retyped one
        // must still have four channels.
        Check(reparsed.Endpoints.Count == 3 && reparsed.Endpoints[1].ChannelCount == 4, "讀回後聲道數仍是 4");
    }

    /// <summary>
    /// Only a prefix up to the first endpoint is compared, because the second default endpoint has
    /// a random id.
    /// </summary>
    private static void TestFormat()
    {
        // 輸出的鍵依字元順序排列，縮排與跳脫方式與 picojson 相同。
        var document = SarConfigDocument.CreateDefault(SampleClsid);
        // The name contains a slash, quote, backslash and tab, so that each escape rule shows up
        // in the expected text.
        document.Endpoints[0].Name = "a/b\"c\\d\t";
        string text = document.Serialize();
        // The id is read back from the document because default ids are generated from a fresh
        // GUID.
        string expected =
            "{\r\n" +
            "  \"driverClsid\": \"" + SampleClsid + "\",\r\n" +
            "  \"enableApplicationRouting\": false,\r\n" +
            "  \"endpoints\": [\r\n" +
            "    {\r\n" +
            "      \"channelCount\": 2,\r\n" +
            "      \"description\": \"a\\/b\\\"c\\\\d\\t\",\r\n" +
            "      \"id\": \"" + document.Endpoints[0].Id + "\",\r\n" +
            "      \"type\": \"playback\"\r\n" +
            "    },";
        Check(text.StartsWith(expected, StringComparison.Ordinal),
              "鍵依字元順序、縮排 2 格、跳脫方式與 picojson 相同");
        Check(text.EndsWith("]\r\n}\r\n", StringComparison.Ordinal), "檔尾換行");
        // No blank lines are allowed. After every CRLF pair is removed, no bare LF may remain,
        // which proves every line ends in CRLF.
        Check(!text.Contains("\n\n") && text.Replace("\r\n", "").IndexOf('\n') < 0,
              "只用 \\r\\n 換行");

        // 空陣列與空物件不換行：[] 與 {}。
        Check(Json.Serialize(new JsonObject { ["a"] = new List<object>(), ["b"] = new JsonObject() })
              == "{\r\n  \"a\": [],\r\n  \"b\": {}\r\n}\r\n", "空陣列與空物件");

        // 跳脫字元讀回後相同（\/、\"、\\、\t 都是反斜線加一個字元）。
        Check(SarConfigDocument.Parse(text).Endpoints[0].Name == "a/b\"c\\d\t", "跳脫字元讀回相同");
    }

    /// <summary>
    /// Each input must raise SarConfigException specifically. Any other exception type escapes the
    /// loop and fails the whole test through Test.
    /// </summary>
    private static void TestParseErrors()
    {
        // The inputs are: empty text, a truncated object, a top-level array, a missing value, a
        // trailing comma, a leading zero, an unterminated string, trailing text, single-quoted
        // keys and a misspelled literal.
        foreach (string broken in new[]
        {
            "", "{", "[]", "{\"a\":}", "{\"a\":1,}", "{\"a\":01}", "{\"a\":\"x}", "{} x", "{'a':1}", "{\"a\":tru}"
        })
        {
            bool threw = false;
            try { SarConfigDocument.Parse(broken); } catch (SarConfigException) { threw = true; }
            Check(threw, "拒絕不合法的內容：" + broken);
        }

        // UTF-8 BOM 可以去掉；\u 跳脫要正確轉成字元（含代理字元對）。
        var document = SarConfigDocument.Parse("\uFEFF{\"endpoints\":[{\"id\":\"x\"," +
            "\"description\":\"\\u4e2d\\ud83c\\udfb5\",\"type\":\"other\",\"channelCount\":1}]}");
        Check(document.Endpoints.Count == 1 && document.Endpoints[0].Name == "中🎵", "BOM 與 \\u 跳脫（含代理字元對）");
        Check(!document.Endpoints[0].IsRecording, "type 不是 recording 時當播放裝置（與 SarAsio 相同）");
        // 讀入時不補上任何預設值：沒有的欄位還是沒有。
        Check(document.DriverClsid == "", "沒有 driverClsid 時是空字串");

        // 1e999 overflows an int, and the check expects int.MinValue as the resulting ChannelCount
        // instead of an exception.
        Check(SarConfigDocument
              .Parse("{\"endpoints\":[{\"id\":\"x\",\"description\":\"y\",\"type\":\"playback\"," +
                     "\"channelCount\":1e999}]}").Endpoints[0].ChannelCount == int.MinValue,
              "超出範圍的聲道數");

        // An endpoints value that is an object rather than an array must parse without error and
        // give an empty list.
        Check(SarConfigDocument.Parse("{\"endpoints\":{}}").Endpoints.Count == 0,
              "endpoints 不是陣列時當成沒有裝置");
    }

    private static void TestIds()
    {
        // A fixed GUID makes the generated id predictable.
        var guid = new Guid("0a1b2c3d-4e5f-6071-8293-a4b5c6d7e8f9");
        // ep_ 加 GUID 的 N 格式（32 個小寫、不含連字號的十六進位數字）。
        string id = SarConfigRules.NewId(new[] { "ep_1" }, guid);
        // The expected id is "ep_" plus the 32 hex digits, 35 characters in total, which is the
        // shape IsGuidId checks.
        Check(id == "ep_0a1b2c3d4e5f60718293a4b5c6d7e8f9", "ep_ 加 GUID（與 SarAsio 設定畫面相同的寫法）：" + id);
        Check(SarConfigRules.IsValidId(id), "產生的識別碼合法");

        // 撞到時用未被使用的最小編號再試，而不是直接給撞到的那個（不分大小寫）。
        Check(SarConfigRules.NewId(
                  new[] { "EP_0A1B2C3D4E5F60718293A4B5C6D7E8F9", "Ep_1" }, guid) == "ep_2",
              "GUID 撞到時改用未用的最小編號（不分大小寫）");

        // The set is case-insensitive and is passed to NewId while it is being filled. A final
        // count of 200 therefore shows that no call returned an id already present.
        var generated = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < 200; i++)
            generated.Add(SarConfigRules.NewId(generated, Guid.NewGuid()));
        Check(generated.Count == 200 && generated.All(SarConfigRules.IsValidId),
              "連續產生 200 個都不重複且合法");

        Check(SarConfigRules.IsValidId("ep_1") && SarConfigRules.IsValidId("A-z_9"), "合法識別碼");
        // The checks show the accepted form: non-empty, ASCII letters, digits, hyphen or
        // underscore, and at most 63 characters, with 64 rejected.
        Check(!SarConfigRules.IsValidId("") && !SarConfigRules.IsValidId("a b")
              && !SarConfigRules.IsValidId("中") && !SarConfigRules.IsValidId(new string('a', 64))
              && SarConfigRules.IsValidId(new string('a', 63)), "不合法識別碼與長度上限 63");
    }

    private static void TestValidation()
    {
        // The single installed driver is 64-bit and carries SampleClsid.
        var drivers = new List<AsioDriverInfo>
        {
            new AsioDriverInfo("Card", SampleClsid, true)
        };

        // 正常設定不會有任何問題。
        var document = SarConfigDocument.CreateDefault(SampleClsid);
        List<string> errors;
        List<string> warnings;
        Validate(document, drivers, out errors, out warnings);
        Check(errors.Count == 0 && warnings.Count == 0,
              "預設設定沒有問題：" + string.Join("；", errors.Concat(warnings)));

        // CLSID 的寫法（大小寫、大括號）與已安裝的驅動程式不一致時，只提醒要重選並儲存。
        foreach (string sameButDifferent in new[]
        {
            SampleClsid.ToLowerInvariant(), SampleClsid.Trim('{', '}')
        })
        {
            Validate(SarConfigDocument.CreateDefault(sameButDifferent), drivers, out errors, out warnings);
            Check(errors.Count == 0 && warnings.Count == 1
                  && warnings[0].StartsWith("目前設定的音效卡 CLSID 寫法與系統不一致，請重新選擇並儲存",
                                            StringComparison.Ordinal),
                  "CLSID 寫法不一致的提醒（" + sameButDifferent + "）："
                  + string.Join("；", warnings));
        }

        // The same CLSID installed only as a 32-bit driver must give a single warning naming the
        // driver.
        var only32 = new List<AsioDriverInfo>
        {
            new AsioDriverInfo("Old32", SampleClsid, false)
        };
        Validate(document, only32, out errors, out warnings);
        Check(errors.Count == 0 && warnings.Count == 1
              && warnings[0].Contains("只有 32 位元版") && warnings[0].Contains("Old32"),
              "32 位元音效卡的提醒：" + string.Join("；", warnings));

        // 各種錯誤與提醒。
        var bad = SarConfigDocument.CreateDefault("");
        bad.Endpoints.Add(new SarEndpoint { Id = "a b", Name = "x", ChannelCount = 2 });
        // Upper-casing the first default endpoint's id creates a duplicate that only
        // case-insensitive comparison detects.
        bad.Endpoints.Add(new SarEndpoint { Id = bad.Endpoints[0].Id.ToUpperInvariant(), Name = "y", ChannelCount = 2 });
        bad.Endpoints.Add(new SarEndpoint { Id = "ep_9", Name = "  ", ChannelCount = 2 });
        bad.Endpoints.Add(new SarEndpoint { Id = "ep_10", Name = new string('長', 64), ChannelCount = 2 });
        // This endpoint and the next are both named "z", which also triggers the same-name warning
        // checked below.
        bad.Endpoints.Add(new SarEndpoint { Id = "ep_11", Name = "z", ChannelCount = 0 });
        bad.Endpoints.Add(new SarEndpoint { Id = "ep_12", Name = "z", ChannelCount = 33 });
        bad.Endpoints.Add(new SarEndpoint { Id = "ep_13", Name = "a\tb", ChannelCount = 2 });
        Validate(bad, drivers, out errors, out warnings);
        Check(errors.Count == 7, "七個錯誤（不合法識別碼、重複識別碼、空名稱、名稱太長、聲道 0、聲道 33、控制字元），實際 " +
              errors.Count + "：" + string.Join("；", errors));
        Check(warnings.Any(w => w.Contains("沒有選擇底層音效卡")), "沒選音效卡的提醒");
        Check(warnings.Any(w => w.Contains("都叫「z」")), "同名裝置的提醒");

        // 沒有裝置是允許的，只會提醒。
        var empty = SarConfigDocument.CreateDefault("{11111111-2222-3333-4444-555555555555}");
        empty.Endpoints.Clear();
        Validate(empty, drivers, out errors, out warnings);
        Check(errors.Count == 0, "沒有裝置不是錯誤");
        Check(warnings.Any(w => w.Contains("沒有任何虛擬裝置")), "沒有裝置的提醒");
        Check(warnings.Any(w => w.Contains("沒有安裝")), "音效卡未安裝的提醒");

        // 名稱 63 字、聲道 32 都是合法的上限值。
        var edge = SarConfigDocument.CreateDefault(SampleClsid);
        edge.Endpoints.Add(new SarEndpoint { Id = "ep_3", Name = new string('a', 63), ChannelCount = 1 });
        edge.Endpoints.Add(new SarEndpoint { Id = "ep_4", Name = "x", ChannelCount = 32 });
        Validate(edge, drivers, out errors, out warnings);
        Check(errors.Count == 0, "名稱 63 字、聲道 1 與 32 可以使用");
        Check(SarConfigRules.NameProblem("") != null && SarConfigRules.NameProblem("ok") == null, "名稱檢查");
    }

    /// <summary>
    /// Fresh lists on every call keep one validation's messages from piling onto the next, since
    /// the rules append to the lists they receive.
    /// </summary>
    private static void Validate(SarConfigDocument document, List<AsioDriverInfo> drivers,
        out List<string> errors, out List<string> warnings)
    {
        errors = new List<string>();
        warnings = new List<string>();
        SarConfigRules.Validate(document, drivers, errors, warnings);
    }

    /// <summary>
    /// Sentence words two channels as stereo and one as mono, and shows any other count as a
    /// number.
    /// </summary>
    private static void TestSentences()
    {
        Check(SarConfigRules.Sentence(new SarEndpoint { Name = "output", ChannelCount = 2 })
              == "播放裝置 output，立體聲", "立體聲播放裝置");
        Check(SarConfigRules.Sentence(new SarEndpoint { Name = "input", IsRecording = true, ChannelCount = 1 })
              == "錄音裝置 input，單聲道", "單聲道錄音裝置");
        Check(SarConfigRules.Sentence(new SarEndpoint { Name = "X", ChannelCount = 4 })
              == "播放裝置 X，4 聲道", "其他聲道數");

        var drivers = new List<AsioDriverInfo> { new AsioDriverInfo("Card", SampleClsid, true) };
        var document = SarConfigDocument.CreateDefault(SampleClsid);
        document.Endpoints.Add(new SarEndpoint { Id = "ep_3", Name = "多", ChannelCount = 4 });
        string summary = SarConfigRules.Summary(document, drivers);
        // The summary counts the two default endpoints plus the added one. It adds a channel note
        // only for the four-channel endpoint, so stereo needs no extra wording there.
        Check(summary == "SAR 設定：底層音效卡 Card，虛擬裝置 3 個（output，播放、input，錄音、多，播放，4 聲道）。",
              "狀態摘要：" + summary);

        // The next three cases cover an uninstalled CLSID, a case-only mismatch and an empty
        // setup, each of which changes the driver part of the summary.
        document.DriverClsid = "{11111111-2222-3333-4444-555555555555}";
        Check(SarConfigRules.Summary(document, drivers).Contains(
                  "未安裝（CLSID {11111111-2222-3333-4444-555555555555}）"), "音效卡未安裝的摘要");

        document.DriverClsid = SampleClsid.ToLowerInvariant();
        Check(SarConfigRules.Summary(document, drivers).Contains(
                  "無法使用（目前設定的音效卡 CLSID 寫法與系統不一致，請重新選擇並儲存）"), "CLSID 寫法不一致的摘要");

        document.DriverClsid = "";
        document.Endpoints.Clear();
        Check(SarConfigRules.Summary(document, drivers) == "SAR 設定：底層音效卡 未選擇，沒有虛擬裝置。",
              "空設定的摘要");
    }

    /// <summary>
    /// The default document must serialize to exactly three top-level keys and two stereo
    /// endpoints.
    /// </summary>
    private static void TestDefault()
    {
        var document = SarConfigDocument.CreateDefault(SampleClsid);
        var saved = (JsonObject)Json.Parse(document.Serialize());
        var endpoints = (List<object>)saved["endpoints"];
        Check(saved.Count == 3 && (string)saved["driverClsid"] == SampleClsid
              && !(bool)saved["enableApplicationRouting"], "最外層三個欄位");
        Check(endpoints.Count == 2, "兩個裝置");
        var output = (JsonObject)endpoints[0];
        var input = (JsonObject)endpoints[1];
        Check((string)output["description"] == "output" && (string)output["type"] == "playback"
              && ((JsonNumber)output["channelCount"]).Raw == "2", "output 播放 立體聲");
        Check((string)input["description"] == "input" && (string)input["type"] == "recording"
              && ((JsonNumber)input["channelCount"]).Raw == "2", "input 錄音 立體聲");
        string firstId = (string)output["id"];
        string secondId = (string)input["id"];

        // 再建立一次預設設定，識別碼必須和前一次不同（不能都是 ep_1）。
        var again = SarConfigDocument.CreateDefault(SampleClsid);

        // 預設裝置的識別碼是 ep_ 加 32 位數 GUID，與「新增裝置」相同；output 與 input 一定不同。
        Check(IsGuidId(firstId) && IsGuidId(secondId) && !string.Equals(firstId, secondId,
                  StringComparison.OrdinalIgnoreCase),
              "預設裝置的識別碼是 ep_ 加 GUID：" + firstId + "、" + secondId);

        // Compared against the first document's ids, so fixed ids such as ep_1 would fail here.
        Check(again.Endpoints.All(e => e.Id != firstId && e.Id != secondId),
              "再建立一次預設設定時識別碼不同");

        // A null CLSID must still serialize as an empty string rather than null or a missing key.
        Check((string)((JsonObject)Json.Parse(SarConfigDocument.CreateDefault(null).Serialize()))["driverClsid"] == "",
              "沒有音效卡時 driverClsid 是空字串");
    }

    /// <summary>
    /// The first list stands for the 64-bit driver view and the second for the 32-bit view.
    /// </summary>
    private static void TestDriverMerge()
    {
        // Two entries carry the router's own CLSID in different case under different names, and
        // one has a blank CLSID. The expected merge drops all three.
        var native = new List<KeyValuePair<string, string>>
        {
            Pair("Zeta", "{AAAAAAAA-0000-0000-0000-000000000001}"),
            Pair("Synchronous Audio Router", "{0569D852-1F6A-44A7-B7B5-EFB78B66BE21}"),
            Pair("Alpha", "{aaaaaaaa-0000-0000-0000-000000000002}"),
            Pair("Renamed SAR", "{0569d852-1f6a-44a7-b7b5-efb78b66be21}"),
            Pair("No CLSID", "  ")
        };
        var wow64 = new List<KeyValuePair<string, string>>
        {
            Pair("Alpha (32)", "{AAAAAAAA-0000-0000-0000-000000000002}"),
            Pair("Only32", "{AAAAAAAA-0000-0000-0000-000000000003}")
        };

        var merged = AsioDrivers.Merge(native, wow64);
        // Alpha appears in both lists with CLSIDs differing only in case and is kept once, as
        // 64-bit. The 64-bit drivers come first sorted by name, then the 32-bit-only ones.
        Check(string.Join(",", merged.Select(d => d.Name)) == "Alpha,Zeta,Only32",
              "排除 SAR、去重、64 位元在前依名稱排序：" + string.Join(",", merged.Select(d => d.Name)));
        // The kept Alpha entry keeps its CLSID text exactly as the 64-bit list spelled it.
        Check(merged[0].Clsid == "{aaaaaaaa-0000-0000-0000-000000000002}" && merged[0].Is64Bit,
              "CLSID 保留登錄檔原文");
        Check(!merged[2].Is64Bit, "只有 32 位元的標記");
        // FirstUsable returns the first 64-bit driver, and null when only 32-bit drivers exist.
        Check(AsioDrivers.FirstUsable(merged).Name == "Alpha", "預設用第一個 64 位元的");
        Check(AsioDrivers.FirstUsable(AsioDrivers.Merge(
                  new List<KeyValuePair<string, string>>(), wow64)) == null,
              "沒有 64 位元的驅動程式時不預選");

        Check(AsioDrivers.Find(merged, "{AAAAAAAA-0000-0000-0000-000000000001}") != null,
              "CLSID 字串完全相同時找得到");
        // Find 比對完全相同的字串，大小寫或大括號不同時都找不到。
        Check(AsioDrivers.Find(merged, "AAAAAAAA-0000-0000-0000-000000000001") == null,
              "少了大括號時找不到（與 SarAsio 相同）");
        Check(AsioDrivers.Find(merged, "{AAAAAAAA-0000-0000-0000-000000000002}") == null,
              "大小寫不同時找不到（與 SarAsio 相同）");
        Check(AsioDrivers.FindLoose(merged, "AAAAAAAA-0000-0000-0000-000000000001") != null,
              "不分大小寫與大括號時找得到（只用來說明寫法不一致）");
    }

    /// <summary>
    /// Accepts only "ep_" followed by 32 hex digits in N format, 35 characters in total, that also
    /// passes IsValidId.
    /// </summary>
    private static bool IsGuidId(string id)
    {
        Guid unused;
        return id != null && id.StartsWith("ep_", StringComparison.Ordinal) && id.Length == 35
               && Guid.TryParseExact(id.Substring(3), "N", out unused) && SarConfigRules.IsValidId(id);
    }

    private static KeyValuePair<string, string> Pair(string name, string clsid)
    {
        return new KeyValuePair<string, string>(name, clsid);
    }

    /// <summary>
    /// The "sub" folder does not exist yet, so the first Write must create it.
    /// </summary>
    private static void TestWrite(string directory)
    {
        string path = Path.Combine(directory, "sub", "default.json");
        var document = SarConfigDocument.CreateDefault(SampleClsid);
        string text = document.Serialize();

        SarConfigFile.Write(path, text);
        Check(File.Exists(path) && !File.Exists(path + ".bak") && !File.Exists(path + ".tmp"),
              "第一次寫入：建立資料夾與檔案，沒有備份與暫存檔");
        byte[] raw = File.ReadAllBytes(path);
        // A first byte of '{' shows that no UTF-8 BOM was written.
        Check(raw.Length > 3 && raw[0] == '{', "沒有 BOM");
        Check(SarConfigFile.ReadText(path) == text, "讀回內容相同");

        // 第二次寫入：原檔成為 .bak。
        var again = SarConfigDocument.Parse(SarConfigFile.ReadText(path));
        again.Endpoints[0].Name = "中文名稱";
        string changed = again.Serialize();
        SarConfigFile.Write(path, changed);
        Check(SarConfigFile.ReadText(path) == changed, "第二次寫入取代原檔");
        // The backup must hold the text of the first write exactly.
        Check(File.Exists(path + ".bak") && File.ReadAllText(path + ".bak", System.Text.Encoding.UTF8) == text,
              "原檔留成 .bak");
        Check(!File.Exists(path + ".tmp"), "沒有留下暫存檔");
        Check(System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(path)).Contains("中文名稱"),
              "非 ASCII 以 UTF-8 原樣寫出");

        // A missing file reads as null, not as an exception.
        Check(SarConfigFile.ReadText(Path.Combine(directory, "missing.json")) == null, "不存在的檔案讀成 null");
    }

    /// <summary>讀檔不可用系統預設的編碼悄悄把不是 UTF-8 的字元換成另一組字。</summary>
    private static void TestEncoding(string directory)
    {
        string path = Path.Combine(directory, "encoding", "default.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path));

        // Big5 編碼的 "中"（A4 A4）：0xA4 會被當成 UTF-8 的錯誤位元組。
        var big5 = new byte[] { (byte)'{', (byte)'"', 0xA4, 0xA4, (byte)'"', (byte)':', (byte)'1', (byte)'}' };
        File.WriteAllBytes(path, big5);
        // ReadText must report the bad encoding as a SarConfigException instead of decoding it
        // with replacement characters.
        string thrown = null;
        try { SarConfigFile.ReadText(path); }
        catch (SarConfigException e) { thrown = e.Message; }
        Check(thrown != null && thrown.Contains("無法辨識的編碼"), "Big5 檔案讀成「無法辨識的編碼」：" + thrown);
        // ReadBytes returns the raw bytes unchanged, so a caller can still keep an exact copy of
        // an unreadable file.
        Check(SarConfigFile.ReadBytes(path).SequenceEqual(big5), "原始位元組照樣讀得到");

        // 讀取必須不改動原檔。
        Check(File.ReadAllBytes(path).SequenceEqual(big5), "讀檔不改動原檔");

        // UTF-8 與 UTF-8 BOM 都讀得到，BOM 不進到後續的處理。
        byte[] withBom = new byte[] { 0xEF, 0xBB, 0xBF }.Concat(System.Text.Encoding.UTF8.GetBytes("{\"a\":\"中\"}")).ToArray();
        // The file starts with the three UTF-8 BOM bytes, and ReadText must return the text
        // without them.
        File.WriteAllBytes(path, withBom);
        Check(SarConfigFile.ReadText(path) == "{\"a\":\"中\"}", "UTF-8 BOM 去掉、中文照常讀");
        File.WriteAllBytes(path, System.Text.Encoding.UTF8.GetBytes("{\"a\":\"中\"}"));
        Check(SarConfigFile.ReadText(path) == "{\"a\":\"中\"}", "沒有 BOM 的 UTF-8 照常讀");
    }

    /// <summary>原子性寫入：取代失敗時還原原檔並照實回報。</summary>
    private static void TestWriteFailure(string directory)
    {
        // Uses the Write overload that takes the replace step as a delegate. Each lambda treats
        // its arguments as the temp, target and backup paths and fails in a different way.
        string folder = Path.Combine(directory, "failure");
        string path = Path.Combine(folder, "default.json");
        string temp = path + ".tmp";
        string backup = path + ".bak";
        string original = "{\"version\":1}\r\n";
        string updated = "{\"version\":2}\r\n";
        Directory.CreateDirectory(folder);
        // Written without a BOM so the later ReadAllText comparisons match the original text
        // exactly.
        File.WriteAllText(path, original, new System.Text.UTF8Encoding(false));

        // 取代失敗時先還原：說明要能讓人明確知道設定沒有改變。
        string message = WriteExpectingFailure(path, updated,
            (t, p, b) => { File.Copy(p, b, true); File.Delete(p); throw new IOException("模擬取代失敗"); });
        Check(message != null && message.Contains("還原") && message.Contains("沒有改變"),
              "說明已還原、沒有改變：" + message);
        Check(File.Exists(path) && File.ReadAllText(path) == original, "原檔從 .bak 還原");
        Check(!File.Exists(temp), "還原成功時刪掉暫存檔");

        // 取代一開始就失敗時，原檔沒有動過，只說明設定檔沒有改變。
        message = WriteExpectingFailure(path, updated,
            (t, p, b) => { throw new IOException("模擬拒絕存取"); });
        Check(message != null && message.Contains("設定檔沒有改變") && !message.Contains("還原"),
              "說明設定檔沒有改變：" + message);
        Check(File.ReadAllText(path) == original && !File.Exists(temp), "原檔不變、沒有留下暫存檔");

        // 還原也辦不到時：說明原檔備份在 .bak、新設定在 .tmp，兩個檔案都留著。
        File.Delete(backup);
        message = WriteExpectingFailure(path, updated,
            (t, p, b) => { File.Delete(p); throw new IOException("模擬原檔消失"); });
        Check(message != null && message.Contains("現在沒有設定檔") && message.Contains(temp),
              "說明沒有設定檔、新設定在 .tmp：" + message);
        Check(!File.Exists(path) && File.Exists(temp) && File.ReadAllText(temp) == updated,
              "保留 .tmp 的新設定");

        // Fourth case: the delegate puts a directory at the target path, so restoring the file
        // fails while both .bak and .tmp exist.
        File.Delete(temp);
        File.WriteAllText(path, original, new System.Text.UTF8Encoding(false));
        message = WriteExpectingFailure(path, updated,
            (t, p, b) => { File.Copy(p, b, true); File.Delete(p); Directory.CreateDirectory(p); throw new IOException("模擬取代失敗"); });
        // Removes the placeholder directory so later steps and the final cleanup are not affected.
        Directory.Delete(path);
        Check(message != null && message.Contains(backup) && message.Contains(temp),
              "還原失敗時說明 .bak 與 .tmp 的位置：" + message);
        Check(File.Exists(backup) && File.ReadAllText(backup) == original && File.Exists(temp),
              "保留 .bak 與 .tmp");
    }

    /// <summary>
    /// Returns null when Write succeeds, otherwise the SarConfigWriteException message. Other
    /// exception types propagate to Test.
    /// </summary>
    private static string WriteExpectingFailure(string path, string content,
        Action<string, string, string> replace)
    {
        try
        {
            SarConfigFile.Write(path, content, replace);
            return null;
        }
        catch (SarConfigWriteException exception)
        {
            return exception.Message;
        }
    }

    /// <summary>沒有更動的設定不寫檔；無法辨識的原檔會照完整複本另存。</summary>
    private static void TestNoChangeAndBrokenCopy(string directory)
    {
        // 沒有更動或改了又改回去時內容完全相同，呼叫端略過寫入，原檔的時間與內容都不動。
        string serialized = SarConfigDocument.CreateDefault(SampleClsid).Serialize();
        var document = SarConfigDocument.Parse(serialized);
        // The first argument alone never forces a write. The results follow from comparing the
        // existing text with the new text.
        Check(!SarConfigFile.NeedsWrite(false, serialized, document.Serialize()), "沒有修改時不寫檔");
        Check(!SarConfigFile.NeedsWrite(true, serialized, document.Serialize()), "改了又改回（內容相同）時不寫檔");
        document.Endpoints[0].Name = "改名";
        Check(SarConfigFile.NeedsWrite(true, serialized, document.Serialize()), "內容不同時寫檔");

        // 原檔無法辨識時一定寫檔（覆寫前另存一份 .broken-日期時間）。
        Check(SarConfigFile.NeedsWrite(false, null, serialized), "沒有檔案或檔案無法辨識時一定寫檔");

        string folder = Path.Combine(directory, "broken");
        string path = Path.Combine(folder, "default.json");
        Directory.CreateDirectory(folder);
        byte[] broken = new byte[] { (byte)'{', 0xA4, 0xA4 };
        byte[] other = new byte[] { (byte)'{', 0xB5, 0xB5 };
        // A fixed moment makes the copy names predictable.
        var moment = new DateTime(2026, 11, 16, 9, 5, 7);
        string first = SarConfigFile.SaveBrokenCopy(path, broken, moment);
        // The copy name is the path plus ".broken-" and the moment formatted as date and time to
        // the second.
        Check(first == path + ".broken-20261116-090507", "另存檔名帶日期時間：" + first);
        Check(File.ReadAllBytes(first).SequenceEqual(broken), "另存的內容與原檔相同");

        // 同一秒再另存一次：加編號，不覆蓋先前的複本。
        string second = SarConfigFile.SaveBrokenCopy(path, other, moment);
        // A second copy in the same second gets a "-2" suffix instead of overwriting the first.
        Check(second == path + ".broken-20261116-090507-2", "同一秒再另存時換名稱：" + second);
        Check(File.ReadAllBytes(first).SequenceEqual(broken), "先前的另存不會被覆蓋");

        // 另存之後原檔照樣被覆寫（自動備份與原子性替換不受影響）。
        SarConfigFile.Write(path, serialized);
        SarConfigFile.Write(path, serialized.Replace("output", "x"));
        Check(File.ReadAllBytes(first).SequenceEqual(broken) && File.ReadAllBytes(second).SequenceEqual(other),
              "之後的儲存不碰另存檔");
    }
}
}
