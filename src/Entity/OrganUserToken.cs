/*
 * User token row with a long user key, stored in AppUserToken.
 */
using Microsoft.AspNetCore.Identity;
using DRALAVAN.Lib.Entity;

namespace DRALAVAN.Lib.Identity.Organ.Entity;
public class OrganUserToken : IdentityUserToken<long>, IAggregateRoot
{
}
