/*
 * Identity role with a long key, mapped to AppRole, extended with an owning application, a tenant
 * number, a global flag and a scope string.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Identity;
using DRALAVAN.Lib.Entity;

namespace DRALAVAN.Lib.Identity.Organ.Entity;
public class OrganRole : IdentityRole<long>, IAggregateRoot
{
    /// <summary>
    /// Defaults to Shared, the enum's zero value.
    /// </summary>
    public EntityConsts.InteralAppDefine AppId { get; set; } = EntityConsts.InteralAppDefine.Shared;
    /// <summary>
    /// 租户编号
    /// </summary>
    [Description("租户编号")]
    public int? TenantId { get; set; }
    /// <summary>
    /// 是否全局角色
    /// </summary>
    [Description("是否全局角色")]
    public bool IsGlobal { get; set; } = true;
    /// <summary>
    /// 范围
    /// </summary>
    [StringLength(255)]
    [Description("作用范围")]
    public string Scope { get; set; }
}
