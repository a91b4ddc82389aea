using Furion.DependencyInjection;
using Furion.HttpRemote;

namespace RenneVik.PushMessage.Huawei.Api
{
    /// <summary>
    /// 华为推送服务API接口
    /// 定义华为推送协议的HTTP请求方法
    /// </summary>
    [BaseAddress("https://push-api.cloud.huawei.com")]
    public interface IHMSPushService : IHttpDeclarative
    {
        /// <summary>
        /// 发送华为推送通知
        /// </summary>
        /// <param name="accessToken">访问令牌</param>
        /// <param name="message">推送消息</param>
        /// <param name="projectId">项目ID</param>
        /// <param name="contentType">内容类型</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>HTTP响应消息</returns>
        [Post("/v1/{projectId}/messages:send")]
        Task<HttpResponseMessage> SendNotificationAsync(
            [Header("Authorization")] string accessToken,
            [Body] object message,
            string projectId = "",
            [Header("Content-Type")] string contentType = "application/json;charset=utf-8",
            CancellationToken cancellationToken = default);

        /// <summary>
        /// 向主题发送华为推送通知
        /// </summary>
        /// <param name="accessToken">访问令牌</param>
        /// <param name="topicName">主题名称</param>
        /// <param name="message">推送消息</param>
        /// <param name="projectId">项目ID</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>HTTP响应消息</returns>
        [Post("/v1/{projectId}/topics/{topicName}/messages:send")]
        Task<HttpResponseMessage> SendToTopicAsync(
            [Header("Authorization")] string accessToken,
            string topicName,
            [Body] object message = null!,
            string projectId = "",
            CancellationToken cancellationToken = default);
    }
}
