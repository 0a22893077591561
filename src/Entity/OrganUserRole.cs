/*
 * User-to-role link stored in AppUserRole. Its key is the user and role pair that the Identity
 * base configures, so each pair has one row. The link adds a default-role flag, a status and audit
 * fields, and its timestamps start at construction time in UTC.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Identity;
using DRALAVAN.Lib.Data.Consts;
using DRALAVAN.Lib.Entity;

namespace DRALAVAN.Lib.Identity.Organ.Entity
{
    public class OrganUserRole : IdentityUserRole<long>, IAuditableEntity, IStatusfulEntity<DefaultStatus>, IAggregateRoot
    {
        /// <summary>
        /// 是否是默认角色
        /// </summary>
        [Description("是否是默认角色")]
        public bool IsDefault { get; set; }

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

        /// <summary>
        /// Status has no initializer, so a new link starts at DefaultStatus's zero value.
        /// </summary>
        public virtual DefaultStatus Status { get; set; }

    }
}
