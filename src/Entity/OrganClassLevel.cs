/*
 * Kindergarten age levels 0 to 4; OrganClass adds elapsed years to these values and caps them at
 * Top.
 */
using System.ComponentModel.DataAnnotations;

namespace DRALAVAN.Lib.Identity.Organ.Entity;

/// <summary>
/// 班级年龄段
/// </summary>
public enum OrganClassLevel
{
    [Display(Name = "托育")]
    Nursery = 0,
    [Display(Name = "托班")]
    Care = 1,
    [Display(Name = "小班")]
    Junior = 2,
    [Display(Name = "中班")]
    Middle = 3,
    [Display(Name = "大班")]
    Top = 4,
}
