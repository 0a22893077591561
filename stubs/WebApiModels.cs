// Stand-in for the maker's DRALAVAN.WebApi.Services.Models, which cannot be had: the user list
// orders that OrganUserManager.GetPagedUsers takes.
namespace DRALAVAN.WebApi.Services.Models;

public enum OrganUserQueryOrder
{
    CreatedTimeDesc,
    CreatedTimeAsce,
    IdDecs,
    IdAsce,
    FullNameAsce,
    UserNameAsce,
}
