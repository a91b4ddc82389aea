// Stand-in for Furion: registration of declarative HTTP interfaces, and the proxy that turns each
// call into a real request through IHttpClientFactory.
using System.Net.Http.Json;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Furion.HttpRemote
{
    /// <summary>
    /// HttpRemote 服务注册
    /// </summary>
    public static class HttpRemoteExtensions
    {
        /// <summary>
        /// 添加 HttpRemote 服务
        /// </summary>
        public static IServiceCollection AddHttpRemote(this IServiceCollection services, Action<HttpRemoteBuilder> configure)
        {
            services.AddHttpClient();
            configure(new HttpRemoteBuilder(services));
            return services;
        }
    }

    /// <summary>
    /// HttpRemote 构建器
    /// </summary>
    public class HttpRemoteBuilder(IServiceCollection services)
    {
        /// <summary>
        /// 添加声明式请求接口
        /// </summary>
        public HttpRemoteBuilder AddHttpDeclarative<T>() where T : class, IHttpDeclarative
        {
            services.AddTransient(provider =>
            {
                var proxy = DispatchProxy.Create<T, HttpDeclarativeProxy>();
                var dispatch = (HttpDeclarativeProxy)(object)proxy;
                dispatch.ClientFactory = provider.GetRequiredService<IHttpClientFactory>();
                // The "HttpRemote:BaseAddress" setting, when present, replaces [BaseAddress].
                dispatch.BaseAddress = provider.GetService<IConfiguration>()?["HttpRemote:BaseAddress"]
                    ?? typeof(T).GetCustomAttribute<BaseAddressAttribute>()?.BaseAddress ?? string.Empty;
                return proxy;
            });
            return this;
        }
    }

    /// <summary>
    /// 声明式请求代理
    /// </summary>
    public class HttpDeclarativeProxy : DispatchProxy
    {
        internal IHttpClientFactory ClientFactory { get; set; } = null!;
        internal string BaseAddress { get; set; } = string.Empty;

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            // Every call is sent as POST to its [Post] route, and a method without [Post] throws
            // here, while Furion also has attributes for other verbs.
            var route = targetMethod!.GetCustomAttribute<PostAttribute>()!.RequestUri;
            var request = new HttpRequestMessage(HttpMethod.Post, (string?)null);
            var headers = new List<(string Name, string? Value)>();
            var cancellationToken = CancellationToken.None;

            foreach (var parameter in targetMethod!.GetParameters())
            {
                var value = args![parameter.Position];
                if (value is CancellationToken token)
                    cancellationToken = token;
                else if (parameter.GetCustomAttribute<HeaderAttribute>() is { } header)
                    headers.Add((header.Name, value?.ToString()));
                else if (parameter.IsDefined(typeof(BodyAttribute)))
                    request.Content = JsonContent.Create(value, value?.GetType() ?? typeof(object));
                else
                    route = route.Replace($"{{{parameter.Name}}}", Uri.EscapeDataString(value?.ToString() ?? string.Empty));
            }

            foreach (var (name, value) in headers)
            {
                // Content headers such as Content-Type belong on the content, not the request.
                if (!request.Headers.TryAddWithoutValidation(name, value) && request.Content != null)
                {
                    request.Content.Headers.Remove(name);
                    request.Content.Headers.TryAddWithoutValidation(name, value);
                }
            }

            request.RequestUri = new Uri(BaseAddress.TrimEnd('/') + route);
            return ClientFactory.CreateClient().SendAsync(request, cancellationToken);
        }
    }
}
