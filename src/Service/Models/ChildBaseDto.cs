using DRALAVAN.Lib.Data.Consts;
using DRALAVAN.Lib.Identity.Organ.Entity;

namespace DRALAVAN.Lib.Identity.Organ.Service.Models
{
    public record ChildBaseDto
    {
        public Guid Id { get; set; }

        /// <summary>
        /// 所属班级ID
        /// </summary>
        public long ClassId { get; set; }

        /// <summary>
        /// 所属班级 名称
        /// </summary>
        public string? ClassName { get; set; }

        /// <summary>
        /// 性别
        /// </summary>
        public Gender Gender { get; set; }

        /// <summary>
        /// 姓名
        /// </summary>
        public string Name { get; set; } = default!; 


        /// <summary>
        /// 昵称
        /// </summary>
        public string? NickName { get; set; } 

        /// <summary>
        /// 头像
        /// </summary>
        public string? Avatar { get; set; } 
        /// <summary>
        /// 出生日期
        /// </summary>
        public DateTime BirthDate { get; set; }

        /// <summary>
        /// 状态
        /// </summary>
        public ChildStatus Status { get; set; }

        /// <summary>
        /// 根据 BirthDate 计算的年龄格式化字符串（例如 "3岁2个月"）
        /// </summary>
        public string AgeString => Age.AgeString;

        /// <summary>
        /// Total months, e.g. 3 years 2 months gives 38.
        /// </summary>
        public int AgeInMonth => Age.AgeInMonth;
        /// <summary>
        /// A new age is computed from the current clock on every read, so values read separately
        /// near a month boundary can differ.
        /// </summary>
        public HumanReadableAge Age { get => new HumanReadableAge(BirthDate); }
        /// <summary>
        /// Age as of the given date instead of today, for records that need it fixed.
        /// </summary>
        public HumanReadableAge AgeFromSpecificDate(DateTime date) => new HumanReadableAge(BirthDate, date);
    }
}
