using System.Text.Json.Serialization;

namespace RenneVik.PushMessage.Huawei.Response
{
    /// <summary>
    /// 华为推送响应
    /// </summary>
    public class HmsResponse
    {
        /// <summary>
        /// 结果码，80000000 表示成功
        /// </summary>
        [JsonPropertyName("code")]
        public string? Code { get; set; }

        /// <summary>
        /// 结果描述
        /// </summary>
        [JsonPropertyName("msg")]
        public string? Message { get; set; }

        /// <summary>
        /// 请求ID
        /// </summary>
        [JsonPropertyName("requestId")]
        public string? RequestId { get; set; }
    }
}
