/*
 * Role claim with a long role key, stored in AppRoleClaim.
 */
using Microsoft.AspNetCore.Identity;
using DRALAVAN.Lib.Entity;

namespace DRALAVAN.Lib.Identity.Organ.Entity;
public class OrganRoleClaim : IdentityRoleClaim<long>, IEntity, IAggregateRoot
{
}
