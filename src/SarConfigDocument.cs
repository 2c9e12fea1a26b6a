using System;
using System.Collections.Generic;

namespace SarSetup
{
    /// <summary>
    /// SAR 的設定檔（default.json）。只讀寫工具會改的欄位，其餘的欄位、數字原文與無法辨識的裝置項目都原樣保留。
    /// </summary>
    internal sealed class SarConfigDocument
    {
        private readonly JsonObject root;

        private SarConfigDocument(JsonObject root)
        {
            this.root = root;
        }

        /// <summary>Empty when the file has no driverClsid.</summary>
        public string DriverClsid { get; set; } = "";

        public List<SarEndpoint> Endpoints { get; } = new List<SarEndpoint>();

        /// <summary>Every id found in the file, including devices removed since; compared ignoring case.</summary>
        public HashSet<string> KnownIds { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Entries of "endpoints" that are not readable devices; they are written back after the devices.</summary>
        public List<object> UnreadableEndpoints { get; } = new List<object>();

        public static SarConfigDocument Parse(string text)
        {
            if (text != null && text.Length > 0 && text[0] == '\uFEFF')
            {
                text = text.Substring(1);
            }
            object value;
            try
            {
                value = Json.Parse(text);
            }
            catch (JsonException ex)
            {
                throw new SarConfigException(ex.Message);
            }
            var root = value as JsonObject;
            if (root == null)
            {
                throw new SarConfigException("設定檔的最外層不是 JSON 物件");
            }

            var document = new SarConfigDocument(root);
            object clsid;
            if (root.TryGetValue("driverClsid", out clsid) && clsid is string)
            {
                document.DriverClsid = (string)clsid;
            }
            object endpoints;
            if (root.TryGetValue("endpoints", out endpoints) && endpoints is List<object>)
            {
                foreach (object entry in (List<object>)endpoints)
                {
                    var source = entry as JsonObject;
                    object id;
                    if (source != null && source.TryGetValue("id", out id) && id is string)
                    {
                        document.KnownIds.Add((string)id);
                    }
                    var endpoint = ReadEndpoint(source);
                    if (endpoint == null)
                    {
                        document.UnreadableEndpoints.Add(entry);
                    }
                    else
                    {
                        document.Endpoints.Add(endpoint);
                    }
                }
            }
            return document;
        }

        /// <summary>播放裝置 output 與錄音裝置 input，都是立體聲，識別碼是新的 ep_ 加 GUID。</summary>
        public static SarConfigDocument CreateDefault(string clsid)
        {
            var root = new JsonObject
            {
                ["enableApplicationRouting"] = false,
                ["endpoints"] = new List<object>()
            };
            var document = new SarConfigDocument(root) { DriverClsid = clsid ?? "" };
            string output = SarConfigRules.NewId(new string[0], Guid.NewGuid());
            document.Endpoints.Add(new SarEndpoint { Id = output, Name = "output", IsRecording = false });
            document.Endpoints.Add(new SarEndpoint
            {
                Id = SarConfigRules.NewId(new[] { output }, Guid.NewGuid()), Name = "input", IsRecording = true
            });
            return document;
        }

        public string Serialize()
        {
            root["driverClsid"] = DriverClsid ?? "";
            var endpoints = new List<object>();
            foreach (SarEndpoint endpoint in Endpoints)
            {
                endpoints.Add(WriteEndpoint(endpoint));
            }
            endpoints.AddRange(UnreadableEndpoints);
            root["endpoints"] = endpoints;
            return Json.Serialize(root);
        }

        /// <summary>
        /// A device needs a string id and description and a numeric channelCount; a type other
        /// than "recording" is a playback device, as SarAsio reads it.
        /// </summary>
        private static SarEndpoint ReadEndpoint(JsonObject source)
        {
            object id;
            object description;
            object channels;
            object type;
            if (source == null || !source.TryGetValue("id", out id) || !(id is string)
                || !source.TryGetValue("description", out description) || !(description is string)
                || !source.TryGetValue("channelCount", out channels) || !(channels is JsonNumber))
            {
                return null;
            }
            source.TryGetValue("type", out type);
            return new SarEndpoint
            {
                Id = (string)id,
                Name = (string)description,
                IsRecording = "recording".Equals(type),
                Source = source,
                ChannelCount = ToChannelCount((JsonNumber)channels)
            };
        }

        /// <summary>
        /// Truncates like a C cast; a value that fits no int (1e999, NaN) becomes int.MinValue on
        /// every processor, where a plain cast would differ between x86 and Arm.
        /// </summary>
        private static int ToChannelCount(JsonNumber number)
        {
            double value;
            if (number.TryGetDouble(out value) && value > int.MinValue - 1.0 && value < int.MaxValue + 1.0)
            {
                return (int)value;
            }
            return int.MinValue;
        }

        /// <summary>
        /// A device read from the file is updated in its own object, so its unknown fields stay;
        /// type and channelCount are rewritten only when their value changed.
        /// </summary>
        private static JsonObject WriteEndpoint(SarEndpoint endpoint)
        {
            JsonObject target = endpoint.Source ?? new JsonObject();
            target["id"] = endpoint.Id;
            target["description"] = endpoint.Name ?? "";
            object type;
            if (!target.TryGetValue("type", out type) || "recording".Equals(type) != endpoint.IsRecording)
            {
                target["type"] = endpoint.IsRecording ? "recording" : "playback";
            }
            object channels;
            if (!target.TryGetValue("channelCount", out channels) || !(channels is JsonNumber)
                || ToChannelCount((JsonNumber)channels) != endpoint.ChannelCount)
            {
                target["channelCount"] = JsonNumber.FromInt(endpoint.ChannelCount);
            }
            return target;
        }
    }
}
