/*
 * Tests how end users see the feedback form and how their submissions are checked and delivered.
 * Each test builds its own node tree under a fresh publisher id. It then either sends
 * ProcessSubmissionCommand through MediatR or posts multipart form data to the host, and it finds
 * the outgoing email or ticket among the payloads recorded in StubRecords. Later tests drive the
 * legacy ICustomerFeedbackManager path, which validates a FeedbackRequest, stores a
 * CustomerFeedback row and posts a ticket. The last test edits the publisher's entry in the config
 * hub file so that this path refuses.
 */
using System.Net;
using System.Text;
using Core.Antifraud;
using Core.Notification.Contracts;
using Core.OmnideskCommunication.Models;
using FluentValidation;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerManagement.Feedback.Legacy;
using PublisherBackend.CustomerManagement.Feedback.ProcessSubmission;
using PublisherBackend.Storage.Models;
using Stubs;
using NT = PublisherBackend.Storage.Models.CustomerFeedbackNodeType;
using DT = PublisherBackend.Storage.Models.CustomerFeedbackNodeDestinationType;

namespace PublisherBackend.CustomerManagement.Tests;

[Collection("host")]
public sealed class FeedbackSubmissionTests(HostFixture host)
{
    /// <summary>
    /// New per test; recorded messages are picked out by subjects or ids built from it.
    /// </summary>
    private readonly Guid _pub = Guid.NewGuid();
    /// <summary>
    /// Relaxed JSON with unquoted keys and single quotes, which JObject.Parse accepts.
    /// </summary>
    private const string Emails = "{emails:['support@example.com']}";

    /// <summary>
    /// Parses def and destDef from relaxed JSON and creates the node under this test's publisher; a
    /// null destDef sends no destination definition.
    /// </summary>
    private Task<Guid> Node(Guid? parent, NT type, string def, uint sort = 0, DT dest = DT.None, string? destDef = null, bool active = true) =>
        host.Send(new FeedbackConfiguration.CreateNode.Command(_pub, parent, type, JObject.Parse(def), sort, dest,
            destDef == null ? null : JObject.Parse(destDef), active));

    /// <summary>
    /// Definition of an optional input titled F; extra appends properties. For example,
    /// Input(",maxLength:3") gives {title:'F',isRequired:false,maxLength:3}.
    /// </summary>
    private static string Input(string extra = "") => "{title:'F',isRequired:false" + extra + "}";

    /// <summary>
    /// An active root section that anonymous users may use, with an Email destination to deliver
    /// to.
    /// </summary>
    private Task<Guid> OpenRoot(string title = "R") =>
        Node(null, NT.Section, $"{{title:'{title}',isVisibleToAnonymous:true}}", dest: DT.Email, destDef: Emails);

    /// <summary>
    /// Values are grouped by node id, so repeating a key sends several values for one node, as the
    /// file test does. A null customer submits anonymously.
    /// </summary>
    private Task<Guid> Process(string? customer, params (Guid Key, object Value)[] values) =>
        host.Send(new ProcessSubmissionCommand(_pub, customer, values.GroupBy(v => v.Key)
            .ToDictionary(g => g.Key, g => (IReadOnlyCollection<object>)g.Select(v => v.Value).ToArray())));

    /// <summary>
    /// Returns only the error messages, in order, for comparing against arrays such as ["invalid"].
    /// </summary>
    private async Task<string[]> Refused(string? customer, params (Guid, object)[] values) =>
        (await Assert.ThrowsAsync<ValidationException>(() => Process(customer, values))).Errors.Select(e => e.ErrorMessage).ToArray();

    /// <summary>
    /// Picks the one recorded payload of type TM that matches; Single fails on none or several, so
    /// each match uses per-test values.
    /// </summary>
    private TM Sent<TM>(Func<TM, bool> match) =>
        host.Services.GetRequiredService<StubRecords>().Items.Select(r => r.Payload).OfType<TM>().Single(match);

    /// <summary>
    /// A three-byte form file. Headers is set before ContentType because FormFile keeps the content
    /// type inside its headers.
    /// </summary>
    private static IFormFile File(string type) =>
        new FormFile(new MemoryStream([1, 2, 3]), 0, 3, "f", "f.bin") { Headers = new HeaderDictionary(), ContentType = type };

    [Fact]
    public async Task Form_shows_active_nodes_sorted_and_to_anonymous_only_what_is_visible()
    {
        var root = await Node(null, NT.Section, "{title:'Root'}");
        var open = await Node(root, NT.Section, "{title:'Open',isVisibleToAnonymous:true}");
        var text = await Node(open, NT.SinglelineTextInput, Input());
        var mail = await Node(open, NT.EmailInput, Input());
        var hidden = await Node(open, NT.TextBlock, "{content:'x',isVisibleToAnonymous:false}", 2);
        var closed = await Node(root, NT.Section, "{title:'Closed'}");
        await Node(root, NT.Section, "{title:'Off',isVisibleToAnonymous:true}", 2, active: false);
        var inner = await Node(open, NT.Section, "{title:'Inner'}", 3);
        var deep = await Node(inner, NT.SinglelineTextInput, Input());

        // The query takes the root and two flags; the third flag is true here and false in the
        // anonymous read below, and that is the only difference.
        var signedIn = (await host.Send(new Feedback.GetNodesPage.Query(root, true, true))).Items;
        // Ids come back as 'N' strings. Closed precedes Open because it was inserted at Open's
        // order 0, and Off is left out because it is inactive.
        Assert.Equal(new[] { closed, open }.Select(id => id.ToString("N")), signedIn.Select(n => n.Id));
        // Under Open the same insertion rule puts mail before text; hidden and inner keep orders 2
        // and 3, and the signed-in view includes hidden.
        Assert.Equal(new[] { mail, text, hidden, inner }.Select(id => id.ToString("N")), signedIn.Last().Children!.Select(n => n.Id));

        // Anonymous users see only Open: Closed and Root's other sections are not marked visible,
        // and Off is inactive.
        var anonymous = Assert.Single((await host.Send(new Feedback.GetNodesPage.Query(root, true, false))).Items);
        Assert.Equal(open.ToString("N"), anonymous.Id);
        // hidden drops out because its definition sets isVisibleToAnonymous to false, while mail,
        // text and inner carry no flag and still appear.
        Assert.Equal(new[] { mail, text, inner }.Select(id => id.ToString("N")), anonymous.Children!.Select(n => n.Id));
        // deep still shows under Inner, although neither of them sets the flag.
        Assert.Equal(deep.ToString("N"), Assert.Single(anonymous.Children!.Last().Children!).Id);
    }

    [Fact]
    public async Task Submit_through_the_host_mails_the_content_and_files_to_the_section_emails()
    {
        // The title includes the publisher id, so the recorded email can be found by its subject.
        var title = "Help " + _pub;
        var root = await OpenRoot(title);
        var mail = await Node(root, NT.EmailInput, "{title:'Mail',isRequired:true}");
        var phone = await Node(root, NT.PhoneInput, "{title:'Phone',isRequired:false}", 1);
        var files = await Node(root, NT.FilesInput, Input(",maxCount:2,allowedTypes:['image/png']"), 2);
        var text = await Node(root, NT.SinglelineTextInput, "{title:'Text',isRequired:false}", 3);
        var png = new ByteArrayContent([137, 80, 78, 71]);
        png.Headers.ContentType = new("image/png");
        // Form fields are named by node id. A section's value 'true' marks it as chosen,
        // publisherId picks the publisher, and the file part is named after the files node.
        var form = new MultipartFormDataContent
        {
            { new StringContent(_pub.ToString()), "publisherId" },
            { new StringContent("true"), root.ToString() },
            { new StringContent("user@example.com"), mail.ToString() },
            { new StringContent("+7 999 123-45-67"), phone.ToString() },
            { png, files.ToString(), "a.png" },
            { new StringContent("<b>hi</b>\nthere"), text.ToString() }
        };

        var answer = await host.CreateClient().PostAsync("/feedback/submissions", form);

        Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
        // The email goes to the root's destination, with the section title as its subject and the
        // email input's value as its sender.
        var email = Sent<EmailNotification>(e => e.Subject == title);
        Assert.Equal("user@example.com", email.From);
        Assert.Equal(["support@example.com"], email.To);
        // The content is HTML: the section title as h2, then each answered input as an h4 title
        // followed by an ordered list of its values.
        Assert.Contains($"<h2>{title}</h2>", email.Content);
        Assert.Contains("<h4>Mail</h4><ol><li>user@example.com</li></ol>", email.Content);
        Assert.Contains("<h4>Phone</h4><ol><li>+7 999 123-45-67</li></ol>", email.Content);
        // User text is HTML-encoded and newlines become <br/>, so markup typed into a field is not
        // rendered.
        Assert.Contains("<h4>Text</h4><ol><li>&lt;b&gt;hi&lt;/b&gt;<br/>there</li></ol>", email.Content);
        var file = Assert.Single(email.Attachments!);
        // The attachment name is the input's title, an underscore and the uploaded name: 'F' + '_'
        // + 'a.png'.
        Assert.Equal(("F_a.png", "image/png"), (file.Name, file.MimeType));
        Assert.Equal([137, 80, 78, 71], file.Data);
    }

    [Fact]
    public async Task Submit_to_omnidesk_posts_a_ticket_with_labels_customer_and_fraud_level()
    {
        // The customer id that the fraud report below names.
        var customer = "c-" + _pub;
        await host.Db(db =>
        {
            // Stores a customer-type fraud report with level 'red' for this publisher and
            // customer; the ticket carries it.
            db.FraudReports.Add(new StoredFraudReportPublisherModel
            {
                Id = Guid.NewGuid(), PublisherId = _pub, Type = FraudIndicatorType.Customer, Value = customer,
                Level = "red", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow
            });
            return db.SaveChangesAsync();
        });
        var root = await Node(null, NT.Section, "{title:'Tickets'}", dest: DT.Omnidesk, destDef: "{labels:[5],groupId:2}");
        var name = await Node(root, NT.SinglelineTextInput, Input());

        // Submits as this customer, choosing the root and filling its single text input.
        await Process(customer, (root, "true"), (name, "Ivan"));

        var ticket = Sent<PostTicketRequest>(t => t.Case.UserCustomId == customer).Case;
        // The ticket subject is the section title, and the single text input's value lands in
        // UserPhone.
        Assert.Equal(("Tickets", "Ivan"), (ticket.Subject, ticket.UserPhone));
        Assert.Equal([5], ticket.Labels);
        // The level is not copied as 'red' but mapped to the text asserted next.
        Assert.Equal(customer, ticket.CustomFields["3275"]);
        Assert.Equal("красный", ticket.CustomFields["5375"]);
    }

    /// <summary>
    /// One bad value per input type, and each row is refused with the single message 'invalid'. For
    /// example, 'abcd' has 4 characters against maxLength 3, and 'c' is not among the options.
    /// </summary>
    [Theory]
    [InlineData(NT.SinglelineTextInput, ",maxLength:3", "abcd")]
    [InlineData(NT.MultilineTextInput, ",maxLength:3", "abcd")]
    [InlineData(NT.EmailInput, "", "user@")]
    [InlineData(NT.PhoneInput, "", "12ab")]
    [InlineData(NT.SelectOneOfInput, ",selectOptions:['a','b']", "c")]
    [InlineData(NT.SelectReceiptWithPositionsInput, "", "{receiptId:")]
    public async Task Each_node_validator_refuses_a_bad_value(NT type, string def, string value)
    {
        var root = await OpenRoot();
        var field = await Node(root, type, Input(def));

        Assert.Equal(["invalid"], await Refused(null, (root, "true"), (field, value)));
    }

    [Fact]
    public async Task Files_over_the_count_or_of_a_type_not_allowed_are_refused()
    {
        var root = await OpenRoot();
        var files = await Node(root, NT.FilesInput, Input(",maxCount:1,allowedTypes:['image/png']"));

        // Two files against maxCount 1 are refused, as is one text/plain file when only image/png
        // is allowed; each case gives a single 'invalid'.
        Assert.Equal(["invalid"], await Refused(null, (root, "true"), (files, File("image/png")), (files, File("image/png"))));
        Assert.Equal(["invalid"], await Refused(null, (root, "true"), (files, File("text/plain"))));
    }

    [Fact]
    public async Task Sections_are_ordered_deepest_first_and_the_first_with_a_destination_decides()
    {
        // root has an Omnidesk destination and sub an Email one; other and leaf have none.
        var root = await Node(null, NT.Section, "{title:'R',isVisibleToAnonymous:true}", dest: DT.Omnidesk, destDef: "{labels:[],groupId:1}");
        var sub = await Node(root, NT.Section, "{title:'S'}", dest: DT.Email, destDef: "{emails:['sub@example.com']}");
        var other = await Node(root, NT.Section, "{title:'O'}", 1);
        var leaf = await Node(sub, NT.Section, $"{{title:'L{_pub}'}}");
        var mail = await Node(leaf, NT.EmailInput, Input());

        // other is sent as 'false', so it does not count as chosen.
        await Process(null, (root, "true"), (sub, "true"), (other, "false"), (leaf, "true"), (mail, "a@b.ru"));

        // The deepest chosen section, leaf, supplies the subject. sub, the nearest chosen section
        // with a destination, supplies the recipients, so root's Omnidesk destination goes unused.
        var email = Sent<EmailNotification>(e => e.Subject == $"L{_pub}");
        Assert.Equal(["sub@example.com"], email.To);
        // The heading lists the chosen path from the deepest section up to root, joined by ' < '.
        Assert.StartsWith($"<h2>L{_pub} < S < R</h2>", email.Content);
        // Choosing the siblings sub and other together is refused as an invalid section structure.
        Assert.Equal(["sectionsStructureInvalid"], await Refused(null, (root, "true"), (sub, "true"), (other, "true"), (mail, "a@b.ru")));
    }

    [Fact]
    public async Task Anonymous_may_send_only_where_the_chosen_sections_are_visible_to_anonymous()
    {
        var root = await OpenRoot();
        var inherits = await Node(root, NT.Section, "{title:'S'}");
        var closed = await Node(root, NT.Section, "{title:'C',isVisibleToAnonymous:false}", 1);
        var mail = await Node(root, NT.EmailInput, Input(), 2);

        // An anonymous submission passes here: inherits sets no flag, and root is visible.
        await Process(null, (root, "true"), (inherits, "true"), (mail, "a@b.ru"));
        var form = new MultipartFormDataContent { { new StringContent(_pub.ToString()), "publisherId" }, { new StringContent("true"), root.ToString() },
            { new StringContent("true"), closed.ToString() }, { new StringContent("a@b.ru"), mail.ToString() } };
        // Over HTTP without a customer, choosing closed, whose flag is false, is answered with 401
        // Unauthorized.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.CreateClient().PostAsync("/feedback/submissions", form)).StatusCode);
        // The same choice made as a customer is accepted.
        await Process("c1", (root, "true"), (closed, "true"), (mail, "a@b.ru"));
    }

    [Fact]
    public async Task Unknown_keys_no_destination_and_no_user_data_are_refused()
    {
        // A visible root with no destination at all.
        var bare = await Node(null, NT.Section, "{title:'B',isVisibleToAnonymous:true}");
        var root = await OpenRoot();
        var note = await Node(root, NT.MultilineTextInput, Input());

        // A key that matches no node is refused with its own message.
        Assert.Equal(["sentKeysHasNoMatchingNodes"], await Refused(null, (root, "true"), (Guid.NewGuid(), "x")));
        // The only chosen section, bare, has no destination, so nothing can be delivered.
        Assert.Equal(["noDestinationForGivenSections"], await Refused(null, (bare, "true"), (note, "hi")));
        // An anonymous submission with only free text is refused for lacking user data; the same
        // values from a customer pass below.
        Assert.Equal(["notEnoughUserData"], await Refused(null, (root, "true"), (note, "hi")));
        await Process("c1", (root, "true"), (note, "hi"));
    }

    /// <summary>
    /// Calls the legacy manager, resolved from a fresh scope, with null as the first argument; no
    /// files are passed as null rather than as an empty array.
    /// </summary>
    private Task Legacy(FeedbackRequest request, params FeedbackRequestAttachment[] files) =>
        host.Use<ICustomerFeedbackManager, bool>(async m =>
        {
            await m.SendNotification(null!, _pub, request, files.Length == 0 ? null! : files);
            return true;
        });

    [Fact]
    public async Task Legacy_feedback_through_the_host_uploads_stores_and_posts_the_ticket()
    {
        var (customer, email) = ("c-" + _pub, $"{_pub:N}@example.com");
        var receipt = T6.Track(host, _pub, customer, "RUB", 100).DocumentId!.Value;
        // Positional arguments as a JSON array: customer id, publisher id, the request, then the
        // attachments. The email starts with a space.
        var args = JArray.FromObject(new object[]
        {
            customer, _pub,
            new { Email = " " + email, Message = "Broken <b>", ReceiptId = receipt, ReceiptPositions = new[] { 1, 2 },
                FeedbackLabel = "7", ReceiptCampaignCodes = new[] { "SALE" } },
            new[] { new { Name = "a.png", MimeType = "image/png", Data = new byte[] { 1, 2 } } }
        });

        // The manager is reached over HTTP at a route named after the interface and the method.
        var answer = await host.CreateClient().PostAsync("/services/ICustomerFeedbackManager/SendNotification",
            new StringContent(args.ToString(), Encoding.UTF8, "application/json"));

        Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
        CustomerFeedback stored = null!;
        await host.Db(async db => stored = await db.CustomerFeedbacks.SingleAsync(f => f.PublisherId == _pub));
        // The stored email has lost its leading space, the row stores the fixed name asserted
        // here, and the label is kept as text.
        Assert.Equal((email, "Аноним", "7"), (stored.Email, stored.Name, stored.FeedbackLabel));
        Assert.Equal(["SALE"], stored.ReceiptCampaignCodes!);
        // The attachment is saved as a file whose URI is the last line of the stored message;
        // reading that file returns the uploaded bytes.
        var asset = new Uri(stored.Message.Split('\n').Last());
        Assert.Equal([1, 2], await System.IO.File.ReadAllBytesAsync(asset.LocalPath));
        var ticket = Sent<PostTicketRequest>(t => t.Case.UserEmail == email).Case;
        // The request names no group or subject; the last test shows both depend on the
        // publisher's omnidesk settings.
        Assert.Equal((1, "Feedback"), (ticket.GroupId, ticket.Subject));
        // The text label '7' is sent as the number 7.
        Assert.Equal([7], ticket.Labels);
        // Custom fields carry the customer, the receipt id in 'N' format and the positions joined
        // by commas.
        Assert.Equal((customer, receipt.ToString("N"), "1,2"),
            (ticket.CustomFields["3275"], ticket.CustomFields["3276"], ticket.CustomFields["3277"]));
        // The message is HTML-encoded, campaign codes become list items, and the saved asset is
        // embedded as an image by its URI.
        Assert.StartsWith("Broken &lt;b&gt;", ticket.ContentHtml);
        Assert.Contains("<li>SALE</li>", ticket.ContentHtml);
        Assert.Contains($"<img src=\"{asset}\"", ticket.ContentHtml);
    }

    [Fact]
    public async Task Legacy_validator_refuses_bad_email_message_consent_campaigns_and_attachments()
    {
        // Shadows the class helper to report 'Property:message' pairs, because this test checks
        // several properties.
        async Task<string[]> Refused(FeedbackRequest r, params FeedbackRequestAttachment[] files) =>
            (await Assert.ThrowsAsync<ValidationException>(() => Legacy(r, files))).Errors
            .Select(e => e.PropertyName + ":" + e.ErrorMessage).ToArray();
        // An attachment of the given size and type whose data is all zero bytes.
        FeedbackRequestAttachment File(int size, string type) => new() { Name = "a", MimeType = type, Data = new byte[size] };

        Assert.Equal(["Email:missing"], await Refused(new() { Message = "m" }));
        Assert.Equal(["Email:invalid"], await Refused(new() { Email = "a@b", Message = "m" }));
        Assert.Equal(["ReceiptId:invalid"], await Refused(new() { Email = "a@b.ru", Message = "m", ReceiptId = Guid.NewGuid() }));
        // A whitespace-only message fails on Message alone; only the property name is compared.
        Assert.Equal(["Message"], (await Refused(new() { Email = "a@b.ru", Message = "  " })).Select(f => f.Split(':')[0]).Distinct());
        // The campaign codes and the item campaigns are each refused once with 'invalid'.
        Assert.Equal(["ReceiptCampaignCodes:invalid", "ReceiptItemCampaigns:invalid"], await Refused(new()
        {
            Email = "a@b.ru", Message = "m", ReceiptCampaignCodes = ["A"],
            ReceiptItemCampaigns = [new() { Index = 1, CampaignCodes = ["A"] }]
        }));
        // Attachment errors use the path 'x[0]' for the first file; 7340033 bytes is refused as
        // too large.
        Assert.Equal(["x[0].Data:fileTooLarge"], await Refused(new() { Email = "a@b.ru", Message = "m" }, File(7340033, "image/png")));
        Assert.Equal(["x[0].MimeType:invalidMimeType"], await Refused(new() { Email = "a@b.ru", Message = "m" }, File(1, "text/plain")));
        // An attachment without Data fails on Data, whatever the message.
        Assert.Equal(["x[0].Data"], (await Refused(new() { Email = "a@b.ru", Message = "m" }, new FeedbackRequestAttachment { Name = "a", MimeType = "image/png" }))
            .Select(f => f.Split(':')[0]));

        // The validator is built by hand with options that require consent; the host's own
        // requests above pass without it.
        using var scope = host.Services.CreateScope();
        var consent = new FeedbackRequestValidator(scope.ServiceProvider.GetRequiredService<IMediator>(), Options.Create(new FeedbackRequestPropertyOptions
            { IsAgreeConsent = new() { IsRequired = true } }));
        var result = await consent.ValidateAsync(new FeedbackRequest { Email = "a@b.ru", Message = "m" });
        Assert.Equal(["IsAgreeConsent:missing"], result.Errors.Select(e => e.PropertyName + ":" + e.ErrorMessage));
        // The same request passes once consent is given.
        Assert.True((await consent.ValidateAsync(new FeedbackRequest { Email = "a@b.ru", Message = "m", IsAgreeConsent = true })).IsValid);
    }

    /// <summary>
    /// Each row gives the publisher omnidesk settings with one part missing: no groupId, or a blank
    /// subject.
    /// </summary>
    [Theory]
    [InlineData("{emailSubject:'S'}", "Invalid groupId")]
    [InlineData("{groupId:3,emailSubject:' '}", "Invalid email subject.")]
    public async Task Legacy_feedback_is_refused_without_the_omnidesk_group_or_subject(string omnidesk, string message)
    {
        // The config hub copy that HostFixture made for this run; the host reads it, so this edit
        // affects the call below.
        var path = host.Services.GetRequiredService<IConfiguration>()["ConfigHub:FilePath"]!;
        var hub = JObject.Parse(await System.IO.File.ReadAllTextAsync(path));
        // The entry is keyed by this publisher's id, so other tests' publishers keep their
        // settings.
        hub[_pub.ToString()] = new JObject { ["omnidesk"] = JObject.Parse(omnidesk) };
        await System.IO.File.WriteAllTextAsync(path, hub.ToString());

        // This path refuses with an ArgumentException, not a validation failure.
        var refused = await Assert.ThrowsAsync<ArgumentException>(() => Legacy(new() { Email = "a@b.ru", Message = "m" }));

        Assert.Equal(message, refused.Message);
        // No feedback row is stored when the settings are refused.
        await host.Db(async db => Assert.False(await db.CustomerFeedbacks.AnyAsync(f => f.PublisherId == _pub)));
    }
}
