using System.Text.Json.Serialization;

namespace RenneVik.PushMessage.Huawei.Response
{
    /// <summary>
    /// 华为访问令牌响应
    /// </summary>
    public class HmsTokenResponse
    {
        /// <summary>
        /// 访问令牌
        /// </summary>
        [JsonPropertyName("access_token")]
        public string? AccessToken { get; set; }

        /// <summary>
        /// 有效期（秒）
        /// </summary>
        [JsonPropertyName("expires_in")]
        public int ExpiresIn { get; set; }

        /// <summary>
        /// 令牌类型
        /// </summary>
        [JsonPropertyName("token_type")]
        public string? TokenType { get; set; }
    }
}
