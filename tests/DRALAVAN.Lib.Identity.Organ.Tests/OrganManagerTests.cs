/*
 * All tests of the class share one host and one database, made once through OrganManagerFixture.
 * Each database test works under its own organisation id, 901 to 907, so their rows never meet in
 * one another's queries. Every manager call goes through the host's Call in a fresh scope, so a
 * read sees only what was saved, not entities tracked by an earlier call. The last three tests
 * build models in memory and need no database.
 */
using DRALAVAN.Lib.Identity.Organ.Entity;
using DRALAVAN.Lib.Identity.Organ.Service;
using DRALAVAN.Lib.Identity.Organ.Service.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace DRALAVAN.Lib.Identity.Organ.Tests;

public class OrganManagerFixture : OrganHost
{
    /// <summary>
    /// The database name shared by every test in the class. The host drops it on dispose.
    /// </summary>
    public OrganManagerFixture() : base("organ_manager")
    {
    }
}

/// <summary>
/// Classes, children and organisations through IOrganManager, each call in a request scope of its own.
/// </summary>
public class OrganManagerTests : IClassFixture<OrganManagerFixture>
{
    private readonly OrganManagerFixture _host;

    public OrganManagerTests(OrganManagerFixture host)
    {
        _host = host;
    }

    private Task<T> Call<T>(Func<IOrganManager, Task<T>> call) => _host.Call(call);

    private Task Call(Func<IOrganManager, Task> call) => _host.Call(call);

    /// <summary>
    /// An initYear of 0 means the current year. The id is then found by organisation and class
    /// number, so a number may be used only once per organisation or Single throws.
    /// </summary>
    private async Task<long> AddClass(int organId, string number = "一", int initYear = 0)
    {
        await Call(m => m.AddOrganClass(new AddClassDto
        {
            OrganId = organId, ClassNumber = number, InitYear = initYear == 0 ? DateTime.Now.Year : initYear,
        }));
        return (await Call(m => m.GetPagedClass(x => x.OrganId == organId && x.ClassNumber == number))).Items.Single().Id;
    }

    private static AddChildDto Child(long classId, string name, string nickName = null)
        => new() { ClassId = classId, Name = name, NickName = nickName, BirthDate = DateTime.Today.AddYears(-3).AddMonths(-2) };

    [Fact]
    public async Task Classes_are_added_and_read_by_organisation_ids_and_predicate()
    {
        await Call(m => m.AddOrganClass(new AddClassDto { OrganId = 901, ClassNumber = "一", InitMonth = 3, InitAgeRange = OrganClassLevel.Junior }));
        await Call(m => m.AddOrganClassRange(new[]
        {
            new AddClassDto { OrganId = 901, ClassNumber = "二", ClassNamePrefix = "阳光" },
            new AddClassDto { OrganId = 901, CustomClassName = "果果班" },
        }));

        var classes = await Call(m => m.GetPagedClass(901));
        Assert.Equal(3, classes.TotalCount);
        // A class with no InitAgeRange is shown at the 中 grade. The prefix goes in front of the
        // grade, and a custom name replaces the whole display name.
        Assert.Equal(new[] { "小一班", "阳光中二班", "果果班" }.OrderBy(x => x), classes.Items.Select(x => x.ClassDisplayName).OrderBy(x => x));
        var first = classes.Items.Single(x => x.ClassNumber == "一");
        var detail = await Call(m => m.GetClassDetail(first.Id));
        // No start year is given, yet the grade is still Junior, so the class has not moved up.
        Assert.Equal(("小一班", 3, OrganClassLevel.Junior), (detail.ClassDisplayName, detail.InitMonth, detail.CurrentAgeRange));
        Assert.Equal("3-4", detail.CurrentAgeRangeString);

        // The ids of the two classes other than 一, so two rows come back.
        var byIds = await Call(m => m.GetPagedClassByIds(classes.Items.Where(x => x.ClassNumber != "一").Select(x => x.Id).ToList()));
        Assert.Equal(2, byIds.TotalCount);
        var byPredicate = await Call(m => m.GetPagedClass(x => x.OrganId == 901 && x.ClassNamePrefix == "阳光"));
        Assert.Equal("二", byPredicate.Items.Single().ClassNumber);
    }

    [Fact]
    public async Task Class_lists_filter_on_start_year_and_enabled_state()
    {
        var thisYear = await AddClass(902, "一");
        var lastYear = await AddClass(902, "二", DateTime.Now.Year - 1);
        // Status 0 disables the class that started last year.
        await Call(m => m.ChangeClassStatus(new ChangeClassStatusDto(lastYear, 0)));

        // The default listing is enabled-only, so only this year's class shows. The next line
        // lifts that filter and finds both classes.
        Assert.Equal(new[] { thisYear }, (await Call(m => m.GetPagedClass(902))).Items.Select(x => x.Id));
        Assert.Equal(2, (await Call(m => m.GetPagedClass(902, enabledOnly: false))).TotalCount);
        // The second argument filters on start year. Last year together with enabledOnly false
        // finds just the disabled class.
        Assert.Equal(new[] { lastYear }, (await Call(m => m.GetPagedClass(902, DateTime.Now.Year - 1, enabledOnly: false))).Items.Select(x => x.Id));
        // The list by ids also leaves out disabled classes.
        Assert.Empty((await Call(m => m.GetPagedClassByIds(new[] { lastYear }))).Items);
    }

    [Fact]
    public async Task A_class_is_updated_by_expressions_or_names_and_stays_enabled()
    {
        var id = await AddClass(903, "一");
        // Only the property named by the expression is written. The dto's CustomClassName never
        // reaches the row, which keeps its empty value.
        await Call(m => m.UpdateOrganClass(new UpdateOrganClassDto { Id = id, ClassNumber = "三", CustomClassName = "not written" },
            x => x.ClassNumber));
        var detail = await Call(m => m.GetClassDetail(id));
        Assert.Equal(("三", ""), (detail.ClassNumber, detail.CustomClassName));

        // Status is named here, but the class is still Enabled afterwards, as the assertion below
        // requires.
        await Call(m => m.UpdateOrganClass(new UpdateOrganClassDto { Id = id, CustomClassName = "彩虹班" }, "CustomClassName", "Status"));
        var listed = (await Call(m => m.GetPagedClass(903))).Items.Single();
        Assert.Equal(("彩虹班", "三", ClassStatus.Enabled), (listed.ClassDisplayName, listed.ClassNumber, listed.Status));
    }

    [Fact]
    public async Task Children_are_added_and_listed_with_class_name_age_and_keyword()
    {
        var classId = await AddClass(904, "一");
        var otherClass = await AddClass(904, "二");
        await Call(m => m.AddChild(Child(classId, "王小明", "明明")));
        // None of these classes has an age range, so both show at the 中 grade. The nick name of
        // the third child matches the first child's name.
        await Call(m => m.AddChildRange(new[] { Child(classId, "李华"), Child(otherClass, "张三", "小明") }));

        var inClass = await Call(m => m.GetPagedChildByClass(classId, null));
        Assert.Equal(new[] { "李华", "王小明" }, inClass.Items.Select(x => x.Name).OrderBy(x => x));
        Assert.All(inClass.Items, x => Assert.Equal("中一班", x.ClassName));

        var detail = await Call(m => m.GetChildDetail(inClass.Items.Single(x => x.Name == "王小明").Id));
        Assert.Equal(("明明", "中一班", "3岁2个月", 38), (detail.NickName, detail.ClassName, detail.AgeString, detail.AgeInMonth));

        // The keyword matches the name or the nick name.
        var byKeyword = await Call(m => m.GetPagedChildByOrgan(904, "小明"));
        // The keyword finds the first child by name and the third by nick name, and these two sit
        // in different classes.
        Assert.Equal(new HashSet<string> { "中一班", "中二班" }, byKeyword.Items.Select(x => x.ClassName).ToHashSet());
        Assert.Equal(3, (await Call(m => m.GetPagedChildByOrgan(904, null))).TotalCount);

        // The predicate form returns a plain list rather than a page.
        var all = await Call(m => m.GetChildren(x => x.ClassId == otherClass));
        Assert.Equal("张三", all.Single().Name);
    }

    [Fact]
    public async Task Children_are_refused_and_nothing_saved_when_a_class_does_not_exist()
    {
        var classId = await AddClass(905);
        // One valid child and one for class -1 go in together. The whole call fails with
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => Call(m => m.AddChild(Child(classId, "甲"), Child(-1, "乙"))));
        // The valid child was not saved either, so the add is all or nothing.
        Assert.Empty(await Call(m => m.GetChildren(x => x.ClassId == classId)));
    }

    [Fact]
    public async Task Child_status_is_saved_now_or_left_to_the_callers_save()
    {
        var classId = await AddClass(906);
        await Call(m => m.AddChildRange(new[] { Child(classId, "甲"), Child(classId, "乙"), Child(classId, "丙") }));
        var ids = (await Call(m => m.GetChildren(x => x.ClassId == classId))).ToDictionary(x => x.Name, x => x.Id);

        await Call(m => m.ChangeChildStatus(new ChangeChildStatusDto { Id = ids["甲"], Status = 0 }));
        // One of the three children is disabled, so the enabled-only listing drops from 3 to 2.
        Assert.Equal(2, (await Call(m => m.GetPagedChildByClass(classId, null))).TotalCount);

        // The manager is kept in one scope so its context holds the unsaved changes. ApplyChanges
        // false leaves the write to the later SaveChangesAsync.
        using (var scope = _host.Scope())
        {
            var manager = scope.ServiceProvider.GetRequiredService<IOrganManager>();
            await manager.ChangeChildrenStatus(new ChangeChildrenStatusDto { Ids = { ids["乙"], ids["丙"] }, Status = 0, ApplyChanges = false });
            // Call reads through another scope, which still sees 2 because nothing has been saved
            // yet.
            Assert.Equal(2, (await Call(m => m.GetPagedChildByClass(classId, null))).TotalCount);
            await manager.Context.SaveChangesAsync();
        }
        Assert.Empty((await Call(m => m.GetPagedChildByClass(classId, null))).Items);
        // The rows still exist; enabledOnly false shows all three.
        Assert.Equal(3, (await Call(m => m.GetPagedChildByClass(classId, null, enabledOnly: false))).TotalCount);
    }

    [Fact]
    public async Task A_child_is_updated_by_expressions_or_names_and_stamped()
    {
        var classId = await AddClass(907);
        await Call(m => m.AddChild(Child(classId, "甲")));
        var child = (await Call(m => m.GetChildren(x => x.ClassId == classId))).Single();
        var stamped = await Call(m => m.Context.OrganChildren.Where(x => x.Id == child.Id).Select(x => x.UpdatedUTCTime).SingleAsync());

        // The pause lets the updated stamp come out later than the one read above.
        await Task.Delay(50);
        // The name is written through an expression and the nick name through a string. Neither
        // call names ClassId, so it keeps its value.
        await Call(m => m.UpdateOrganChild(new UpdateOrganChildDto { Id = child.Id, Name = "乙", NickName = "not written" }, x => x.Name));
        await Call(m => m.UpdateOrganChild(new UpdateOrganChildDto { Id = child.Id, NickName = "小乙" }, "NickName"));

        var row = await Call(m => m.Context.OrganChildren.AsNoTracking().SingleAsync(x => x.Id == child.Id));
        Assert.Equal(("乙", "小乙", classId), (row.Name, row.NickName, row.ClassId));
        // UpdatedUTCTime is named in neither call, yet it moves forward.
        Assert.True(row.UpdatedUTCTime > stamped);
    }

    [Fact]
    public async Task Organisation_summaries_by_id_user_name_keyword_ids_and_types()
    {
        var organs = new[]
        {
            new OrganInfo { Name = "Sunny Kindergarten", UserName = "sunny", Status = 1, BusinessType = 0, CooperationType = 2 },
            new OrganInfo { Name = "Sunflower School", UserName = "flower", Status = 1, BusinessType = 3, CooperationType = 2 },
            new OrganInfo { Name = "Sunset Closed", UserName = "sunset", Status = 0 },
        };
        await Call(async m => { m.Context.Organs.AddRange(organs); await m.Context.SaveChangesAsync(); });

        Assert.Equal("sunny", (await Call(m => m.GetOrganSummaryById(organs[0].Id)))!.UserName);
        // The third organisation has Status 0, so its summary is null.
        Assert.Null(await Call(m => m.GetOrganSummaryById(organs[2].Id)));
        var byUserName = await Call(m => m.GetOrganSummaryByOrganUserName("flower"));
        Assert.Equal(((OrganBusinessType)3, (OrganCooperationType)2), (byUserName!.BusinessType, byUserName.CooperationType));

        var paged = await Call(m => m.GetPagedOrganSummary("Sun"));
        // The closed organisation is left out. The expected order puts the second organisation
        // ahead of the first even though it was added later.
        Assert.Equal(new[] { "Sunflower School", "Sunny Kindergarten" }, paged.Items.Select(x => x.Name));
        // The keyword matches inside a name or user name: "unn" is found only in the first
        // organisation's.
        Assert.Equal(new[] { "sunny" }, (await Call(m => m.GetPagedOrganSummary("unn"))).Items.Select(x => x.UserName));

        Assert.Equal("flower", (await Call(m => m.GetPagedFilterdOrganSummary("Sun", biz: 3))).Items.Single().UserName);
        Assert.Equal(2, (await Call(m => m.GetPagedFilterdOrganSummary("Sun", coop: 2))).TotalCount);
        // An empty keyword with ids of the first and third organisations leaves only the first,
        // since the third is closed.
        Assert.Equal("sunny", (await Call(m => m.GetPagedFilterdOrganSummary("", new List<int> { organs[0].Id, organs[2].Id }))).Items.Single().UserName);
        // No id list leaves the ids open; an empty one matches nothing.
        Assert.Equal(2, (await Call(m => m.GetPagedFilterdOrganSummary("Sun", null))).TotalCount);
        Assert.Empty((await Call(m => m.GetPagedFilterdOrganSummary("Sun", new List<int>()))).Items);
    }

    [Fact]
    public void Display_name_moves_up_a_grade_a_year_and_stops_at_the_last()
    {
        var year = DateTime.Now.Year;
        OrganClass Class(OrganClassLevel level, int initYear) => new() { InitAgeRange = level, InitYear = initYear, ClassNumber = "一" };
        // A Nursery class started this year shows as 托 at the Nursery grade.
        Assert.Equal(("托一班", OrganClassLevel.Nursery), (Class(OrganClassLevel.Nursery, year).ClassDisplayName, Class(OrganClassLevel.Nursery, year).CurrentAgeRange));
        // A Junior class started a year ago has moved up one grade, to Middle.
        Assert.Equal(("中一班", OrganClassLevel.Middle), (Class(OrganClassLevel.Junior, year - 1).ClassDisplayName, Class(OrganClassLevel.Junior, year - 1).CurrentAgeRange));
        // Five years on, the grade stops at Top, the last one, however many years pass.
        Assert.Equal(("大一班", OrganClassLevel.Top), (Class(OrganClassLevel.Junior, year - 5).ClassDisplayName, Class(OrganClassLevel.Junior, year - 5).CurrentAgeRange));
        // A start year still to come counts as this year.
        Assert.Equal("小一班", Class(OrganClassLevel.Junior, year + 2).ClassDisplayName);
    }

    [Fact]
    public void Custom_name_wins_and_ShowClassAgeStr_false_hides_the_grade()
    {
        var organClass = new OrganClass { ClassNamePrefix = "阳光", ClassNumber = "二", ShowClassAgeStr = false };
        // With ShowClassAgeStr false, the name is the prefix and number only, with no grade
        // character.
        Assert.Equal("阳光二班", organClass.ClassDisplayName);
        organClass.CustomClassName = "果果班";
        // A custom name becomes the display name, while InternalClassName keeps the built one.
        Assert.Equal(("果果班", "阳光二班"), (organClass.ClassDisplayName, organClass.InternalClassName));
    }

    [Fact]
    public void Age_counts_whole_years_and_months()
    {
        // From 20 May 2020 to 19 July 2023 is 3 whole years. Only one whole month follows, since
        // the second would end on 20 July.
        Assert.Equal("3岁1个月", new HumanReadableAge(new DateTime(2020, 5, 20), new DateTime(2023, 7, 19)).AgeString);
        // Exactly three years gives no month part. Up to 19 June the age is still 36 months,
        // because 20 June has not been reached.
        Assert.Equal(("3岁", 36), (new HumanReadableAge(new DateTime(2020, 5, 20), new DateTime(2023, 5, 20)).AgeString,
            new HumanReadableAge(new DateTime(2020, 5, 20), new DateTime(2023, 6, 19)).AgeInMonth));
        // A birth date of DateTime.MinValue gives 0岁 rather than an age of thousands of years.
        Assert.Equal("0岁", new HumanReadableAge(DateTime.MinValue, DateTime.Today).AgeString);
    }
}
