using DRALAVAN.Lib.Data.Consts;
using DRALAVAN.Lib.Entity;

namespace DRALAVAN.Lib.Identity.Organ.Entity;
/// <summary>
/// 班级用户角色表
/// </summary>
public class OrganUserClass : IStatusfulEntity<DefaultStatus>, IEntity, IAggregateRoot
{
    /// <summary>
    /// 班级编号
    /// </summary>
    public int ClassId { get; set; }
    /// <summary>
    /// 机构用户编号
    /// </summary>
    public long UserId { get; set; }
    /// <summary>
    /// 角色编号
    /// </summary>
    public long RoleId { get; set; }
    /// <summary>
    /// 状态
    /// </summary>
    public DefaultStatus Status { get; set; }
}
