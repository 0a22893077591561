/*
 * Batch status change: many child ids share one status, and the id list starts empty, not null.
 */
using System;
using System.Collections.Generic;
using DRALAVAN.Lib.Identity.Organ.Entity;

namespace DRALAVAN.Lib.Identity.Organ.Service.Models
{
    public class ChangeChildrenStatusDto
    {
        public List<Guid> Ids { get; set; } = new();
        public ChildStatus Status { get; set; }

        public bool ApplyChanges { get; set; } = true;

    }
}
