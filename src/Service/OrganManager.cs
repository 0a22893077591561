/*
 * Creates, updates and queries classes, children and organisations through one injected unit of
 * work over OrganDbContext. Writes map incoming DTOs to new entities and hand them to the context
 * or a repository, then save. Reads either project through the repository or run LINQ over the
 * context, where children are left-joined to their classes for the display name. Paged reads take
 * a 1-based page index and pass it on 0-based. Predicates are put together with LinqKit, so
 * optional filters are added only when their arguments are set.
 */
using LinqKit;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using DRALAVAN.Lib.Data;
using DRALAVAN.Lib.Data.Consts;
using DRALAVAN.Lib.Data.DbUtility;
using DRALAVAN.Lib.Data.PagedList;
using DRALAVAN.Lib.Data.UnitOfWork;
using DRALAVAN.Lib.Identity.Organ.Data;
using DRALAVAN.Lib.Identity.Organ.Entity;
using DRALAVAN.Lib.Identity.Organ.Service.Models;

namespace DRALAVAN.Lib.Identity.Organ.Service
{
	/// <summary>
	/// Every operation goes through the single unit of work held in _db, so pending changes from
	/// different calls share one context until a save runs.
	/// </summary>
	public class OrganManager : IOrganManager
	{
		/// <summary>
		/// Supplies both repository access and SaveChangesAsync, and backs the Context property
		/// used for the direct set queries.
		/// </summary>
		private readonly IUnitOfWork<OrganDbContext> _db;
		public OrganManager( IUnitOfWork<OrganDbContext> unitOfWork )
		{
			_db = unitOfWork;
		}

		/// <summary>
		/// Raw context for queries that need joins or AddAsync on a set, which the repository calls
		/// here do not cover.
		/// </summary>
		public OrganDbContext Context => _db.DbContext;

		#region 班级


		/// <summary>
		/// 创建班级
		/// </summary>
		/// <param name="list"></param>
		/// <returns></returns>
		public async Task AddOrganClass( params AddClassDto[] list )
		{
			// Forwards the params array to the range method, so an empty call saves nothing.
			await AddOrganClassRange(list);
		}
		/// <summary>
		/// 创建班级
		/// </summary>
		/// <param name="list"></param>
		/// <returns></returns>
		public async Task AddOrganClassRange(
			IEnumerable<AddClassDto> list )
		{
			// On an empty sequence nothing is added and SaveChangesAsync is not called.
			if(list.Count() > 0)
			{
				OrganClass c;
				foreach(AddClassDto item in list)
				{
					c = MapOrganClass(item);
					await Context.OrganClasses.AddAsync(c);
				}
				// One save covers every class added in the loop above.
				await _db.SaveChangesAsync();
			}
		}

		private OrganClass MapOrganClass( AddClassDto model )
		{
			// A missing ShowClassAgeStr becomes true; new classes always start Enabled, with
			// created and updated times set to the same current UTC moment.
			OrganClass c = new OrganClass
			{
				OrganId = model.OrganId,
				InitYear = model.InitYear,
				InitMonth = model.InitMonth,
				InitAgeRange = model.InitAgeRange,
				ClassNumber = model.ClassNumber,
				ShowClassAgeStr = model.ShowClassAgeStr.GetValueOrDefault(true),
				ClassNamePrefix = model.ClassNamePrefix,
				ClassNameSequence = model.ClassNameSequence,
				CustomClassName = model.CustomClassName,
				Status = ClassStatus.Enabled,
				CreatedUTCTime = DateTime.UtcNow,
				UpdatedUTCTime = DateTime.UtcNow
			};
			return c;
		}

		#endregion   // 班级


		#region    儿童


		/// <summary>
		/// 创建儿童
		/// </summary>
		/// <param name="list"></param>
		/// <returns></returns>
		public async Task AddChild( params AddChildDto[] list )
		{
			await AddChildRange(list);
		}
		/// <summary>
		/// 创建儿童
		/// </summary>
		/// <param name="list"></param>
		/// <returns></returns>
		/// <exception cref="ArgumentException"></exception>
		public async Task AddChildRange( IEnumerable<AddChildDto> list )
		{
			if(list.Count() > 0)
			{
				//  check classId are checked.
				IEnumerable<long> classIds = list.Select(x => x.ClassId).Distinct();
				// Checks that all referenced classes exist before anything is added. Distinct
				// keeps repeats from skewing the count: ClassIds 5, 5 and 7 give {5, 7}, so 2
				// classes are expected, and if only class 5 exists the count is 1 and the call
				// throws.
				if(( await Context.OrganClasses.CountAsync(x => classIds.Contains(x.Id)) ) != classIds.Count())
				{
					throw new ArgumentException("班级信息不存在");
				}

				OrganChild c;
				foreach(AddChildDto item in list)
				{
					c = MapOrganChild(item);
					await Context.OrganChildren.AddAsync(c);
				}
				// Runs only after the class check has passed, so a failed check leaves no children
				// pending from this call.
				await _db.SaveChangesAsync();
			}
		}


		private OrganChild MapOrganChild( AddChildDto model )
		{
			OrganChild c = new OrganChild
			{
				ClassId = model.ClassId,
				Gender = model.Gender,
				Name = model.Name,
				NickName = model.NickName,
				OtherName = model.OtherName,
				BirthDate = model.BirthDate,
				Avatar = model.Avatar,

				DistrictCode = model.DistrictCode,
				Address = model.Address,
				Phone = model.Phone,
				EmergencyPhone = model.EmergencyPhone,

				Father = model.Father,
				FatherJob = model.FatherJob,
				FatherPhone = model.FatherPhone,
				FatherWorkplace = model.FatherWorkplace,

				Mother = model.Mother,
				MotherJob = model.MotherJob,
				MotherPhone = model.MotherPhone,
				MotherWorkplace = model.MotherWorkplace,

				Status = ChildStatus.Enabled,
				CreatedUTCTime = DateTime.UtcNow,
				UpdatedUTCTime = DateTime.UtcNow
			};
			return c;
		}
		
		/// <summary>
		/// 修改儿童基本状态
		/// </summary>
		/// <param name="model"></param>
		/// <returns></returns>
		public async Task ChangeChildStatus( ChangeChildStatusDto model )
		{
			// Builds a stub holding only the key and the changed values instead of loading the
			// child, so no read happens before the update.
			var child = new OrganChild
			{
				Id = model.Id,
				Status = model.Status,
				UpdatedUTCTime = DateTime.UtcNow
			};

			// Only Status and UpdatedUTCTime are named as the properties to update, so the other
			// stub fields, which are still at their defaults, are not among them.
			_db.GetRepository<OrganChild>(false).Update(child, "Status", "UpdatedUTCTime");

			// With ApplyChanges false this method does not save, and the caller must call
			// SaveChangesAsync on the same unit of work later.
			if(model.ApplyChanges)
			{
				await _db.SaveChangesAsync();
			}
		}

		public async Task ChangeChildrenStatus(ChangeChildrenStatusDto model)
		{
			// One stub per id, all with the same status and a timestamp taken per item; they are
			// all registered before the single optional save below.
			foreach(Guid id in model.Ids)
			{
				var child = new OrganChild
				{
                    Id = id,
					Status = model.Status,
					UpdatedUTCTime = DateTime.UtcNow
				};
                _db.GetRepository<OrganChild>(false).Update(child, "Status", "UpdatedUTCTime");
			}

			// As in ChangeChildStatus, leaving ApplyChanges false leaves saving to the caller.
			if(model.ApplyChanges)
			{
				await _db.SaveChangesAsync();
			}
		}


		/// <summary>
		/// 查询班级儿童详情
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public async Task<ChildBaseDto?> GetChildDetail(Guid id)
		{
			// Filters to the one child first, so the join below touches at most the matching row.
			IQueryable<OrganChild> children = Context.Set<OrganChild>().Where(x => x.Id == id).AsNoTracking();
			// The GroupJoin followed by SelectMany with DefaultIfEmpty is a left join. A child
			// whose ClassId matches no class is still returned, with a null ClassName.
			IQueryable<OrganClass> classes = Context.Set<OrganClass>().AsNoTracking();

			//	联合查询
			var query = children.GroupJoin(classes, child => child.ClassId, cls => cls.Id, (child, classGroup) => new { child, classGroup })
				.SelectMany(h => h.classGroup.DefaultIfEmpty(), (h, cls) => new { h.child, classInfo = cls })
				.Select(x => new ChildBaseDto
				{
					//  基础
					Id = x.child.Id,
					Name = x.child.Name,
					NickName = x.child.NickName,
					
					ClassId = x.child.ClassId,
					ClassName = x.classInfo.ClassDisplayName,
					Gender = x.child.Gender,
					BirthDate = x.child.BirthDate,
					Avatar = x.child.Avatar,
					Status = x.child.Status
				});

			// Returns null when no child has this id.
			ChildBaseDto? result = await query.FirstOrDefaultAsync();
			return result;
		}

		/// <summary>
		/// 查询机构班级的儿童
		/// </summary>
		/// <param name="classId"></param>
		/// <param name="keyword"></param>
		/// <param name="enabledOnly"></param>
		/// <param name="pageIndex"></param>
		/// <param name="pageSize"></param>
		/// <returns></returns>
		public async Task<IPagedList<ChildBaseDto>> GetPagedChildByClass(
			long classId,
			string? keyword,
			bool enabledOnly = true,
			int pageIndex = 1,
            int pageSize = 5000 )
		{
			// The starter begins as true, so with no conditions added it matches every child; each
			// And call narrows the starter itself, which is why the return values are not kept.
			ExpressionStarter<OrganChild> predicate = PredicateBuilder.New<OrganChild>(true);
			if(enabledOnly)
			{
				predicate.And(x => x.Status == ChildStatus.Enabled);
			}
			predicate.And(x => x.ClassId == classId);
			if(!string.IsNullOrEmpty(keyword))
			{
				// The keyword is wrapped in % for a contains match on Name or NickName; any % or _
				// the keyword already holds also act as LIKE wildcards.
				predicate.And(x => EF.Functions.Like(x.Name, $"%{keyword}%") || EF.Functions.Like(x.NickName, $"%{keyword}%"));
			}

			IQueryable<OrganChild> children = Context.Set<OrganChild>().Where(predicate).AsNoTracking();
			// Narrowing the class side to the same id keeps the join small, since the predicate
			// already limits children to this class.
			IQueryable<OrganClass> classes = Context.Set<OrganClass>().Where(x => x.Id == classId).AsNoTracking();

			//	联合查询
			var query = children.GroupJoin(classes, child => child.ClassId, cls => cls.Id, (child, classGroup) => new { child, classGroup })
				.SelectMany(h => h.classGroup.DefaultIfEmpty(), (h, cls) => new { h.child, classInfo = cls })
				.OrderByDescending(x => x.child.CreatedUTCTime)
				.Select(x => new ChildBaseDto
				{
					//  基础
					Id = x.child.Id,
					Name = x.child.Name,
					NickName = x.child.NickName,

					ClassId = x.child.ClassId,
					ClassName = x.classInfo.ClassDisplayName,
					Gender = x.child.Gender,
					BirthDate = x.child.BirthDate,
					Avatar = x.child.Avatar,
					Status = x.child.Status
				});

			// Callers pass a 1-based page that is turned into a 0-based index here: pageIndex 1
			// asks for index 0. The default pageSize of 5000 returns large classes in one page.
			IPagedList<ChildBaseDto> result = await query.ToPagedListAsync(pageIndex - 1, pageSize);
			return result;
		}

		/// <summary>
		/// 查询机构班级的儿童
		/// </summary>
		/// <param name="organId"></param>
		/// <param name="keyword"></param>
		/// <param name="enabledOnly"></param>
		/// <param name="pageIndex"></param>
		/// <param name="pageSize"></param>
		/// <returns></returns>
		public async Task<IPagedList<ChildBaseDto>> GetPagedChildByOrgan(
			int organId,
			string? keyword,
			bool enabledOnly = true,
			int pageIndex = 1,
            int pageSize = 5000 )
		{
			// Kept as an unexecuted query, so the Any below becomes a subquery in the same SQL
			// rather than a separate round trip.
			var classes = Context.Set<OrganClass>().AsNoTracking().Where(x => x.OrganId == organId);

			ExpressionStarter<OrganChild> predicate = PredicateBuilder.New<OrganChild>(true);
			if(enabledOnly)
			{
				predicate.And(x => x.Status == ChildStatus.Enabled);
			}
			// Limits children to those whose class belongs to the organisation, which the class
			// filter in the left join alone would not do.
			predicate.And(x => classes.Any(c => c.Id == x.ClassId));
			if(!string.IsNullOrEmpty(keyword))
			{
				predicate.And(x => EF.Functions.Like(x.Name, $"%{keyword}%") || EF.Functions.Like(x.NickName, $"%{keyword}%"));
			}

			IQueryable<OrganChild> children = Context.Set<OrganChild>().Where(predicate).AsNoTracking();
			// Every child left by the predicate has a class in this set, so in practice the left
			// join always finds a match here.
			IQueryable<OrganClass> organClasses = Context.Set<OrganClass>().Where(x => x.OrganId == organId).AsNoTracking();

			//	联合查询
			var query = children.GroupJoin(organClasses, child => child.ClassId, cls => cls.Id, (child, classGroup) => new { child, classGroup })
				.SelectMany(h => h.classGroup.DefaultIfEmpty(), (h, cls) => new { h.child, classInfo = cls })
				.OrderByDescending(x => x.child.CreatedUTCTime)
				.Select(x => new ChildBaseDto
				{
					//  基础
					Id = x.child.Id,
					Name = x.child.Name,
					NickName = x.child.NickName,

					ClassId = x.child.ClassId,
					ClassName = x.classInfo.ClassDisplayName,
					Gender = x.child.Gender,
					BirthDate = x.child.BirthDate,
					Avatar = x.child.Avatar,
					Status = x.child.Status
				});

			IPagedList<ChildBaseDto> result = await query.ToPagedListAsync(pageIndex - 1, pageSize);
			return result;
		}



		public async Task<IEnumerable<ChildBaseDto>> GetChildren(Expression<Func<OrganChild, bool>>? filter = null)
		{
			// With a null filter the predicate stays true and every child in the table is
			// returned.
			ExpressionStarter<OrganChild> predicate = PredicateBuilder.New<OrganChild>(true);
			if (filter != null)
			{
				predicate.And(filter);
			}

			// The class side is unfiltered, so any child's class name can be found whatever the
			// caller's filter.
			IQueryable<OrganChild> children = Context.Set<OrganChild>().Where(predicate).AsNoTracking();
            IQueryable<OrganClass> classes = Context.Set<OrganClass>().AsNoTracking();

			//	联合查询
			var query = children.GroupJoin(classes, child => child.ClassId, cls => cls.Id, (child, classGroup) => new { child, classGroup })
				.SelectMany(h => h.classGroup.DefaultIfEmpty(), (h, cls) => new { h.child, classInfo = cls })
				.OrderByDescending(x => x.child.CreatedUTCTime)
				.Select(x => new ChildBaseDto
				{
					//  基础
					Id = x.child.Id,
					Name = x.child.Name,
					NickName = x.child.NickName,

					ClassId = x.child.ClassId,
					ClassName = x.classInfo.ClassDisplayName,
					Gender = x.child.Gender,
					BirthDate = x.child.BirthDate,
					Avatar = x.child.Avatar,
					Status = x.child.Status
				});

			// The full result is loaded in one list with no paging, newest children first.
			var result = await query.ToListAsync();
			return result;
		}

		#endregion   // 儿童




		/// <summary>
		/// 查询班级
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public async Task<OrganClassDto> GetClassDetail( long id )
		{
			// Projects inside the query so only the listed columns are read; the filter picks the
			// class by its key.
			return await _db.GetRepository<OrganClass>(false).GetFirstOrDefaultAsync<OrganClassDto>(
				x => new OrganClassDto
				{
					Id = x.Id, //  班级编号
					ClassDisplayName = x.ClassDisplayName,  //  班级名称
					InternalClassName = x.InternalClassName, //  班级 内部名称
					InitYear = x.InitYear, //  建班-年  年份
					InitMonth = x.InitMonth, //  建班-月 月
					OrganId = x.OrganId, // 机构编号
					InitAgeRange = x.InitAgeRange, //  班级初始化年龄范围
					CurrentAgeRange = x.CurrentAgeRange, // 班级当前年龄范围
					ShowClassAgeStr = x.ShowClassAgeStr, // 班级是否显示年龄范围
					ClassNumber = x.ClassNumber,// 班级初始化批次: 阿拉伯数字
					ClassNamePrefix = x.ClassNamePrefix, // 内部班级名称的文字前缀
					ClassNameSequence = x.ClassNameSequence,// 班级初始化编号name
					CustomClassName = x.CustomClassName, // 自定义班级名称
				},
				filter: x => x.Id == id);
		}
		/// <summary>
		/// 查询班级（分页）
		/// </summary>
		/// <param name="predicate"></param>
		/// <param name="pageIndex"></param>
		/// <param name="pageSize"></param>
		/// <returns></returns>
		public async Task<IPagedList<OrganClassDto>> GetPagedClass(
			Expression<Func<OrganClass, bool>> predicate,
			int pageIndex = 1,
			int pageSize = 15 )
		{
			// Results are always newest first by CreatedUTCTime, whatever sort value the
			// repository passes, and the 1-based pageIndex becomes a 0-based one.
			return await _db.GetRepository<OrganClass>(false).GetPagedListAsync<OrganClassDto>(
				x =>
					new OrganClassDto
					{
						Id = x.Id,
						ClassDisplayName = x.ClassDisplayName,
						InternalClassName = x.InternalClassName,
						InitYear = x.InitYear,
						InitMonth = x.InitMonth,
						OrganId = x.OrganId,
						InitAgeRange = x.InitAgeRange,
						CurrentAgeRange = x.CurrentAgeRange,
						ShowClassAgeStr = x.ShowClassAgeStr,
						ClassNumber = x.ClassNumber,
						ClassNamePrefix = x.ClassNamePrefix,
						ClassNameSequence = x.ClassNameSequence,
						CustomClassName = x.CustomClassName,
						Status = x.Status
					},
				filter: predicate,
				orderBy: (query, sort) => query.OrderByDescending(x => x.CreatedUTCTime),
				pageIndex: pageIndex - 1,
				pageSize: pageSize);
		}
		/// <summary>
		/// 查询机构班级列表
		/// </summary>
		/// <param name="organId"></param>
		/// <param name="enabledOnly"></param>
		/// <param name="pageIndex"></param>
		/// <param name="pageSize"></param>
		/// <returns></returns>
		public async Task<IPagedList<OrganClassDto>> GetPagedClass( int organId, int initYear = 0, int pageIndex = 1, int pageSize = 15, bool enabledOnly = true )
		{
			//  query
			ExpressionStarter<OrganClass> predicate = PredicateBuilder.New<OrganClass>(true);
			// By default only enabled classes are listed; with enabledOnly false, classes of every
			// status come back.
			if(enabledOnly)
			{
				predicate.And(x => x.Status == ClassStatus.Enabled);
			}
			predicate.And(x => x.OrganId == organId);
			// An initYear of zero or less means no year filter: initYear 0 lists all years, 2
			// lists only classes started in year 2.
			if(initYear > 0)
			{
				predicate.And(x => x.InitYear == initYear);
			}
			return await GetPagedClass(predicate, pageIndex, pageSize);
		}
		/// <summary>
		/// 按权限查询机构班级列表
		/// </summary>
		/// <param name="ids"></param>
		/// <param name="enabledOnly"></param>
		/// <param name="pageIndex"></param>
		/// <param name="pageSize"></param>
		/// <returns></returns>
		public async Task<IPagedList<OrganClassDto>> GetPagedClassByIds( IEnumerable<long> ids, int initYear = 0, int pageIndex = 1, int pageSize = 15, bool enabledOnly = true )
		{
			//  query
			ExpressionStarter<OrganClass> predicate = PredicateBuilder.New<OrganClass>(true);
			if(enabledOnly)
			{
				predicate.And(x => x.Status == ClassStatus.Enabled);
			}
			// The id list becomes an IN condition in SQL; an empty list matches no class.
			predicate.And(x => ids.Contains(x.Id));
			if(initYear > 0)
			{
				predicate.And(x => x.InitYear == initYear);
			}
			return await GetPagedClass(predicate, pageIndex, pageSize);
		}

		/// <summary>
		/// 修改班级
		/// </summary>
		/// <param name="model"></param>
		/// <returns></returns>
		public async Task UpdateOrganClass(
			UpdateOrganClassDto model,
			params Expression<Func<OrganClass, object>>[] properties  )
		{
			// The stub carries every field of the DTO, but only the listed properties plus
			// UpdatedUTCTime are passed on for update.
			OrganClass c = MapOrganClass(model);
			// UpdatedUTCTime is appended every time, even if the caller already named it.
			properties = properties.Append(x=>x.UpdatedUTCTime).ToArray();
			_db.GetRepository<OrganClass>(false).Update(c, properties);
			await _db.SaveChangesAsync();
		}
		public async Task UpdateOrganClass(
			UpdateOrganClassDto model,
			params string[] properties  )
		{
			// Same stub as the expression overload; here the property list is given by name.
			OrganClass c = MapOrganClass(model);
			//  最小属性
			if(!properties.Any(x=>x.Equals(nameof(OrganClass.UpdatedUTCTime), StringComparison.InvariantCultureIgnoreCase)))
			{
				// Added only when no name equals UpdatedUTCTime ignoring case: ["ClassNumber"]
				// becomes ["ClassNumber", "UpdatedUTCTime"], while ["updatedutctime"] stays as
				// given.
				properties = properties.Append(nameof(OrganClass.UpdatedUTCTime)).ToArray();
			}
			_db.GetRepository<OrganClass>(false).Update(c, properties);
			await _db.SaveChangesAsync();
		}
		/// <summary>
		/// OrganId, CreatedUTCTime and the display names are not set on this stub, so they should
		/// not be among the properties passed for update.
		/// </summary>
		private OrganClass MapOrganClass( UpdateOrganClassDto model )
		{
			OrganClass c = new OrganClass
			{
				Id = model.Id,
				ClassNumber = model.ClassNumber,
				ClassNamePrefix = model.ClassNamePrefix,
				ClassNameSequence = model.ClassNameSequence,
				InitAgeRange = model.InitAgeRange,
				InitYear = model.InitYear,
				InitMonth = model.InitMonth,
				CustomClassName = model.CustomClassName,
				ShowClassAgeStr = model.ShowClassAgeStr,
				Status = model.Status,
				UpdatedUTCTime = DateTime.UtcNow
			};
			return c;
		}

		/// <summary>
		/// 修改班级的状态
		/// </summary>
		/// <param name="model"></param>
		/// <returns></returns>
		public async Task ChangeClassStatus( ChangeClassStatusDto model )
		{
			// Key-and-status stub like ChangeChildStatus, but this method always saves at once.
			OrganClass c = new OrganClass
			{
				Id = model.Id,
				Status = model.Status,
				UpdatedUTCTime = DateTime.UtcNow
			};
			_db.GetRepository<OrganClass>(false).Update(c, "Status", "UpdatedUTCTime");
			// Unlike the child status methods, there is no ApplyChanges switch here.
			await _db.SaveChangesAsync();
		}

		/// <summary>
		/// 修改儿童信息
		/// </summary>
		/// <param name="model"></param>
		/// <returns></returns>
		public async Task UpdateOrganChild( 
			UpdateOrganChildDto model,
			params Expression<Func<OrganChild, object>>[] properties )
		{
			OrganChild c = MapOrganChild(model);
			// UpdatedUTCTime is appended without checking, matching the class update overload.
			properties = properties.Append(x=>x.UpdatedUTCTime).ToArray();
			_db.GetRepository<OrganChild>(false).Update(c, properties);
			await _db.SaveChangesAsync();
		}

		public async Task UpdateOrganChild( 
			UpdateOrganChildDto model,
			params string[] properties )
		{
			// nameof on the OrganClass property gives the text UpdatedUTCTime, which is also the
			// OrganChild property written by the stub.
			OrganChild c = MapOrganChild(model);
			//  最小属性
			if(!properties.Any(x=>x.Equals(nameof(OrganClass.UpdatedUTCTime), StringComparison.InvariantCultureIgnoreCase)))
			{
				// Same case-insensitive rule as the class overload: the timestamp name is added
				// only when missing.
				properties = properties.Append(nameof(OrganClass.UpdatedUTCTime)).ToArray();
			}
			_db.GetRepository<OrganChild>(false).Update(c, properties);
			await _db.SaveChangesAsync();
		}

		private OrganChild MapOrganChild( UpdateOrganChildDto model )
		{
			// Only the key, class, profile fields and UpdatedUTCTime are set; contact and parent
			// fields stay at their defaults on this stub.
			OrganChild c = new OrganChild
			{
				Id = model.Id,
				ClassId = model.ClassId,
				Gender = model.Gender,
				Name = model.Name,
				NickName = model.NickName,
				OtherName = model.OtherName,
				BirthDate = model.BirthDate,
				Avatar = model.Avatar,
				UpdatedUTCTime = DateTime.UtcNow
			};
			return c;
		}

		#region  机构




		/// <summary>
		/// 查询机构信息
		/// </summary>
		/// <param name="userName"></param>
		/// <returns></returns>
		public async Task<OrganBaseDto?> GetOrganSummaryByOrganUserName( string userName )
		{
			// Only organisations with Status 1 are found; the stored BusinessType and
			// CooperationType integers are cast straight to their enums, and null comes back when
			// nothing matches.
			var data= await _db.GetRepository< OrganInfo >(false).GetFirstOrDefaultAsync(
				selector: x=>
				new OrganBaseDto
				{
					Id = x.Id, 
					Name = x.Name,
					UserName = x.UserName,
					BusinessType = (OrganBusinessType) ( x.BusinessType ), 
					CooperationType = (OrganCooperationType) ( x.CooperationType )
				},
				filter: x => x.UserName == userName && x.Status == 1
				);
			return data;
		}

		/// <summary>
		/// 查询机构信息
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public async Task<OrganBaseDto?> GetOrganSummaryById( int id )
		{
			// Same projection and Status 1 rule as the lookup by user name, keyed on Id instead.
			var data= await _db.GetRepository< OrganInfo >(false).GetFirstOrDefaultAsync(
				selector: x=>
				new OrganBaseDto
				{
					Id = x.Id, 
					Name = x.Name,
					UserName = x.UserName,
					BusinessType = (OrganBusinessType) ( x.BusinessType ), 
					CooperationType = (OrganCooperationType) ( x.CooperationType )
				},
				filter: x => x.Id == id && x.Status == 1
				);
			return data;
		}

		/// <summary>
		/// 查询机构信息
		/// </summary>
		/// <param name="keyword"></param>
		/// <param name="pageIndex"></param>
		/// <param name="pageSize"></param>
		/// <returns></returns>
		public async Task<IPagedList<OrganBaseDto>> GetPagedOrganSummary(
			string keyword,
			int pageIndex = 1,
			int pageSize = 20 )
		{
			// Starts from the Status 1 condition; LinqKit's And on a plain expression returns a
			// new expression, so each result is assigned back.
			Expression<Func< OrganInfo , bool> > predicate = x=>x.Status == 1;
			if(!string.IsNullOrEmpty(keyword))
			{
				// Contains-style match on Name or UserName; an empty or null keyword adds nothing.
				predicate = predicate.And(x => EF.Functions.Like(x.Name, $"%{keyword}%") || EF.Functions.Like(x.UserName, $"%{keyword}%"));
			}
			var repository = _db.GetRepository< OrganInfo >(false);
			// Pages are ordered by Name, and the 1-based pageIndex is turned into a 0-based one.
			var data = await repository.GetPagedListAsync(
				selector: x =>
				new OrganBaseDto
				{
					Id = x.Id,
					Name = x.Name,
					UserName = x.UserName,
					BusinessType = (OrganBusinessType) ( x.BusinessType ), 
					CooperationType = (OrganCooperationType) ( x.CooperationType )
				},
				filter: predicate,
				orderBy: (source, sort) => source.OrderBy(x => x.Name),
				pageIndex: pageIndex - 1,
				pageSize: pageSize
			);
			return data;
		}

		/// <summary>
		/// 查询机构信息
		/// </summary>
		/// <param name="filter"></param>
		/// <param name="biz"></param>
		/// <param name="coop"></param>
		/// <param name="keyword"></param>
		/// <param name="pageIndex"></param>
		/// <param name="pageSize"></param>
		/// <returns></returns>
		public async Task<IPagedList<OrganBaseDto>> GetPagedFilterdOrganSummary(
			string keyword,
			List<int>? filter = null,
			int? biz = default,
			int? coop = default,
			int pageIndex = 1,
			int pageSize = 20 )
		{
			Expression<Func<OrganInfo, bool>> predicate = x => x.Status == 1;
			if(!string.IsNullOrEmpty(keyword))
			{
				predicate = predicate.And(x => EF.Functions.Like(x.Name, $"%{keyword}%") || EF.Functions.Like(x.UserName, $"%{keyword}%"));
			}
			if(biz.HasValue)
			{
				// Compares the stored value to the nullable argument, which is set at this point
				// because of the HasValue check.
				predicate = predicate.And(x => x.BusinessType == biz);
			}
			if(coop.HasValue)
			{
				predicate = predicate.And(x => x.CooperationType == coop);
			}
			if(filter != null)
			{
				// A null list adds no id filter, while an empty list matches no organisation at
				// all.
				predicate = predicate.And(x => filter.Contains(x.Id));
			}
			var repository = _db.GetRepository< OrganInfo >(false);
			// Same projection, ordering and page conversion as GetPagedOrganSummary, applied to
			// the combined filters.
			var data = await repository.GetPagedListAsync(
				selector: x =>
				new OrganBaseDto
				{
					Id = x.Id,
					Name = x.Name,
					UserName = x.UserName,
					BusinessType = (OrganBusinessType) ( x.BusinessType ), 
					CooperationType = (OrganCooperationType) ( x.CooperationType )
				},
				filter: predicate,
				orderBy: (source, sort) => source.OrderBy(x => x.Name),
				pageIndex: pageIndex - 1,
				pageSize: pageSize
			);
			return data;
		}
		#endregion ///  机构





	}
}
