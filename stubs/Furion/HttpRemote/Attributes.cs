// Stand-in for Furion: the HttpRemote declarative interface and attributes this project uses.
namespace Furion.HttpRemote
{
    /// <summary>
    /// 声明式请求接口标记
    /// </summary>
    public interface IHttpDeclarative
    {
    }

    /// <summary>
    /// 基地址
    /// </summary>
    [AttributeUsage(AttributeTargets.Interface)]
    public class BaseAddressAttribute(string baseAddress) : Attribute
    {
        public string BaseAddress { get; } = baseAddress;
    }

    /// <summary>
    /// POST 请求
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class PostAttribute(string requestUri) : Attribute
    {
        public string RequestUri { get; } = requestUri;
    }

    /// <summary>
    /// 请求头
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public class HeaderAttribute(string name) : Attribute
    {
        public string Name { get; } = name;
    }

    /// <summary>
    /// 请求体（JSON）
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public class BodyAttribute : Attribute
    {
    }
}
