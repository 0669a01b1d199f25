namespace PrintService.Common
{
    /// <summary>
    /// A locker card reader, driven through its model's native SDK.
    /// </summary>
    public interface ICardReader
    {
        /// <summary>
        /// 读卡, 返回卡上的编码, 无卡时为空
        /// </summary>
        string ReadCard(out string msg);

        /// <summary>
        /// 发卡
        /// </summary>
        bool SetCard(string msg, out string resultMsg);

        /// <summary>
        /// 销卡
        /// </summary>
        bool ClearCard(out string resultMsg);

        /// <summary>
        /// 获取短链接编码对应的二维码地址
        /// </summary>
        string GetQrCode(string msg, out string resultMsg);
    }
}
