/*
 * External login row stored in AppUserLogin. The context caps ProviderAlterKey at 450 characters,
 * and the row also carries audit fields: creation and update times, and who created and updated
 * it.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Identity;
using DRALAVAN.Lib.Data.Consts;
using DRALAVAN.Lib.Entity;

namespace DRALAVAN.Lib.Identity.Organ.Entity;
/// <summary>
/// Both timestamps start at the UTC time the object is constructed.
/// </summary>
public class OrganUserLogin : IdentityUserLogin<long>,
    IWechatOpenUserLogin, IAuditableEntity, IAggregateRoot
{
    /// <summary>
    /// 预留
    /// </summary>
    [Description("预留")]
    public string ProviderAlterKey { get; set; }
    /// <summary>
    /// 数据创建UTC时间
    /// </summary>
    public DateTime CreatedUTCTime { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// 数据修改UTC时间
    /// </summary>
    public DateTime UpdatedUTCTime { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// 创建人
    /// </summary>
    [MaxLength(256)]
    public string CreatedBy { get; set; }
    /// <summary>
    /// 更新人
    /// </summary>
    [MaxLength(256)]
    public string UpdatedBy { get; set; }
}
