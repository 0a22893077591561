/*
 * Defines the operations on organs, their classes and the children in those classes: bulk inserts,
 * status changes, detail lookups, paged queries, updates of selected properties, and organ summary
 * searches. The underlying OrganDbContext is exposed so callers can work beside these methods on
 * the same context.
 */
using System.Linq.Expressions;
using DRALAVAN.Lib.Data.DbUtility;
using DRALAVAN.Lib.Data.PagedList;
using DRALAVAN.Lib.Identity.Organ.Data;
using DRALAVAN.Lib.Identity.Organ.Entity;
using DRALAVAN.Lib.Identity.Organ.Service.Models;

namespace DRALAVAN.Lib.Identity.Organ.Service
{
    public interface IOrganManager
    {
        public OrganDbContext Context { get; }
        /// <summary>
        /// Each add comes in two forms, params and IEnumerable, so callers can pass loose items or
        /// an existing collection.
        /// </summary>
        public Task AddOrganClass(params AddClassDto[] list);
        public Task AddOrganClassRange(IEnumerable<AddClassDto> list);
        public Task AddChild(params AddChildDto[] list);
        public Task AddChildRange(IEnumerable<AddChildDto> list);
        #region Update
        Task ChangeChildStatus(ChangeChildStatusDto model);
        Task ChangeChildrenStatus(ChangeChildrenStatusDto model);
        #endregion
        #region Update
        public Task<ChildBaseDto> GetChildDetail(Guid id);
        /// <summary>
        /// Paging is by class or by organ, with the page index defaulting to 1 and a page size of
        /// 5000 by default, which is much larger than the class queries use.
        /// </summary>
        public Task<IPagedList<ChildBaseDto>> GetPagedChildByClass(long classId, string keyword,  bool enabledOnly = true, int pageIndex = 1, int pageSize = 5000);
        public Task<IPagedList<ChildBaseDto>> GetPagedChildByOrgan(int organId, string keyword,bool enabledOnly = true, int pageIndex = 1, int pageSize = 5000);
        public Task<IEnumerable<ChildBaseDto>> GetChildren(Expression<Func<OrganChild, bool>>? filter = default);
        public Task<OrganClassDto> GetClassDetail(long id);
        public Task<IPagedList<OrganClassDto>> GetPagedClass(int organId, int initYear = 0, int pageIndex = 1, int pageSize = 15, bool enabledOnly = true);
        /// <summary>
        /// This overload takes any predicate instead of the fixed organ, year and enabled filters.
        /// </summary>
        public Task<IPagedList<OrganClassDto>> GetPagedClass(Expression<Func<OrganClass, bool>> predicate, int pageIndex = 1, int pageSize = 15);
        public Task<IPagedList<OrganClassDto>> GetPagedClassByIds(IEnumerable<long> ids, int initYear = 0, int pageIndex = 1, int pageSize = 15, bool enabledOnly = true);
        /// <summary>
        /// The properties to update are named with member expressions, which are checked at compile
        /// time; the overload below takes the same names as strings.
        /// </summary>
        public Task UpdateOrganClass(UpdateOrganClassDto model, params Expression<Func<OrganClass, object?>>[] properties);
        public Task UpdateOrganClass(UpdateOrganClassDto model, params string[] properties);
        Task ChangeClassStatus(ChangeClassStatusDto model);
        public Task UpdateOrganChild(UpdateOrganChildDto model, params Expression<Func<OrganChild, object?>>[] properties);
        public Task UpdateOrganChild(UpdateOrganChildDto model, params string[] properties);
        /// <summary>
        /// The lookup returns null when no summary matches.
        /// </summary>
        Task<OrganBaseDto?> GetOrganSummaryById(int id);
        Task<IPagedList<OrganBaseDto>> GetPagedOrganSummary(string keyword, int pageIndex = 1, int pageSize = 20);
        Task<OrganBaseDto?> GetOrganSummaryByOrganUserName(string userName);
        /// <summary>
        /// The filter list, biz and coop are all optional; left at their defaults, they narrow
        /// nothing in the call itself.
        /// </summary>
        Task<IPagedList<OrganBaseDto>> GetPagedFilterdOrganSummary(string keyword, List<int>? filter=null, int? biz=default, int? coop=default, int pageIndex = 1, int pageSize = 20);
        #endregion
    }
}
