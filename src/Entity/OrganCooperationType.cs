namespace DRALAVAN.Lib.Identity.Organ.Entity;

/// <summary>
/// 企业协作类型, stored as a number in Organ.CooperationType.
/// </summary>
public enum OrganCooperationType
{
}
