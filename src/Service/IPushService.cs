using RenneVik.Enums;

namespace RenneVik.PushMessage.Service
{
    /// <summary>
    /// 推送服务接口
    /// </summary>
    public interface IPushService
    {
        /// <summary>
        /// 支持的平台类型
        /// </summary>
        PushPlatform Platform { get; }

        /// <summary>
        /// 发送单个或批量推送消息
        /// </summary>
        Task<PushResult> SendAsync(UnifiedPushMessage message, CancellationToken cancellationToken = default);

        /// <summary>
        /// 发送主题推送消息
        /// </summary>
        Task<PushResult> SendTopicAsync(UnifiedPushMessage message, CancellationToken cancellationToken = default);

        /// <summary>
        /// 发送广播推送消息
        /// </summary>
        Task<PushResult> SendBroadcastAsync(UnifiedPushMessage message, CancellationToken cancellationToken = default);
    }
}
