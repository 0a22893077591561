namespace DRALAVAN.Lib.Identity.Organ.Entity;

/// <summary>
/// 业务类型, stored as a number in Organ.BusinessType.
/// </summary>
public enum OrganBusinessType
{
    Administration = 0,
}
