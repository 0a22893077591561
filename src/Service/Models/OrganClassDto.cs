using DRALAVAN.Lib.Identity.Organ.Entity;

namespace DRALAVAN.Lib.Identity.Organ.Service.Models
{
    /// <summary>
    /// InitAgeRange defaults to Junior when unset, but CurrentAgeRange has no initializer. ClassNumber
    /// defaults to an empty string though it is nullable.
    /// </summary>
    public record OrganClassDto
    {
        /// <summary>
        /// ID
        /// </summary>
        public long Id { get; set; }
        /// <summary>
        /// 组织ID
        /// </summary>
        public int OrganId { get; set; }
        /// <summary>
        /// 初始化年份
        /// </summary>
        public int InitYear { get; set; }
        /// <summary>
        /// 初始化月份
        /// </summary>
        public int InitMonth { get; set; }
        /// <summary>
        /// 班级展示名称
        /// </summary>
        public string? ClassDisplayName { get; set; }
        /// <summary>
        /// 内部班级名称
        /// </summary>
        public string? InternalClassName { get; set; }
        /// <summary>
        /// 是否展示班级年龄字符串
        /// </summary>
        public bool? ShowClassAgeStr { get; set; }
        /// <summary>
        /// 班级编号，当前04班等编号
        /// </summary>
        public string? ClassNumber { get; set; } = "";
        /// <summary>
        /// 班级名称编号前缀，例如：大一班 中的 大
        /// </summary>
        public string? ClassNamePrefix { get; set; }
        /// <summary>
        /// 班级名称类型，一班、二班、三班、四班
        /// </summary>
        public string? ClassNameSequence { get; set; }
        /// <summary>
        /// 自定义班级名称，例如：果果班、甜甜班等等
        /// </summary>
        public string? CustomClassName { get; set; }
        /// <summary>
        /// 班级年龄阶段级别
        /// </summary>
        public OrganClassLevel InitAgeRange { get; set; } = OrganClassLevel.Junior;
        /// <summary>
        /// 班级年龄阶段级别
        /// </summary>
        public OrganClassLevel CurrentAgeRange { get; set; }
        /// <summary>
        /// 班级年龄阶级
        /// </summary>
        public string CurrentAgeRangeString
        {
            get
            {
                // The label follows CurrentAgeRange, not InitAgeRange. Any level without a case
                // here, including values added to the enum later, shows "未指定年龄段". Nursery and Care
                // have overlapping ranges, so the label alone cannot tell them apart.
                return CurrentAgeRange switch
                {
                    OrganClassLevel.Nursery => "0-3",
                    OrganClassLevel.Care => "2-3",
                    OrganClassLevel.Junior => "3-4",
                    OrganClassLevel.Middle => "4-5",
                    OrganClassLevel.Top => "5-6",
                    _ => "未指定年龄段",
                };
            }
        }
        /// <summary>
        /// 班级状态
        /// </summary>
        public ClassStatus Status { get; set; }
    }
}
