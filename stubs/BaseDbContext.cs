// Stand-in for the maker's DRALAVAN.Lib.Data, which cannot be had: the base context of the
// project's contexts.
using Microsoft.EntityFrameworkCore;

namespace DRALAVAN.Lib.Data;

public class BaseDbContext : DbContext
{
    public BaseDbContext()
    {
    }

    public BaseDbContext(DbContextOptions options) : base(options)
    {
    }
}
