// Stand-in for the maker's DRALAVAN.Lib.Data.Consts, which cannot be had: the shared enums, with
// the members the project uses. Default, Normal, Active and Enable are one live value, so a row
// stored without a status counts as live wherever the project asks for any of them.
namespace DRALAVAN.Lib.Data.Consts;

public enum DefaultStatus
{
    Default = 0,
    Normal = Default,
    Active = Default,
    Enable = Default,
    Inactive = 1,
    Deleted = 2,
}

/// <summary>
/// 0 is unknown, 1 normal.
/// </summary>
public enum UserStatus
{
    Actived = 1,
}

public enum Gender
{
}

public enum UserAccessType
{
    Unknow = 0,
}
