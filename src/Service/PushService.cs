/*
 * Sends push messages through the Huawei push API, either to device tokens or to a topic, and
 * turns every outcome into a PushResult instead of letting exceptions escape. Each send checks the
 * Enabled flag, requests a new access token with a client-credentials form post, builds a nested
 * dictionary body with Android, APNs and web push sections, and posts it through the declarative
 * IHMSPushService client with a Bearer header and the configured project id. Success depends on
 * both the HTTP status and the code field in the response body. Broadcast is always refused.
 * Configuration is read once in the constructor and shared by every call on the instance.
 */
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using Furion.DependencyInjection;
using Furion.HttpRemote;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using RenneVik.Enums;
using RenneVik.PushMessage.Config;
using RenneVik.PushMessage.Huawei.Api;
using RenneVik.PushMessage.Huawei.Response;
using RenneVik.PushMessage.Service;

namespace RenneVik.PushMessage.Huawei.Service
{
    /// <summary>
    /// 华为推送服务实现
    /// 实现华为推送的完整功能
    /// </summary>
    public class PushService : IPushService, IScoped, IPrivateDependency
    {
        /// <summary>
        /// Bound once from configuration, so later edits to the "Push:HMSPush" section do not reach
        /// an instance that already exists.
        /// </summary>
        private readonly HmsPushConfig _config;
        private readonly ILogger _logger;
        /// <summary>
        /// Declarative HTTP client whose methods fill in the Authorization header, the JSON body
        /// and the project id segment of the send URLs.
        /// </summary>
        private readonly IHMSPushService _service;

        /// <summary>
        /// Settings are bound from the "Push:HMSPush" section, and the logger and HTTP client come
        /// from dependency injection.
        /// </summary>
        public PushService(IConfiguration configuration, IHMSPushService service, ILogger<PushService> logger)
        {
            // When the section is missing, Get returns null and the config type's own defaults are
            // used, so _config is never null.
            _config = configuration.GetSection("Push:HMSPush").Get<HmsPushConfig>() ?? new HmsPushConfig();
            _service = service;
            _logger = logger;
        }

        /// <summary>
        /// 支持的平台类型
        /// </summary>
        public PushPlatform Platform => PushPlatform.Huawei;

        /// <summary>
        /// 发送单个或批量推送消息
        /// </summary>
        /// <param name="message">推送消息</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>推送结果</returns>
        public async Task<PushResult> SendAsync(UnifiedPushMessage message, CancellationToken cancellationToken = default)
        {
            // Disabled service returns a SERVICE_DISABLED result before any network call,
            // including the token request.
            if (!_config.Enabled)
            {
                return new PushResult
                {
                    Success = false,
                    DeviceToken = message.DeviceToken,
                    ErrorCode = "SERVICE_DISABLED",
                    ErrorMessage = "华为推送服务未启用",
                    Platform = Platform
                };
            }

            // Any exception from token retrieval, body building or the HTTP call is caught below
            // and reported as HMS_ERROR. For example, a message with no token, no token list and
            // no topic makes BuildHmsMessage throw ArgumentException, which ends up here.
            try
            {
                // 获取华为访问令牌
                var accessToken = await GetHmsAccessTokenAsync();
                // GetHmsAccessTokenAsync signals every failure (missing settings, non-2xx status,
                // unparsable reply, exception) with null, so a single check covers all of them as
                // AUTH_FAILED.
                if (string.IsNullOrEmpty(accessToken))
                {
                    return new PushResult
                    {
                        Success = false,
                        DeviceToken = message.DeviceToken,
                        ErrorCode = "AUTH_FAILED",
                        ErrorMessage = "华为推送认证失败",
                        Platform = Platform
                    };
                }

                // 构建HMS消息体
                var hmsMessage = BuildHmsMessage(message);

                // 发送请求
                var response = await _service.SendNotificationAsync(
                    $"Bearer {accessToken}",
                    hmsMessage,
                    _config.ProjectId
                );

                // The body is read before the status is checked, so RawResponse holds the reply
                // for both success and failure.
                var result = new PushResult { Platform = Platform, RawResponse = await response.Content.ReadAsStringAsync(cancellationToken) };

                // 处理响应
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var content = await response.Content.ReadAsStringAsync(cancellationToken);
                    // A blank body gives a null hmsResponse, and the lines below then yield
                    // Success false with a null ErrorCode and ErrorMessage.
                    var hmsResponse = !string.IsNullOrWhiteSpace(content) ? JsonSerializer.Deserialize<HmsResponse>(content) : null;
                    
                    // Only the exact body code "80000000" counts as success. Any other code, or a
                    // missing code, is a failure even when the HTTP status is 200.
                    result.Success = hmsResponse?.Code == "80000000";
                    // RequestId is copied even when the body reports failure, so a failed result
                    // can still carry a MessageId.
                    result.MessageId = hmsResponse?.RequestId;
                    
                    // On failure the body's own code and message become the error. For example, a
                    // 200 reply with code "80100000" gives Success false and ErrorCode "80100000".
                    if (!result.Success)
                    {
                        result.ErrorCode = hmsResponse?.Code;
                        result.ErrorMessage = hmsResponse?.Message;
                    }
                }
                else
                {
                    result.Success = false;
                    // The HttpStatusCode enum name is used as the error code, so a 400 reply gives
                    // "BadRequest" and the raw body becomes the message.
                    result.ErrorCode = response.StatusCode.ToString();
                    result.ErrorMessage = await response.Content.ReadAsStringAsync(cancellationToken);
                }

                // The caller's single DeviceToken is echoed back. When a token list is used
                // instead, it stays as whatever message.DeviceToken held.
                result.DeviceToken = message.DeviceToken;
                return result;
            }
            catch (Exception ex)
            {
                // Exceptions are logged here and not rethrown, so callers only ever see a
                // PushResult.
                _logger.LogError(ex, "华为推送失败");
                
                return new PushResult
                {
                    Success = false,
                    DeviceToken = message.DeviceToken,
                    ErrorCode = "HMS_ERROR",
                    ErrorMessage = $"华为推送错误: {ex.Message}",
                    Platform = Platform
                };
            }
        }

        /// <summary>
        /// 发送主题推送消息
        /// </summary>
        /// <param name="message">推送消息</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>推送结果</returns>
        public async Task<PushResult> SendTopicAsync(UnifiedPushMessage message, CancellationToken cancellationToken = default)
        {
            // Topic results never set DeviceToken. The topic is passed in the URL and also drives
            // the body target.
            if (!_config.Enabled)
            {
                return new PushResult
                {
                    Success = false,
                    ErrorCode = "SERVICE_DISABLED",
                    ErrorMessage = "华为推送服务未启用",
                    Platform = Platform
                };
            }

            // An empty topic is rejected before the token request, so no credentials are spent on
            // an invalid call.
            if (string.IsNullOrEmpty(message.Topic))
            {
                return new PushResult
                {
                    Success = false,
                    ErrorCode = "INVALID_TOPIC",
                    ErrorMessage = "主题不能为空",
                    Platform = Platform
                };
            }

            try
            {
                // 获取华为访问令牌
                var accessToken = await GetHmsAccessTokenAsync();
                if (string.IsNullOrEmpty(accessToken))
                {
                    return new PushResult
                    {
                        Success = false,
                        ErrorCode = "AUTH_FAILED",
                        ErrorMessage = "华为推送认证失败",
                        Platform = Platform
                    };
                }

                // 构建HMS消息体
                var hmsMessage = BuildHmsMessage(message);

                // 发送请求
                var response = await _service.SendToTopicAsync(
                    $"Bearer {accessToken}",
                    message.Topic,
                    hmsMessage,
                    _config.ProjectId
                );

                // The raw body is captured first, as in SendAsync, so it is kept whatever the
                // status turns out to be.
                var result = new PushResult { Platform = Platform, RawResponse = await response.Content.ReadAsStringAsync(cancellationToken) };

                // 处理响应
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var content = await response.Content.ReadAsStringAsync(cancellationToken);
                    var hmsResponse = !string.IsNullOrWhiteSpace(content) ? JsonSerializer.Deserialize<HmsResponse>(content) : null;
                    
                    // Same success rule as SendAsync: only code "80000000" succeeds. Here, though,
                    // a 200 reply with a failing code leaves ErrorCode and ErrorMessage unset.
                    result.Success = hmsResponse?.Code == "80000000";
                    result.MessageId = hmsResponse?.RequestId;
                }
                else
                {
                    result.Success = false;
                    // Non-200 replies report the status enum name, such as "Unauthorized" for 401,
                    // along with the raw body.
                    result.ErrorCode = response.StatusCode.ToString();
                    result.ErrorMessage = await response.Content.ReadAsStringAsync(cancellationToken);
                }

                return result;
            }
            catch (Exception ex)
            {
                // The topic is logged as a structured field so failures can be traced per topic.
                _logger.LogError(ex, "华为主题推送失败，主题: {Topic}", message.Topic);
                
                return new PushResult
                {
                    Success = false,
                    ErrorCode = "HMS_ERROR",
                    ErrorMessage = $"华为主题推送错误: {ex.Message}",
                    Platform = Platform
                };
            }
        }

        /// <summary>
        /// 发送广播推送消息
        /// </summary>
        /// <param name="message">推送消息</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>推送结果</returns>
        public Task<PushResult> SendBroadcastAsync(UnifiedPushMessage message, CancellationToken cancellationToken = default)
        {
            // 华为推送不支持全量广播
            return Task.FromResult(new PushResult
            {
                Success = false,
                ErrorCode = "UNSUPPORTED_PLATFORM",
                ErrorMessage = $"不支持的推送平台: {Platform}",
                Platform = Platform
            });
        }
        
        /// <summary>
        /// 获取华为访问令牌
        /// </summary>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>访问令牌</returns>
        private async Task<string?> GetHmsAccessTokenAsync(CancellationToken cancellationToken = default)
        {
            // A fresh token is requested on every send and nothing is cached. The returned
            // ExpiresIn is only logged.
            try
            {
                // 验证必要的配置
                if (string.IsNullOrWhiteSpace(_config.ClientId))
                {
                    // Each missing setting is logged on its own so the log shows which one is
                    // absent. All three return null, which the callers turn into AUTH_FAILED.
                    _logger.LogError("获取华为访问令牌失败：客户端ID未配置");
                    return null;
                }

                if (string.IsNullOrWhiteSpace(_config.ClientSecret))
                {
                    _logger.LogError("获取华为访问令牌失败：客户端密钥未配置");
                    return null;
                }

                if (string.IsNullOrWhiteSpace(_config.TokenUrl))
                {
                    _logger.LogError("获取华为访问令牌失败：令牌地址未配置");
                    return null;
                }

                // 构建请求参数
                var parameters = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("grant_type", "client_credentials"),
                    new KeyValuePair<string, string>("client_id", _config.ClientId),
                    new KeyValuePair<string, string>("client_secret", _config.ClientSecret)
                });

                // 发送请求获取token
                using var httpClient = new HttpClient();
                // A new HttpClient is created and disposed per token request, with a 30 second
                // limit. Going over it throws, and the catch below turns that into null.
                httpClient.Timeout = TimeSpan.FromSeconds(30);
                
                // The body is a form-encoded client_credentials grant carrying the configured
                // client id and secret.
                var response = await httpClient.PostAsync(_config.TokenUrl, parameters, cancellationToken);

                // 检查响应状态
                if (!response.IsSuccessStatusCode)
                {
                    // The response body is logged with the status code to show why authentication
                    // was refused.
                    _logger.LogError("华为访问令牌获取失败，状态码: {StatusCode}, 响应: {Response}", 
                        response.StatusCode, await response.Content.ReadAsStringAsync(cancellationToken));
                    return null;
                }

                // 解析响应
                var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);
                // A body that is not valid JSON throws here and is handled by the catch, which
                // returns null. Valid JSON without an access token is handled by the check below.
                var tokenResponse = JsonSerializer.Deserialize<HmsTokenResponse>(responseContent);

                if (tokenResponse == null || string.IsNullOrWhiteSpace(tokenResponse.AccessToken))
                {
                    _logger.LogError("华为访问令牌响应解析失败: {Response}", responseContent);
                    return null;
                }

                // 记录token获取成功的日志
                _logger.LogDebug("华为访问令牌获取成功，有效期: {ExpiresIn}秒, 令牌类型: {TokenType}",
                    tokenResponse.ExpiresIn, tokenResponse.TokenType);

                // Only the token string is returned. The caller adds the "Bearer " prefix.
                return tokenResponse.AccessToken;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "获取华为访问令牌失败");
                // Returning null rather than rethrowing keeps authentication failures out of the
                // callers' generic HMS_ERROR path.
                return null;
            }
        }

        /// <summary>
        /// 构建华为推送消息（完全符合HMS协议）
        /// </summary>
        private object BuildHmsMessage(UnifiedPushMessage message)
        {
            // Errors are logged and then rethrown, so the send methods' own catch blocks still
            // build the failure result.
            try
            {
                if (message == null)
                {
                    throw new ArgumentNullException(nameof(message), "推送消息不能为空");
                }

                // 构建符合华为HMS协议的消息体
                var hmsMessage = new Dictionary<string, object>
                {
                    ["validate_only"] = false // 正式发送
                };

                // 构建消息主体
                var messageBody = new Dictionary<string, object>();

                // Android消息部分（最重要的推送平台）
                var androidMessage = new Dictionary<string, object>();

                // 只有非数据推送才添加通知消息
                if (message.MessageType != PushMessageType.Data)
                {
                    // Data-type messages skip every visible notification block (top level, Android
                    // and APNs alert), so only data and platform settings are sent.
                    var notification = new Dictionary<string, object>
                    {
                        ["title"] = message.Title,
                        ["body"] = message.Body
                    };

                    // 点击行为设置
                    if (!string.IsNullOrWhiteSpace(message.ClickAction))
                    {
                        // The top-level click action is added only when ClickAction is non-blank.
                        // The Android block below always carries one and falls back to a fixed
                        // intent string.
                        notification["click_action"] = new Dictionary<string, object>
                        {
                            ["type"] = 1, // 打开应用内页面
                            ["intent"] = message.ClickAction
                        };
                    }

                    messageBody["notification"] = notification;
                }

                // 自定义数据
                if (message.CustomData != null && message.CustomData.Count > 0)
                {
                    // CustomData is serialized to a single JSON string here, whereas the web push
                    // notification below receives the dictionary object itself.
                    messageBody["data"] = JsonSerializer.Serialize(message.CustomData);
                }

                // Android平台配置
                androidMessage["collapse_key"] = -1; // 消息折叠键（-1 表示缓存全部离线消息，不折叠）
                // Only Priority 1 maps to high urgency. For example, 0 or 2 both give "NORMAL"
                // here, "5" for APNs and "normal" for web push.
                androidMessage["urgency"] = message.Priority == 1 ? "HIGH" : "NORMAL";
                // The TTL gets an "s" suffix here, so a TimeToLive of 3600 becomes "3600s", while
                // the web push header below gets plain "3600".
                androidMessage["ttl"] = $"{message.TimeToLive}s";
                androidMessage["bi_tag"] = message.MessageId; // 消息追踪标识

                // 只有非数据推送才添加Android通知消息配置
                if (message.MessageType != PushMessageType.Data)
                {
                    // Most values come from Extras, using "as" casts with defaults. A value of the
                    // wrong runtime type, such as a long stored under "auto_clear" or "style",
                    // fails the int? cast and falls back to the default. Absent optional keys
                    // become null entries.
                    var androidNotification = new Dictionary<string, object>
                    {
                        ["title"] = message.Title,
                        ["body"] = message.Body,
                        ["icon"] = message.Extras.GetValueOrDefault("icon") as string ?? "ic_notification",
                        ["color"] = message.Extras.GetValueOrDefault("color") as string ?? "#FF4081",
                        ["sound"] = message.Sound ?? "default",
                        ["default_sound"] = true,
                        ["tag"] = message.Extras.GetValueOrDefault("tag") as string,
                        ["click_action"] = new Dictionary<string, object>
                        {
                            ["type"] = 1, // 打开应用内页面
                            ["intent"] = message.ClickAction ?? "#Intent;compo=com.rvr/.Activity;S.W=U;end"
                        },
                        // 本地化参数
                        ["body_loc_key"] = message.Extras.GetValueOrDefault("body_loc_key") as string,
                        ["body_loc_args"] = message.Extras.GetValueOrDefault("body_loc_args") as object[],
                        ["title_loc_key"] = message.Extras.GetValueOrDefault("title_loc_key") as string,
                        ["title_loc_args"] = message.Extras.GetValueOrDefault("title_loc_args") as object[],
                        ["channel_id"] = message.ChannelId,
                        ["notify_summary"] = message.Extras.GetValueOrDefault("notify_summary") as string,
                        ["style"] = message.Extras.GetValueOrDefault("style") as int? ?? 0,
                        ["big_title"] = message.Extras.GetValueOrDefault("big_title") as string,
                        ["big_body"] = message.Extras.GetValueOrDefault("big_body") as string,
                        ["auto_clear"] = message.Extras.GetValueOrDefault("auto_clear") as int? ?? 86400000, // 自动清除时间（毫秒）
                        ["notify_id"] = message.Extras.GetValueOrDefault("notify_id") as int?,
                        ["group"] = message.Extras.GetValueOrDefault("group") as string,
                        ["badge"] = message.Badge > 0 ? new Dictionary<string, object>
                        {
                            ["add_num"] = message.Badge,
                            ["class"] = message.Extras.GetValueOrDefault("badge_class") as string ?? "com.example.app.MainActivity"
                        } : null,
                        ["ticker"] = message.Extras.GetValueOrDefault("ticker") as string,
                        ["actions"] = message.Extras.GetValueOrDefault("actions") as object[]
                    };

                    androidMessage["notification"] = androidNotification;
                }

                // The Android section is always present. For data messages it holds only the
                // collapse_key, urgency, ttl and bi_tag settings.
                messageBody["android"] = androidMessage;

                // iOS平台配置
                var apnsMessage = new Dictionary<string, object>
                {
                    ["headers"] = new Dictionary<string, object>
                    {
                        ["apns-priority"] = message.Priority == 1 ? "10" : "5"
                    }
                };

                // The APNs aps payload may end up empty, for example for a Silent message with no
                // badge, channel or extras.
                var apsPayload = new Dictionary<string, object>();

                // 只有非数据推送才添加iOS通知消息
                if (message.MessageType != PushMessageType.Data)
                {
                    apsPayload["alert"] = new Dictionary<string, object>
                    {
                        ["title"] = message.Title,
                        ["body"] = message.Body
                    };

                    // An iOS sound is set only for a non-blank, non-"default" value, while Android
                    // falls back to "default" when Sound is null.
                    if (!string.IsNullOrWhiteSpace(message.Sound) && message.Sound != "default")
                    {
                        apsPayload["sound"] = message.Sound;
                    }
                }

                // 角标（静默推送也要设置角标）
                if (message.Badge > 0)
                {
                    // The badge is applied outside the notification check, so data and silent
                    // messages can still update the iOS badge.
                    apsPayload["badge"] = message.Badge;
                }

                // 静默推送标识
                if (message.MessageType == PushMessageType.Silent || message.MessageType == PushMessageType.Data)
                {
                    // Silent and Data messages both set content-available to 1, so iOS treats them
                    // as background deliveries.
                    apsPayload["content-available"] = 1;
                }

                // iOS特定的参数
                if (!string.IsNullOrWhiteSpace(message.ChannelId) && message.ChannelId != "default")
                {
                    // ChannelId is reused as the APNs category unless it is blank or "default".
                    apsPayload["category"] = message.ChannelId;
                }

                // thread-id is copied only when its value is a non-blank string. Values of any
                // other type are dropped.
                if (message.Extras.ContainsKey("thread-id") && 
                    !string.IsNullOrWhiteSpace(message.Extras["thread-id"] as string))
                {
                    apsPayload["thread-id"] = message.Extras["thread-id"];
                }

                // 自定义iOS参数
                if (message.Extras.ContainsKey("mutable-content") &&
                    Convert.ToBoolean(message.Extras["mutable-content"]))
                {
                    // Convert.ToBoolean accepts true/false values and strings such as "True". A
                    // string like "yes" throws FormatException, which is logged and rethrown here,
                    // and SendAsync then reports HMS_ERROR.
                    apsPayload["mutable-content"] = 1;
                }

                apnsMessage["payload"] = new Dictionary<string, object>
                {
                    ["aps"] = apsPayload
                };

                messageBody["apns"] = apnsMessage;

                // Web推送配置
                var webpushMessage = new Dictionary<string, object>
                {
                    ["headers"] = new Dictionary<string, object>
                    {
                        ["TTL"] = message.TimeToLive.ToString(),
                        ["Urgency"] = message.Priority == 1 ? "high" : "normal"
                    },
                    ["notification"] = new Dictionary<string, object>
                    {
                        ["title"] = message.Title,
                        ["body"] = message.Body,
                        ["icon"] = message.Extras.GetValueOrDefault("icon") as string ?? "/icon.png",
                        ["badge"] = message.Extras.GetValueOrDefault("badge") as string ?? "/badge.png",
                        ["tag"] = message.Extras.GetValueOrDefault("tag") as string,
                        ["data"] = message.CustomData,
                        ["requireInteraction"] = bool.TryParse(message.Extras.GetValueOrDefault("require-interaction")?.ToString(), out var requireInteraction) && requireInteraction,
                        ["silent"] = message.MessageType == PushMessageType.Silent
                    }
                };

                // The same "actions" extra feeds both Android and web push, and here it is
                // attached only when it is a non-empty object array.
                var webpushActions = message.Extras.GetValueOrDefault("actions") as object[];
                if (webpushActions != null && webpushActions.Length > 0)
                {
                    ((Dictionary<string, object>)webpushMessage["notification"])["actions"] = webpushActions;
                }

                messageBody["webpush"] = webpushMessage;

                // 设置推送消息
                hmsMessage["message"] = messageBody;

                // 构建目标设备列表
                var target = new Dictionary<string, object>();

                // A single DeviceToken wins over DeviceTokens, and either wins over Topic. A topic
                // becomes a condition string such as "'news' in topics".
                if (!string.IsNullOrWhiteSpace(message.DeviceToken))
                {
                    // 单设备推送
                    target["token"] = new[] { message.DeviceToken };
                }
                else if (message.DeviceTokens != null && message.DeviceTokens.Count > 0)
                {
                    // 多设备推送
                    target["token"] = message.DeviceTokens;
                }
                else if (!string.IsNullOrWhiteSpace(message.Topic))
                {
                    // 主题推送
                    target["condition"] = $"'{message.Topic}' in topics";
                }
                else
                {
                    // With no target at all the message cannot be sent. This exception is rethrown
                    // and reported by the send methods.
                    throw new ArgumentException("必须指定目标设备、设备列表或主题", nameof(message));
                }

                hmsMessage["target"] = target;

                // 记录构建的消息信息
                _logger.LogDebug("构建华为推送消息完成，消息类型: {MessageType}, 目标设备数: {DeviceCount}", 
                    message.MessageType, 
                    string.IsNullOrWhiteSpace(message.DeviceToken) ? message.DeviceTokens?.Count ?? 0 : 1);

                return hmsMessage;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "构建华为推送消息失败");
                throw;
            }
        }
    }
}
