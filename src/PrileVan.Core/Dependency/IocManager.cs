/*
 * Holds the application's service container statically, so code outside constructor injection can
 * resolve services once the host sets ServiceProvider.
 */
using System;

namespace PrileVan.Core.Dependency
{
    /// <summary>
    /// 依赖解析
    /// </summary>
    public static class IocManager
    {
        /// <summary>
        /// 应用的服务容器，由宿主启动时设置
        /// </summary>
        public static IServiceProvider ServiceProvider { get; set; }

        public static T Resolve<T>()
        {
            // An unregistered type yields null from GetService.
            return (T)ServiceProvider.GetService(typeof(T));
        }
    }
}
