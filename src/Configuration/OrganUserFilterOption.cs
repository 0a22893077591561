/*
 * Holds the per-user checks for sign-in: an optional custom predicate, whether the account status
 * is checked, and which status counts as allowed.
 */
using System;
using DRALAVAN.Lib.Data.Consts;
using DRALAVAN.Lib.Identity.Organ.Entity;

namespace DRALAVAN.Lib.Identity.Organ.Configuration
{
    /// <summary>
    /// ApplyFilter is null unless assigned. EnsureUserStatus starts true and AllowedUserStatus
    /// starts at Actived, so status checking is on by default.
    /// </summary>
    public class OrganUserFilterOption
    {
        /// <summary>
        /// 自定义根据用户信息判断用户是否有资格执行登陆操作的过虑器，不配置则忽略此功能。
        /// </summary>
        public Func<OrganIdentityUser, bool> ApplyFilter { get; set; }
        /// <summary>
        /// 是否为用户账户检查Status字段, 如果被标记为不需要检查，则自动更改Account.Status为Active(JALVANO 2022-10-23)
        /// </summary>
        public bool EnsureUserStatus { get; set; } = true;
        /// <summary>
        /// 可以正常身份认证的账户Status历史。
        /// </summary>
        public UserStatus AllowedUserStatus { get; set; } = UserStatus.Actived;
    }
}
