namespace RenneVik.PushMessage.Config
{
    /// <summary>
    /// 华为推送配置（配置节 Push:HMSPush）
    /// </summary>
    public class HmsPushConfig
    {
        /// <summary>
        /// 是否启用，默认不启用
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// 客户端ID
        /// </summary>
        public string ClientId { get; set; } = string.Empty;

        /// <summary>
        /// 客户端密钥
        /// </summary>
        public string ClientSecret { get; set; } = string.Empty;

        /// <summary>
        /// 访问令牌地址
        /// </summary>
        public string TokenUrl { get; set; } = string.Empty;

        /// <summary>
        /// 项目ID
        /// </summary>
        public string ProjectId { get; set; } = string.Empty;
    }
}
