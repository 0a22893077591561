/*
 * Carries a class ID and the status to apply to it.
 */
using DRALAVAN.Lib.Identity.Organ.Entity;

namespace DRALAVAN.Lib.Identity.Organ.Service.Models
{
    public record ChangeClassStatusDto(long Id, ClassStatus Status);
}
