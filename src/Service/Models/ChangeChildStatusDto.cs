/*
 * Request to set one child, found by its Guid, to a new status.
 */
using System;

using DRALAVAN.Lib.Identity.Organ.Entity;

namespace DRALAVAN.Lib.Identity.Organ.Service.Models
{
    public class ChangeChildStatusDto
    {
        public Guid Id { get; set; }
        public ChildStatus Status { get; set; }

        public bool ApplyChanges { get; set; } = true;
    }
}
