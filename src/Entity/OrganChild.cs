/*
 * Row of a child in a class: who the child is, the birth date the listings derive ages from, home
 * and parents' contacts, a status, and created and updated times.
 */
using DRALAVAN.Lib.Data.Consts;

namespace DRALAVAN.Lib.Identity.Organ.Entity;

/// <summary>
/// 班级儿童表
/// </summary>
public class OrganChild
{
    public Guid Id { get; set; }
    /// <summary>
    /// The id of the child's class. The manager refuses children whose class does not exist.
    /// </summary>
    public long ClassId { get; set; }
    public Gender Gender { get; set; }
    public string Name { get; set; }
    public string NickName { get; set; }
    public string OtherName { get; set; }
    public DateTime BirthDate { get; set; }
    public string Avatar { get; set; }
    public string DistrictCode { get; set; }
    public string Address { get; set; }
    public string Phone { get; set; }
    public string EmergencyPhone { get; set; }
    public string Father { get; set; }
    public string FatherPhone { get; set; }
    public string FatherJob { get; set; }
    public string FatherWorkplace { get; set; }
    public string Mother { get; set; }
    public string MotherPhone { get; set; }
    public string MotherJob { get; set; }
    public string MotherWorkplace { get; set; }
    /// <summary>
    /// Status 0 drops a child from the enabled-only listings.
    /// </summary>
    public ChildStatus Status { get; set; }
    public DateTime CreatedUTCTime { get; set; }
    /// <summary>
    /// The manager moves this stamp forward on every update, even when the update names only other
    /// properties.
    /// </summary>
    public DateTime UpdatedUTCTime { get; set; }
}
