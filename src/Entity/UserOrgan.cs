using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using DRALAVAN.Lib.Data.Consts;
using DRALAVAN.Lib.Entity;

namespace DRALAVAN.Lib.Identity.Organ.Entity
{
    /// <summary>
    /// Membership of a user in an organization under one role; the key is (UserId, RoleId,
    /// OrganId), so the same user may join one organization under several roles.
    /// </summary>
    public class UserOrgan : BaseEntity<long>, IStatusfulEntity<DefaultStatus>, IAggregateRoot
    {
        /// <summary>
        /// 用户编号
        /// </summary>
        [Description("用户编号")]
        public long UserId { get; set; }

        /// <summary>
        /// 机构编号
        /// </summary>
        [Description("机构编号")]
        public int OrganId { get; set; }

        /// <summary>
        /// 企业协作类型
        /// </summary>
        public OrganCooperationType CooperationType { get; set; }

        /// <summary>
        /// 角色编号
        /// <para>业务角色=>作用机构下在当前用户在班级级别的角色：可以是园所级老师班主任，如果包含班级信息则是班级下的老师家长。</para>
        /// </summary>
        [Description("角色编号")]
        public long RoleId { get; set; }

        /// <summary>
        /// 业务类型：用作在机构内的业务标识
        /// </summary>
        public OrganBusinessType BusinessType { get; set; } = OrganBusinessType.Administration;

        /// <summary>
        /// 角色名称，用于确定员工权限，在系统用户管理的时候应该知道以此为字段搜索
        /// </summary>
        [Description("角色名称")]
        [StringLength(80)]
        public string RoleName { get; set; }

        /// <summary>
        /// 是否是默认
        /// </summary>
        [Description("是否是默认")]
        public bool IsDefault { get; set; }

        /// <summary>
        /// 生效时间
        /// </summary>
        [Description("生效时间")]
        [Required]
        public DateTime EffectiveUtcDate { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// 失效时间
        /// <remarks>
        /// 100 年表示永久
        /// </remarks>
        /// </summary>
        [Description("失效时间")]
        [Required]
        public DateTime ExpireUtcDate { get; set; } = DateTime.UtcNow.AddYears(100);

        /// <summary>
        /// <para>用于记录状态变更时间以及感知软删除</para>
        /// </summary>
        public DefaultStatus Status { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        [Description("创建时间")]
        [Required]
        public DateTime CreateUtcTime { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// 生效时间
        /// </summary>
        public DateTime EffectiveLocalDate => EffectiveUtcDate.ToLocalTime();

        /// <summary>
        /// 失效时间
        /// </summary>
        public DateTime ExpireLocalDate => ExpireUtcDate.ToLocalTime();

        /// <summary>
        /// 显示名称
        /// </summary>
        [StringLength(128)]
        [Description("显示名称")]
        public string DisplayName { get; set; }

        /// <summary>
        /// 用户对象
        /// </summary>
        public virtual OrganIdentityUser User { get; set; }

        /// <summary>
        /// 创建人
        /// </summary>
        [Description("创建人")]
        public string? Creator { set; get; }


        /// <summary>
        /// 审批人
        /// </summary>
        [Description("审批人")]
        public string? Approver { set; get; }

        /// <summary>
        /// 审批时间
        /// </summary>
        [Description("审批时间")]
        public DateTime? ApproveUtcTime { set; get; }

        /// <summary>
        /// 删除标记
        /// </summary>
        public virtual bool IsDeleted { get; set; }

        /// <summary>
        /// 并发标记
        /// </summary>
        public virtual byte[] RowVersion { get; set; }
    }
}
