namespace DRALAVAN.Lib.Identity.Organ.Data;

/// <summary>
/// Adds no members; it builds an OrganInfo through the base constructor.
/// </summary>
public class OrganInfoRef : DRALAVAN.Lib.Identity.Organ.Entity.OrganInfo
{
    public OrganInfoRef() : base()
    {
        
    }
}
