namespace DRALAVAN.Lib.Identity.Organ.Entity;

/// <summary>
/// 班级状态; Normal is the enabled state under the name the update form uses.
/// </summary>
public enum ClassStatus
{
    Enabled = 1,
    Normal = Enabled,
}
