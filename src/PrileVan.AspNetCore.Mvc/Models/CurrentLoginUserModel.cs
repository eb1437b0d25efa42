/*
 * Data carriers for the logged-in user: identity, an optional store id and a token, plus an
 * organization variant adding an organization id and a licensed user count.
 */
using System;

namespace PrileVan.AspNetCore.Mvc.Models
{
    /// <summary>
    /// 当前登录用户模型
    /// </summary>
    public class CurrentLoginUserModel
    {
        public string Sid { get; set; }
        public long UserId { get; set; }
        public string UserName { get; set; }
        public long? StoreId { get; set; }
        public string Token { get; set; }
    }

    /// <summary>
    /// 当前登录组织授权用户模型
    /// </summary>
    public class CurrentOrgLoginUserModel : CurrentLoginUserModel
    {
        public Guid OrgId { get; set; }

        /// <summary>
        /// 使用人数授权数量
        /// </summary>
        public int LimitUseQty { get; set; }
    }
}
