namespace DRALAVAN.Lib.Identity.Organ.Entity;

/// <summary>
/// 儿童状态
/// </summary>
public enum ChildStatus
{
    Enabled = 1,
}
