/*
 * Class row whose visible name is computed on every read. ClassDisplayName prefers a non-empty
 * CustomClassName over InternalClassName, which joins prefix, grade name, class number and 班.
 * InternalClassName and CurrentAgeRange both add the calendar years since InitYear to
 * InitAgeRange, so the name advances after each year change.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using DRALAVAN.Lib.Data.Consts;
using DRALAVAN.Lib.Entity;

namespace DRALAVAN.Lib.Identity.Organ.Entity;
/// <summary>
/// 班级表
/// </summary>
public class OrganClass : BaseEntity<long>,  IStatusfulEntity<ClassStatus>, ICreatedUTCTime, IUpdatedUTCTime, IAggregateRoot
{
    /// <summary>
    /// 所属机构编号
    /// </summary>
    public int OrganId { get; set; }
    /// <summary>
    /// 班级名称前缀（可选）不填根据ClassNameSequence自动填充
    /// </summary>
    [Comment("班级名称前缀（可选）不填根据ClassNameSequence自动填充")]
    public string ClassNamePrefix { get; set; }
    /// <summary>
    /// 完全自定义班级名称 会覆盖自动生成的
    /// </summary>
    [Comment("完全自定义班级名称 会覆盖自动生成的")]
    public string CustomClassName { get; set; }
    /// <summary>
    /// 班级显示名称 计算生成
    /// </summary>
    public string ClassDisplayName
    {
        get {
            if (!string.IsNullOrEmpty(CustomClassName))
            {
                return CustomClassName;
            }
            return InternalClassName;
        }
    }
    /// <summary>
    /// 班级内部名称：前缀 + 年级 + 班号
    /// </summary>
    public string InternalClassName
    {
        get {
            // The sequence needs at least four entries, because gradeIndex can reach 3.
            var gradeNames = ClassNameSequence.Split(',');
            //根据年限差计算添加多少年级
            var offset = DateTime.Now.Year - InitYear;
            if (offset < 0) offset = 0;
            // Subtracting one maps Care to the first name and Top to the fourth. For example,
            // Junior (2) entered last year gives offset 1 and index 2, which is 中; Nursery and
            // Care both land on 0.
            var gradeIndex = (int)InitAgeRange + offset -1;
            if (gradeIndex < 0) gradeIndex = 0;
            if (gradeIndex > 3)
            {
                gradeIndex = 3; //永远不能超过  【托、小、中、大】 四个年级  班级名称序列 长度是 4
            }
            var gradeName = gradeNames[gradeIndex];
            // A null ShowClassAgeStr counts as true, and false drops the grade name.
            return ClassNamePrefix + (ShowClassAgeStr ?? true? gradeName : "") + ClassNumber + "班"; 
        }
    }
    #region 根据入学年始末年份计算年级
    /// <summary>
    /// 入学年份（用于计算班级年级变更，例如本属于 托班级，后期要自动变到其他年级）
    /// 计算得到的年级会受到班级名称序列长度限制
    /// </summary>
    public int InitYear { get; set; } = DateTime.Now.Year;
    /// <summary>
    /// 入学时的班级名称前缀 根据此前缀自动计算后来要变成的年级名称序列 参考 InitYear
    /// </summary>
    [Comment("入学时班级年龄段：0|1-托班|2-小班|3-中班|4-大班")]
    public OrganClassLevel InitAgeRange { get; set; } = OrganClassLevel.Junior;
    /// <summary>
    /// 入学月份
    /// </summary>
    public int InitMonth { get; set; }
    /// <summary>
    /// 当前年龄段：入学年龄段每年升一级，最高到大班
    /// </summary>
    public OrganClassLevel CurrentAgeRange
    {
        get {
            var offset = Math.Max(DateTime.Now.Year - InitYear, 0);
            // There is no minus one here; Care plus three years gives 4, Top, and later years stay
            // at Top.
            return (OrganClassLevel)Math.Min((int)InitAgeRange + offset, (int)OrganClassLevel.Top);
        }
    }
    #endregion

    /// <summary>
    /// 是否要显示年龄段名称前缀 例如小班中班大班 （有些机构的班级没有年级概念） 这里给一个控制项
    /// </summary>
    public bool? ShowClassAgeStr { get; set; } = true;
    /// <summary>
    /// 班号(一,二....）不需要带“班”字
    /// </summary>
    [Comment("班号(一,二....）不需要带“班”字")]
    public string ClassNumber { get; set; } = "";
    /// <summary>
    /// 班级名称序列，用英文半角逗号分隔 解决升班问题
    /// </summary>
    [Comment("班级名称序列：解决升班问题。英文半角逗号分隔，根据年龄段选取对应的班级名称前缀。注意一定写四个序列名称")]
    public string ClassNameSequence { get; set; } = "托,小,中,大";

    public ClassStatus Status { get; set; } = ClassStatus.Enabled;
    public DateTime CreatedUTCTime { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedUTCTime { get; set; } = DateTime.UtcNow;
}
