/*
 * Exercises the feedback configuration handlers on a tree of section and input nodes, mostly by
 * sending MediatR commands and queries through the shared host fixture and reading rows back from
 * its database, with one test going over HTTP. Every test starts from a fresh root, so Level can
 * inspect just that root's children in the shared database. The tests cover create, update,
 * delete, reads and suggestions, bulk deactivation, per-type checks of the definition and
 * destination, sibling sort-order shifting, and the refusal of cycles when a node is re-parented.
 */
using System.Net;
using System.Net.Http.Json;
using Core.Exceptions;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerManagement.FeedbackConfiguration;
using PublisherBackend.Storage.Models;
using static PublisherBackend.Storage.Models.CustomerFeedbackNodeType;

namespace PublisherBackend.CustomerManagement.Tests;

// Nodes are not kept apart by publisher, so each test hangs its nodes under its own new root section.
[Collection("host")]
public sealed class FeedbackConfigurationTests(HostFixture host)
{
    /// <summary>
    /// Route the host maps for the CreateNode command as JSON over HTTP; the first test posts enum
    /// members such as Type and DestinationType by their names.
    /// </summary>
    private const string Create = "/requests/PublisherBackend.CustomerManagement.FeedbackConfiguration.CreateNode.Command";
    /// <summary>
    /// New for every test, since xUnit builds a fresh class instance per test; all nodes a test
    /// creates share this publisher.
    /// </summary>
    private readonly Guid _publisher = Guid.NewGuid();

    /// <summary>
    /// Creates an active node whose definition holds only a title, with no destination, and returns
    /// the new id. Order 0 puts the node first among its siblings, and existing siblings shift
    /// down, as the sort-order test shows.
    /// </summary>
    private Task<Guid> Add(Guid? parent, string title, uint order = 0, CustomerFeedbackNodeType type = Section) =>
        host.Send(new FeedbackConfiguration.CreateNode.Command(_publisher, parent, type, new JObject { ["title"] = title },
            order, CustomerFeedbackNodeDestinationType.None, null, true));

    /// <summary>
    /// Replaces every field of an existing node with a Section of this title, no destination, and
    /// the given parent and order, then returns the id the handler reports. The type is always
    /// Section in this helper.
    /// </summary>
    private Task<Guid> Update(Guid id, Guid? parent, string title, uint order, bool active = true) =>
        host.Send(new FeedbackConfiguration.UpdateNode.Command(id, new(parent, Section, new JObject { ["title"] = title },
            order, CustomerFeedbackNodeDestinationType.None, null, active)));

    // The children of a parent as "title+sortOrder" in sort order; active ones marked by a trailing "*".
    private async Task<string> Level(Guid parent)
    {
        // Captured by the lambda below, because Db takes work that returns a plain Task and hands
        // back no value.
        var text = "";
        // Rows are loaded first and formatted in memory, so the title lookup on the JSON Def never
        // has to become SQL. An empty string means the parent has no children. Example: an active
        // node titled 'a' at order 0 gives 'a0*'.
        await host.Db(async db => text = string.Join(",", (await db.CustomerFeedbackNodes.Where(x => x.ParentId == parent)
            .OrderBy(x => x.SortOrder).ToListAsync()).Select(x => $"{x.Def["title"]}{x.SortOrder}{(x.IsActive ? "*" : "")}")));
        return text;
    }

    /// <summary>
    /// Returns the exception so a test can check exactly which property and message the validator
    /// reported.
    /// </summary>
    private static async Task<ValidationException> Refused(Func<Task> call) => await Assert.ThrowsAsync<ValidationException>(call);

    [Fact]
    public async Task Create_through_the_host_stores_a_section_with_its_email_destination()
    {
        // The client talks to the in-memory test server, so the request goes through the host's
        // routing, binding and error mapping.
        var client = host.CreateClient();
        var root = await Add(null, "root");

        // An anonymous object serialised to the command's JSON shape; DestinationDef carries the
        // address list that the Email destination expects.
        var created = await client.PostAsJsonAsync(Create, new
        {
            PublisherId = _publisher, ParentId = root, Type = "Section", Def = new { title = "Delivery" }, SortOrder = 0,
            DestinationType = "Email", DestinationDef = new { emails = new[] { "support@shop.ru" } }, IsActive = true
        });
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        // The endpoint answers with the new id as a JSON string, which is parsed and then read
        // back through GetNodeById.
        var node = await host.Send(new FeedbackConfiguration.GetNodeById.Query(Guid.Parse(await created.Content.ReadFromJsonAsync<string>())));
        Assert.Equal(("Delivery", CustomerFeedbackNodeDestinationType.Email, "support@shop.ru"),
            ((string)node.Def["title"]!, node.DestinationType, (string)node.DestinationDef!["emails"]![0]!));

        // A Def with no title reaches the client as HTTP 400, with the 'missing' message in the
        // body, rather than as an exception.
        var refused = await client.PostAsJsonAsync(Create, new { PublisherId = _publisher, ParentId = root, Type = "Section", Def = new { } });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("missing", await refused.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Update_changes_the_node_and_refuses_an_unknown_id()
    {
        var root = await Add(null, "root");
        var id = await Add(root, "old");

        // Update returns the id it was given. The node is switched off here, so Level shows 'new0'
        // without the '*'.
        Assert.Equal(id, await Update(id, root, "new", 0, active: false));
        Assert.Equal("new0", await Level(root));
        // A random id matches no row, so the handler throws NotFoundException instead of creating
        // a node.
        await Assert.ThrowsAsync<NotFoundException>(() => Update(Guid.NewGuid(), root, "x", 0));
    }

    [Fact]
    public async Task Delete_removes_the_subtree_moves_later_siblings_up_and_refuses_an_unknown_id()
    {
        var root = await Add(null, "root");
        await Add(root, "a", 0);
        var b = await Add(root, "b", 1);
        await Add(root, "c", 2);
        var child = await Add(b, "child");
        await Add(child, "grandchild");

        // b still has child and grandchild beneath it when it is deleted.
        await host.Send(new FeedbackConfiguration.DeleteNode.Command(b));

        // c moves from order 2 to 1 to close the gap b left, so sibling orders stay contiguous
        // from 0.
        Assert.Equal("a0*,c1*", await Level(root));
        var left = 0;
        // One query counts b, child, and grandchild (the only node whose parent is child); zero
        // means the whole subtree is gone, not just b.
        await host.Db(async db => left = await db.CustomerFeedbackNodes.CountAsync(x => x.Id == b || x.Id == child || x.ParentId == child));
        Assert.Equal(0, left);
        await Assert.ThrowsAsync<NotFoundException>(() => host.Send(new FeedbackConfiguration.DeleteNode.Command(Guid.NewGuid())));
    }

    [Fact]
    public async Task Reads_give_a_node_with_parent_and_children_one_sorted_level_and_suggestions()
    {
        var root = await Add(null, "root");
        var a = await Add(root, "a", 0);
        await Add(root, "b", 1);
        await Add(a, "a2", 0);
        await Add(a, "a1", 0); // inserted before a2
        // A random hex prefix lets the suggestion search match only this test's node, although the
        // database is shared.
        var prefix = Guid.NewGuid().ToString("N");
        // The only node of type Public, and the one the suggestion queries below expect back.
        var suggested = await Add(root, prefix + " Public", 2, Public);

        var node = await host.Send(new FeedbackConfiguration.GetNodeById.Query(a));
        // The parent comes back with its id and a Name taken from its title.
        Assert.Equal((root, "root"), (node.Parent!.Id, node.Parent.Name));
        Assert.Equal(["a1", "a2"], node.Children!.Select(c => (string)c.Def["title"]!));

        // A page of root's direct children in sort order; each item also carries its own children,
        // sorted the same way.
        var page = await host.Send(new FeedbackConfiguration.GetNodesPage.Query(root));
        // TotalCount counts only the three direct children, not a1 and a2 one level down.
        Assert.Equal(3u, page.TotalCount);
        Assert.Equal(["a", "b", prefix + " Public"], page.Items.Select(n => (string)n.Def["title"]!));
        Assert.Equal(["a1", "a2"], page.Items.First().Children!.Select(c => (string)c.Def["title"]!));

        // The upper-cased query still finds the lower-case hex title, so matching ignores case.
        var suggest = await host.Send(new FeedbackConfiguration.GetSuggest.Query(prefix.ToUpperInvariant()));
        Assert.Equal(suggested, Assert.Single(suggest.Items).Id);
        // An empty query yields no items; Items may even be null, which '?? []' turns into an
        // empty list.
        Assert.Empty((await host.Send(new FeedbackConfiguration.GetSuggest.Query(""))).Items ?? []);
        // 'a' matches section a's title, yet that section is not among the suggestions.
        Assert.Empty((await host.Send(new FeedbackConfiguration.GetSuggest.Query("a"))).Items.Where(i => i.Id == a));
    }

    [Fact]
    public async Task Switching_off_counts_each_node_of_the_subtree_and_skips_an_unknown_id()
    {
        var root = await Add(null, "root");
        var a = await Add(root, "a", 0);
        await Add(root, "b", 1);
        var child = await Add(a, "child");
        await Add(child, "grandchild");

        // Switches off a together with an id that exists nowhere; the unknown id is skipped, not
        // treated as a failure.
        var counts = await host.Send(new FeedbackConfiguration.UpdateNodes.Command([a, Guid.NewGuid()], new(false)));

        // TotalCount is the 2 ids sent. AffectedCount is the 3 nodes switched off: a, child and
        // grandchild, found by walking down from a.
        Assert.Equal((2u, 3u), (counts.TotalCount, counts.AffectedCount));
        // b lies outside a's subtree and stays active.
        Assert.Equal("a0,b1*", await Level(root));
        // grandchild has lost its '*', so the deactivation reached two levels below a.
        Assert.Equal("grandchild0", await Level(child));
    }

    /// <summary>
    /// Each row gives a type, a definition in relaxed single-quoted JSON, and the expected failing
    /// property and message, or nulls when the definition must pass. The Unknown type yields a
    /// single error on 'type' and nothing about its empty definition.
    /// </summary>
    [Theory]
    [InlineData(Section, "{}", "title", "missing")]
    [InlineData(Section, "{'title':5}", "title", "invalid")]
    [InlineData(Section, "{'title':'t','description':true}", "description", "invalid")]
    [InlineData(Section, "{'title':'t'}", null, null)] // optional description and isVisibleToAnonymous left out
    [InlineData(SinglelineTextInput, "{'title':'t'}", "isRequired", "missing")]
    [InlineData(SinglelineTextInput, "{'title':'t','isRequired':false}", null, null)] // optional maxLength left out
    [InlineData(Unknown, "{}", "type", "invalid")]
    public async Task The_def_is_checked_for_the_node_type(CustomerFeedbackNodeType type, string def, string? property, string? message)
    {
        var root = await Add(null, "root");
        // Sends the create for the row's type and parsed definition under this test's root.
        Task<Guid> create() => host.Send(new FeedbackConfiguration.CreateNode.Command(_publisher, root, type, JObject.Parse(def), 0,
            CustomerFeedbackNodeDestinationType.None, null, true));

        // A passing row only needs the node to exist under root.
        if (property is null) { await create(); Assert.NotEmpty(await Level(root)); return; }
        // Exactly one failure is expected, so any extra error on another property fails the row as
        // well.
        var failure = Assert.Single((await Refused(create)).Errors);
        Assert.Equal((property, message), (failure.PropertyName, failure.ErrorMessage));
        // Nothing was stored when validation refused the node.
        Assert.Equal("", await Level(root));
    }

    /// <summary>
    /// Email needs a non-empty list of valid addresses, Omnidesk needs integer labels and an
    /// integer groupId, and a destination on a non-section type is refused on 'destinationType'.
    /// </summary>
    [Theory]
    [InlineData(Section, CustomerFeedbackNodeDestinationType.Email, "{'emails':['a@shop.ru','b.c@mail.com']}", null, null)]
    [InlineData(Section, CustomerFeedbackNodeDestinationType.Email, null, "emails", "missing")]
    [InlineData(Section, CustomerFeedbackNodeDestinationType.Email, "{'emails':[]}", "emails", "missing")]
    [InlineData(Section, CustomerFeedbackNodeDestinationType.Email, "{'emails':[1]}", "emails", "invalid")]
    [InlineData(Section, CustomerFeedbackNodeDestinationType.Email, "{'emails':['a@shop.ru','not-an-email']}", "emails", "invalid")]
    [InlineData(Section, CustomerFeedbackNodeDestinationType.Omnidesk, "{'labels':[1,2],'groupId':3}", null, null)]
    [InlineData(Section, CustomerFeedbackNodeDestinationType.Omnidesk, "{'labels':['vip'],'groupId':3}", "labels", "invalid")]
    [InlineData(Section, CustomerFeedbackNodeDestinationType.Omnidesk, "{'labels':[]}", "groupId", "missing")]
    [InlineData(Section, CustomerFeedbackNodeDestinationType.Omnidesk, "{'labels':[],'groupId':'3'}", "groupId", "invalid")]
    [InlineData(TextBlock, CustomerFeedbackNodeDestinationType.Email, "{'emails':['a@shop.ru']}", "destinationType", "invalid")]
    public async Task The_destination_is_checked_for_its_type_and_allowed_on_sections_only(
        CustomerFeedbackNodeType type, CustomerFeedbackNodeDestinationType destination, string? def, string? property, string? message)
    {
        var root = await Add(null, "root");
        var node = await Add(root, "section");
        // Updates the existing section rather than creating a new one. The definition holds both a
        // title and a content value, and a null def sends no destination definition.
        Task<Guid> update() => host.Send(new FeedbackConfiguration.UpdateNode.Command(node, new(root, type,
            new JObject { ["title"] = "t", ["content"] = "c" }, 0, destination, def is null ? null : JObject.Parse(def), true)));

        if (property is null) { await update(); return; }
        // Only the first failure is compared; any further errors are not checked.
        var failure = (await Refused(update)).Errors.First();
        Assert.Equal((property, message), (failure.PropertyName, failure.ErrorMessage));
    }

    [Fact]
    public async Task Sort_order_shifts_siblings_on_insert_move_down_and_move_up_and_refuses_a_place_past_the_end()
    {
        var root = await Add(null, "root");
        var a = await Add(root, "a", 0);
        await Add(root, "b", 1);
        await Add(root, "c", 2);
        var d = await Add(root, "d", 3);

        // Inserting e at 1 pushes b, c and d down by one: 'a0,b1,c2,d3' becomes 'a0,e1,b2,c3,d4'.
        await Add(root, "e", 1);
        Assert.Equal("a0*,e1*,b2*,c3*,d4*", await Level(root));
        // Moving a from 0 to 3 shifts e, b and c, which sat between, up by one (1..3 to 0..2) and
        // leaves d at 4.
        await Update(a, root, "a", 3);
        Assert.Equal("e0*,b1*,c2*,a3*,d4*", await Level(root));
        // Moving d from 4 up to 1 shifts b, c and a (orders 1..3) down by one.
        await Update(d, root, "d", 1);
        Assert.Equal("e0*,d1*,b2*,c3*,a4*", await Level(root));

        // The five children hold orders 0 to 4, so 6 would leave a gap and is refused on
        // sortOrder.
        var failure = Assert.Single((await Refused(() => Add(root, "f", 6))).Errors);
        Assert.Equal(("sortOrder", "invalid"), (failure.PropertyName, failure.ErrorMessage));
        // The refused insert left every sibling where it was.
        Assert.Equal("e0*,d1*,b2*,c3*,a4*", await Level(root));
    }

    [Fact]
    public async Task A_node_cannot_become_the_child_of_itself_or_of_its_descendants()
    {
        var root = await Add(null, "root");
        var a = await Add(root, "a");
        var child = await Add(a, "child");
        var grandchild = await Add(child, "grandchild");

        // child and grandchild are a's descendants, and the last candidate is a itself; each one
        // as the new parent gets the same refusal.
        foreach (var parent in new[] { child, grandchild, a })
        {
            var failure = Assert.Single((await Refused(() => Update(a, parent, "a", 0))).Errors);
            Assert.Equal("Child element cannot be parent", failure.ErrorMessage);
        }
        // a is still root's only child, at order 0 and active.
        Assert.Equal("a0*", await Level(root));
    }
}
