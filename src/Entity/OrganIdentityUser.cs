using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Identity;
using DRALAVAN.Lib.Data.Consts;
using DRALAVAN.Lib.Entity;

namespace DRALAVAN.Lib.Identity.Organ.Entity;

/// <summary>
/// Identity user with a long key, extended with tenant, organization memberships and key/value
/// details.
/// </summary>
public class OrganIdentityUser : IdentityUser<long>,
    IWechatOpenUser, ICreatedUTCTime,
    IEntity, IStatusfulEntity<UserStatus>, IAggregateRoot
{
    /// <summary>
    /// 租户编号  N/A = 0  厂商机构/县局/镇办/学区/学校/幼园
    /// </summary>
    [Description("租户编号")]
    public int? TenantId { get; set; }

    /// <summary>
    /// 机构租户 
    /// 租户身份标记 一个人可能是多个租户的用户
    /// 自动生成
    /// </summary>
    public string? OrganTenantId { get; set; }

    /// <summary>
    /// 用户状态
    /// </summary>
    [Description("用户状态")]
    public UserStatus Status { get; set; }

    /// <summary>
    /// 创建时间
    /// </summary>
    [Description("创建时间")]
    public DateTime CreatedUTCTime { get; set; }

    /// <summary>
    /// 机构列表
    /// </summary>
    public virtual List<UserOrgan> Organs { get; set; } = new List<UserOrgan>();

    #region Additional properties
    /// <summary>
    /// 用户姓名，用于在用户管理界面显示，此字段为非必要字段。
    /// </summary>
    [StringLength(128)]
    public string FullName { get; set; }

    /// <summary>
    /// 性别
    /// </summary>
    public Gender Gender { get; set; }

    /// <summary>
    /// 登录方式
    /// </summary>
    public UserAccessType UserAccessType { get; set; }

    /// <summary>
    /// 密码是否由系统自动生成
    /// <para>当用户经管理员赋权刚创建时将此值设为true; 用户设置密码后将此值重置为false.</para>
    /// </summary>
    public bool IsPolicyGenerated { get; set; }

    /// <summary>
    /// 用户同意的条款版本。
    /// 大于0表示用户已同意当前最新条款。
    /// <para>Greater than 0: means user accepted the latest eula version</para>
    /// </summary>
    public int AcceptedEULAVersion { get; set; }

    /// <summary>
    /// 微信一体化开放标识 微信小程序接入 孩子关联到父母上
    /// </summary>
    public string WechatUnionId { get; set; }

    /// <summary>
    /// 企业微信用户编号
    /// </summary>
    public string CorpWechatUserId { get; set; }

    /// <summary>
    /// 钉钉用户编号
    /// </summary>
    public string DingtalkUserId { get; set; }

    /// <summary>
    /// 用户扩展信息
    /// </summary>
    public virtual List<OrganIdentityUserExtendInfo> ExtendInformations { get; set; } =
        new List<OrganIdentityUserExtendInfo>();    
    #endregion
}
