using System.Diagnostics.CodeAnalysis;
using DRALAVAN.Lib.Data.Consts;
using DRALAVAN.Lib.Identity.Organ.Entity;

namespace DRALAVAN.Lib.Identity.Organ.Service.Models
{
    /// <summary>
    /// The organisation Id is an int, matching OrganClassDto.OrganId, while class ids are long.
    /// </summary>
    public record OrganBaseDto
    {
        /// <summary>
        /// 组织Id
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// 名称，作为账号
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// 用户名
        /// </summary>
        public string? UserName { get; set; }

        /// <summary>
        /// 业务类型
        /// </summary>
        public OrganBusinessType BusinessType { get; set; }

        /// <summary>
        /// 合作类型
        /// </summary>
        public OrganCooperationType CooperationType { get; set; }
    }
}
