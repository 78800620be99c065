using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;

namespace PublisherBackend.CustomerManagement.Tests;

[Collection("host")]
public sealed class TagTests(HostFixture host)
{
    private const string Create = "/requests/PublisherBackend.CustomerManagement.Tag.Management.Create.Command";

    [Fact]
    public async Task Create_through_the_host_answers_the_tag_and_refuses_an_empty_name()
    {
        var client = host.CreateClient();
        var publisherId = Guid.NewGuid();

        var created = await client.PostAsJsonAsync(Create, new { PublisherId = publisherId, Name = " VIP ", CreatedBy = "admin" });
        var tag = JObject.Parse(await created.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        Assert.Equal(publisherId, tag["PublisherId"]!.Value<string>() is { } id ? Guid.Parse(id) : Guid.Empty);

        var refused = await client.PostAsJsonAsync(Create, new { PublisherId = publisherId, Name = "", CreatedBy = "admin" });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("missing", await refused.Content.ReadAsStringAsync());
    }
}
