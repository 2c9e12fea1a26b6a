using System.IO;

namespace SarSetup
{
    /// <summary>
    /// 寫入設定檔失敗；訊息說明原檔的下落。是 IOException，呼叫端照一般的寫檔錯誤處理。
    /// </summary>
    internal sealed class SarConfigWriteException : IOException
    {
        public SarConfigWriteException(string message) : base(message)
        {
        }
    }
}
