/*
 * A plain data holder with settable properties. A new endpoint has two channels unless
 * ChannelCount is changed.
 */
namespace SarSetup
{
    /// <summary>SAR 設定檔裡的一個虛擬裝置。</summary>
    internal sealed class SarEndpoint
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public bool IsRecording { get; set; }

        public JsonObject Source { get; set; }

        public int ChannelCount { get; set; } = 2;
    }
}
