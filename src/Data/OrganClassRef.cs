/*
 * Derives from the OrganClass entity, adding only a parameterless constructor.
 */
namespace DRALAVAN.Lib.Identity.Organ.Data;

public class OrganClassRef : DRALAVAN.Lib.Identity.Organ.Entity.OrganClass
{
    public OrganClassRef() : base()
    {
        
    }
}
