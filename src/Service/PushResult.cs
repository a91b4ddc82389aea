using RenneVik.Enums;

namespace RenneVik.PushMessage.Service
{
    /// <summary>
    /// 推送结果
    /// </summary>
    public class PushResult
    {
        /// <summary>
        /// 是否成功
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// 设备令牌
        /// </summary>
        public string? DeviceToken { get; set; }

        /// <summary>
        /// 错误码
        /// </summary>
        public string? ErrorCode { get; set; }

        /// <summary>
        /// 错误信息
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// 推送平台
        /// </summary>
        public PushPlatform Platform { get; set; }

        /// <summary>
        /// 原始响应内容
        /// </summary>
        public string? RawResponse { get; set; }

        /// <summary>
        /// 消息ID
        /// </summary>
        public string? MessageId { get; set; }
    }
}
