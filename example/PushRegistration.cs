using Furion.HttpRemote;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RenneVik.PushMessage.Huawei.Api;
using RenneVik.PushMessage.Huawei.Service;
using RenneVik.PushMessage.Service;

namespace RenneVik.PushMessage.Example
{
    /// <summary>
    /// 推送服务注册（与后端的注册方式一致）
    /// </summary>
    public static class PushRegistration
    {
        /// <summary>
        /// 注册配置、日志、华为推送接口和推送服务
        /// </summary>
        public static IServiceCollection AddHuaweiPush(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddSingleton(configuration);
            // Logs go to standard error, so standard output holds only the printed result.
            services.AddLogging(logging => logging.AddConfiguration(configuration.GetSection("Logging"))
                .AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace));
            services.AddHttpRemote(builder => builder.AddHttpDeclarative<IHMSPushService>());
            // What Furion does for a class marked IScoped and IPrivateDependency.
            services.AddScoped<IPushService, PushService>();
            return services;
        }
    }
}
