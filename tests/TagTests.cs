/*
 * Tests tag management end to end against one shared host fixture: one test posts JSON over HTTP,
 * the others send command and query objects through host.Send and check rows through host.Db. Each
 * test makes its own random publisher id, so tags from other tests sharing the host never match
 * its queries. The private helpers create a tag, give tags to a customer, list a customer's tag
 * names and turn an expected exception into a short comparable string.
 */
using System.Collections.Immutable;
using System.Net;
using System.Net.Http.Json;
using Core.Exceptions;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using PublisherBackend.Storage.Models.Tag;
using C = PublisherBackend.CustomerManagement.Contracts.Tag;
using CT = PublisherBackend.CustomerManagement.Tag.Management.CustomerTag;
using M = PublisherBackend.CustomerManagement.Tag.Management;

namespace PublisherBackend.CustomerManagement.Tests;

/// <summary>
/// xUnit runs tests in the same collection one after another and hands each the same fixture
/// instance.
/// </summary>
[Collection("host")]
public sealed class TagTests(HostFixture host)
{
    /// <summary>
    /// The route is the command type's full name under /requests/, and the anonymous objects posted
    /// to it are serialized as that command's JSON.
    /// </summary>
    private const string Create = "/requests/PublisherBackend.CustomerManagement.Tag.Management.Create.Command";

    [Fact]
    public async Task Create_through_the_host_answers_the_tag_and_refuses_an_empty_name()
    {
        var client = host.CreateClient();
        var publisherId = Guid.NewGuid();

        var created = await client.PostAsJsonAsync(Create, new { PublisherId = publisherId, Name = " VIP ", CreatedBy = "admin" });
        var tag = JObject.Parse(await created.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        // A null PublisherId maps to Guid.Empty, so a missing field fails the assertion instead of
        // throwing.
        Assert.Equal(publisherId, tag["PublisherId"]!.Value<string>() is { } id ? Guid.Parse(id) : Guid.Empty);

        var refused = await client.PostAsJsonAsync(Create, new { PublisherId = publisherId, Name = "", CreatedBy = "admin" });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        // The refusal is matched only on the text "missing" somewhere in the 400 body.
        Assert.Contains("missing", await refused.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Creates the tag with a null description.
    /// </summary>
    private Task<C.Management.Tag> NewTag(Guid publisherId, string name) =>
        host.Send(new M.Create.Command(publisherId, name, null, "admin"));

    private Task Give(Guid publisherId, string customerId, params Guid[] tagIds) =>
        host.Send(new CT.Create.Command(publisherId, customerId, tagIds.ToImmutableList(), "admin"));

    /// <summary>
    /// Joins the names in the order the query returns them; a customer with no tags yields "".
    /// </summary>
    private async Task<string> Names(Guid publisherId, string customerId) =>
        string.Join(",", (await host.Send(new C.GetAllQuery(publisherId, customerId))).Select(x => x.Name));

    /// <summary>
    /// Fails the test if nothing is thrown. For either validation exception it returns the
    /// comma-joined messages (e.g. "tooLong"); for anything else it returns the type name (e.g.
    /// "NotFoundException").
    /// </summary>
    private static async Task<string> Refusal(Func<Task> act) => await Assert.ThrowsAnyAsync<Exception>(act) switch
    {
        ValidationException v => string.Join(",", v.Errors.Select(f => f.ErrorMessage)),
        NotValidException n => string.Join(",", n.Errors.Select(f => f.ErrorMessage)),
        var e => e.GetType().Name
    };

    [Fact]
    public async Task Create_stores_the_normalized_name_unique_per_publisher_whatever_its_case()
    {
        var publisherId = Guid.NewGuid();
        // "  Gold " comes back as "gold": trimmed and lower-cased before storing.
        Assert.Equal("gold", (await NewTag(publisherId, "  Gold ")).Name);
        Assert.Equal("tooLong", await Refusal(() => NewTag(publisherId, new string('x', 101))));
        // the first create keeps its lock (~5 s): the only test that waits for it
        Assert.Equal("alreadyExists", await Refusal(() => NewTag(publisherId, " gOLD")));
        // The same name under another publisher is accepted, so uniqueness is scoped to the
        // publisher.
        Assert.Equal("gold", (await NewTag(Guid.NewGuid(), "GOLD")).Name);
    }

    [Fact]
    public async Task Update_sets_the_description_and_refuses_a_long_one_or_an_unknown_tag()
    {
        var publisherId = Guid.NewGuid();
        var tag = await NewTag(publisherId, "update");

        // " about " is stored trimmed, and UpdatedBy takes the updating user.
        var updated = await host.Send(new M.Update.Command(tag.Id, publisherId, " about ", "editor"));
        Assert.Equal(("about", "editor"), (updated.Description, updated.UpdatedBy));
        Assert.Equal("tooLong", await Refusal(() => host.Send(new M.Update.Command(tag.Id, publisherId, new string('x', 1001), "e"))));
        // The tag id is right but the publisher is not, so lookup uses both.
        Assert.Equal(nameof(NotFoundException), await Refusal(() => host.Send(new M.Update.Command(tag.Id, Guid.NewGuid(), "d", "e"))));
    }

    [Fact]
    public async Task Delete_marks_the_tag_and_its_customer_and_campaign_links_deleted()
    {
        var publisherId = Guid.NewGuid();
        var tag = await NewTag(publisherId, "doomed");
        var kept = await NewTag(publisherId, "kept");
        await Give(publisherId, "c1", tag.Id, kept.Id);
        await host.Db(db =>
        {
            // A campaign link is written straight into the database so the delete has one to mark.
            db.Set<CampaignCustomerTag>().Add(new CampaignCustomerTag { Id = Guid.NewGuid(), TagId = tag.Id, CampaignId = Guid.NewGuid() });
            return db.SaveChangesAsync();
        });

        await host.Send(new C.Management.Delete.Command(tag.Id, publisherId, "admin"));

        // The deleted tag's customer link is no longer listed, while the other tag stays.
        Assert.Equal("kept", await Names(publisherId, "c1"));
        await host.Db(async db =>
        {
            // SingleAsync shows the row still exists; only DeletedAt is set.
            Assert.NotNull((await db.Tags.SingleAsync(x => x.Id == tag.Id)).DeletedAt);
            Assert.NotNull((await db.Set<CampaignCustomerTag>().SingleAsync(x => x.TagId == tag.Id)).DeletedAt);
        });
        Assert.Empty(await host.Send(new C.Management.GetListByName.Query(publisherId, ["doomed"])));
        // Deleting an already deleted tag is refused as not found.
        Assert.Equal(nameof(NotFoundException), await Refusal(() => host.Send(new C.Management.Delete.Command(tag.Id, publisherId, "admin"))));
    }

    [Fact]
    public async Task Page_and_suggestions_filter_by_name_prefix_and_customer_and_page()
    {
        var publisherId = Guid.NewGuid();
        await NewTag(publisherId, "alpha");
        var alps = await NewTag(publisherId, "alps");
        await NewTag(publisherId, "beta");
        // "almond" belongs to another publisher and must not appear below.
        await NewTag(Guid.NewGuid(), "almond");
        await Give(publisherId, "c1", alps.Id);

        // " AL" matches case-insensitively after trimming: 2 of the 3 tags, alpha before alps.
        var page = await host.Send(new M.GetPage.Query { PublisherId = publisherId, NameStartsWith = " AL" });
        Assert.Equal((2u, "alpha,alps"), (page.TotalCount, string.Join(",", page.Items.Select(x => x.Name))));
        page = await host.Send(new M.GetPage.Query { PublisherId = publisherId, CustomerId = "c1" });
        Assert.Equal("alps", Assert.Single(page.Items).Name);

        // TotalCount counts both matches while only one item is returned. The item is "alps", the
        // second in the page query's order, so page 1 with size 1 picks the second match.
        var suggestions = await host.Send(new M.GetSuggestions.Query { PublisherId = publisherId, NameStartsWith = "Al", Page = 1, PageCount = 1 });
        Assert.Equal((2u, "alps"), (suggestions.TotalCount, Assert.Single(suggestions.Items).Name));
    }

    [Fact]
    public async Task Customer_tags_are_added_read_and_removed_by_id_and_by_name()
    {
        var publisherId = Guid.NewGuid();
        var red = await NewTag(publisherId, "Red");
        await NewTag(publisherId, "blue");
        await Give(publisherId, "c1", red.Id);

        // Names match regardless of case; "green" does not exist and is simply left out.
        Assert.Equal("red", Assert.Single(await host.Send(new C.Management.GetListByName.Query(publisherId, ["RED", "green"]))).Name);
        await host.Send(new C.Management.CustomerTag.CreateByTagName.Command(publisherId, "c2", ["RED", "Blue"], "admin"));

        // c3 has no tags and gets no entry, as the expected string below shows.
        var byCustomer = await host.Send(new CT.GetCustomersTagsIdName.Query(publisherId, ["c1", "c2", "c3"]));
        // Keys and names are sorted so the string does not depend on result order.
        Assert.Equal("c1:red c2:blue,red", string.Join(" ", byCustomer.OrderBy(x => x.Key)
            .Select(x => x.Key + ":" + string.Join(",", x.Value.Select(t => t.Name).Order()))));
        var c1 = await host.Send(new Core.CustomerManagement.Contracts.Tag.Management.CustomerTag.GetQuery(publisherId, "c1"));
        Assert.Equal((red.Id, "red"), (Assert.Single(c1.Tags).Tag.Id, c1.Tags[0].Tag.Name));

        // Removal by name ignores case too.
        await host.Send(new C.Management.CustomerTag.DeleteTagByName.Command(publisherId, "c2", ["BLUE"], "admin"));
        await host.Send(new CT.Delete.Command(publisherId, "c1", [red.Id], "admin"));
        Assert.Equal(("", "red"), (await Names(publisherId, "c1"), await Names(publisherId, "c2")));
    }

    [Fact]
    public async Task Adding_an_unknown_a_foreign_or_an_already_given_tag_is_refused()
    {
        var publisherId = Guid.NewGuid();
        var tag = await NewTag(publisherId, "given");
        var foreign = await NewTag(Guid.NewGuid(), "foreign");
        await Give(publisherId, "c1", tag.Id);

        Assert.Equal("notFound", await Refusal(() => Give(publisherId, "c2", Guid.NewGuid())));
        Assert.Equal("notFound", await Refusal(() => Give(publisherId, "c2", foreign.Id)));
        // One unknown name refuses the whole request; the check on c2 below shows "given" was not
        // added either.
        Assert.Equal("notFound", await Refusal(() => host.Send(
            new C.Management.CustomerTag.CreateByTagName.Command(publisherId, "c2", ["given", "unknown"], "admin"))));
        // Giving a customer a tag it already has is refused.
        Assert.Equal("duplicate", await Refusal(() => Give(publisherId, "c1", tag.Id)));
        Assert.Equal(("given", ""), (await Names(publisherId, "c1"), await Names(publisherId, "c2")));
    }

    [Fact]
    public async Task Update_of_customer_tags_adds_and_removes_in_one_go()
    {
        var publisherId = Guid.NewGuid();
        var a = await NewTag(publisherId, "a");
        var b = await NewTag(publisherId, "b");
        var c = await NewTag(publisherId, "c");
        await Give(publisherId, "c1", a.Id, b.Id);

        // Update replaces the customer's set: a is removed, c is added and b stays.
        await host.Send(new CT.Update.Command(publisherId, "c1", [b.Id, c.Id], "admin"));

        Assert.Equal("b,c", await Names(publisherId, "c1"));
    }
}
