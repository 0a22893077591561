/*
 * Plain data shapes for an organ user, the user's extension entries and organ memberships, and
 * update payloads for a child and a class. OrganUserDto holds lists of OrganIdUserExtendInfoDto
 * and UserOrganDto, both starting as empty lists. Its default organ is derived on each read from
 * the membership list rather than stored. UpdateOrganClassDto extends UpdateOrganClassSummaryDto
 * with display naming options.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DRALAVAN.Lib.Data.Consts;

namespace DRALAVAN.Lib.Identity.Organ.Service.Models
{
    /// <summary>
    /// 幼教本地用户结构
    /// 用户存储身份认证必须的信息。
    /// </summary>
    public record OrganUserDto
    {
        public long Id { get; set; }
        public string UserName { get; set; }
        public string PhoneNumber { get; set; }
        public string FullName { get; set; }
        public Gender Gender { get; set; }
        /// <summary>
        /// Starts at Unknow unless a caller sets it.
        /// </summary>
        public UserAccessType UserAccessType { get; set; } = UserAccessType.Unknow;
        /// <summary>
        /// 跨幼教机构用户模式中标记在不同幼教机构中的用户。
        /// </summary>
        public int? TenantId { get; set; }
        /// <summary>
        /// 用户所在机构必须的。用于后台机构人员权限认证检查、关键数据保护逻辑检查通常需要出现该属性。
        /// </summary>
        public string OrganTenantId { get; set; }
        /// <summary>
        /// 用户状态管理。0：未知，1：正常
        /// </summary>
        public UserStatus Status { get; set; }
        /// <summary>
        /// 用户扩展信息全部收集到这里。不是所有的信息都会返回。
        /// </summary>
        public List<OrganIdUserExtendInfoDto> ExtendInformations { get; set; } = new();
        /// <summary>
        /// 当前用户的机构列表。
        /// </summary>
        public List<UserOrganDto> UserOrgans { get; set; } = new();
        /// <summary>
        /// 默认机构。
        /// </summary>
        public UserOrganDto DefaultUserOrgan => UserOrgans?.FirstOrDefault(x => x.IsDefault);
    }

    /// <summary>
    /// One extension entry of a user: a type, a value and an appended value, collected in
    /// OrganUserDto.ExtendInformations.
    /// </summary>
    public record OrganIdUserExtendInfoDto
    {
        public long Id { get; set; }
        public string ExtType { get; set; }
        public string ExtValue { get; set; }
        public string ExtValueAppend { get; set; }
    }
    /// <summary>
    /// One organ membership of a user, pairing an organ with the role held there.
    /// </summary>
    public record UserOrganDto
    {
        /// <summary>
        /// 记住这个是机构表Organ的主键。
        /// </summary>
        public int OrganId { get; set; }
        public string OrganName { get; set; }
        /// <summary>
        /// 记住这个是机构表Role的主键。
        /// </summary>
        public long RoleId { set; get; }
        public string RoleName { get; set; }
        /// <summary>
        /// DefaultUserOrgan returns the first membership with this flag set. Later flagged ones are
        /// ignored, and if none is flagged the result is null.
        /// </summary>
        public bool IsDefault { set; get; }
    }
    /// <summary>
    /// Keyed by a Guid, unlike the long keys used for users and classes.
    /// </summary>
    public class UpdateOrganChildDto
    {
        public Guid Id { get; set; }
        public long ClassId { get; set; }
        public Gender Gender { get; set; }

        public string Name { get; set; }
        public string NickName { get; set; }
        public string OtherName { get; set; }
        public string Avatar { get; set; }
        public DateTime BirthDate { get; set; }
    }
    /// <summary>
    /// Inherits the summary fields and adds naming options. ShowClassAgeStr starts true and
    /// ClassNameSequence starts as a comma-separated default.
    /// </summary>
    public class UpdateOrganClassDto: UpdateOrganClassSummaryDto
    {
        /// <summary>
        /// 自定义班级名称
        /// </summary>
        public string CustomClassName { get; set; }
        /// <summary>
        /// 是否显示班级年龄格式化展示
        /// </summary>
        public bool? ShowClassAgeStr { get; set; } = true;
        /// <summary>
        /// 班级名称序列格式
        /// </summary>
        public string ClassNameSequence { get; set; } = "托,小,中,大";
    }

    public class UpdateOrganClassSummaryDto
    {
        public long Id { get; set; }
        /// <summary>
        /// Takes the local current year when the object is constructed.
        /// </summary>
        public int InitYear { get; set; } = DateTime.Now.Year;
        public int InitMonth { get; set; }
        public Entity.OrganClassLevel InitAgeRange { get; set; } = Entity.OrganClassLevel.Junior;
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        public string ClassNumber { get; set; } = "";
        public Entity.ClassStatus Status { get; set; } = Entity.ClassStatus.Normal;
        /// <summary>
        /// Left null by default.
        /// </summary>
        public string? ClassNamePrefix { get; set; }
    }
}
