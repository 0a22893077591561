/*
 * Row of an organisation: its name, a sign-in name and e-mail with normalized forms, password and
 * token fields, contact and region fields, a balance, lockout ends and a status. It also holds two
 * int codes that the summaries expose as the OrganBusinessType and OrganCooperationType enums.
 */
using DRALAVAN.Lib.Entity;

namespace DRALAVAN.Lib.Identity.Organ.Entity;

/// <summary>
/// 机构表 (Organ); a Status of 1 marks a live organisation.
/// </summary>
public class OrganInfo : BaseEntity<int>
{
    public string Name { get; set; }
    public string UserName { get; set; }
    public string NormalizedUserName { get; set; }
    public string Email { get; set; }
    public string NormalizedEmail { get; set; }
    public string Password { get; set; }
    public string UserToken { get; set; }
    public string BindingCode { get; set; }
    public string ContactPhone { get; set; }
    public string Province { get; set; }
    public string City { get; set; }
    public string District { get; set; }
    public string DistrictCode { get; set; }
    public decimal Balance { get; set; }
    public DateTime CreateDate { get; set; }
    public DateTime? LockoutEnd { get; set; }
    public DateTime? LockoutEndDateUtc { get; set; }
    /// <summary>
    /// The summary queries return nothing for a Status other than 1. For a Status of 0 the tests
    /// get null by id and no row in the lists.
    /// </summary>
    public int Status { get; set; }
    /// <summary>
    /// An OrganBusinessType value.
    /// </summary>
    public int BusinessType { get; set; }
    /// <summary>
    /// An OrganCooperationType value.
    /// </summary>
    public int CooperationType { get; set; }
}
