// Stand-in for Furion: the dependency-injection marker interfaces this project uses.
namespace Furion.DependencyInjection
{
    /// <summary>
    /// 作用域服务标记
    /// </summary>
    public interface IScoped
    {
    }

    /// <summary>
    /// 私有依赖标记（只按接口注册）
    /// </summary>
    public interface IPrivateDependency
    {
    }
}
