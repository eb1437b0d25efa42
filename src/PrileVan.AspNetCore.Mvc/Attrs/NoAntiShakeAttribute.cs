using System;

namespace PrileVan.AspNetCore.Mvc.Attrs
{
    /// <summary>
    /// 标记不做防抖动检查的动作
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class NoAntiShakeAttribute : Attribute
    {
    }
}
