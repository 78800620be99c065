/*
 * Builds the web host for the customer-management module and the Stubs assembly, then exposes
 * three POST routes that drive the module over HTTP. /requests/{type} turns the body into the
 * named request type and sends it through MediatR. /services/{name}/{method} calls an interface
 * method by reflection with a JSON array of arguments. /feedback/submissions turns a multipart
 * form into a ProcessSubmissionCommand. At startup the stub server is started and the database
 * schema is created when absent. A middleware registered ahead of the routes maps their exceptions
 * to status codes with a JSON body. One set of Newtonsoft settings is used throughout, so enums
 * travel as strings both ways.
 */
using System.Reflection;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Core.Exceptions;
using PublisherBackend.CustomerManagement;
using PublisherBackend.CustomerManagement.Feedback.ProcessSubmission;
using PublisherBackend.CustomerManagement.SberId.Exceptions;
using PublisherBackend.Storage;
using Stubs;

var builder = WebApplication.CreateBuilder(args);
// Each of these settings is read as a path relative to the content root and stored back as an
// absolute one; an already rooted value is kept, since Path.Combine returns a rooted second
// argument unchanged. A missing key makes Path.Combine throw at startup.
foreach (var key in new[] { "ConfigHub:FilePath", "Stubs:AssetsPath", "Stubs:DataPath", "sberIdCertificatePath" })
    builder.Configuration[key] = Path.Combine(builder.Environment.ContentRootPath, builder.Configuration[key]!);
builder.Services.AddCustomerManagement(builder.Configuration).AddStubs(builder.Configuration);
var app = builder.Build();
// Started with the built app's configuration, which already holds the rewritten paths.
await StubServer.StartAsync(app.Configuration, app.Logger);
// The context is resolved from a scope of its own and disposed with it. EnsureCreated builds the
// schema only when the database does not exist and applies no migrations.
using (var scope = app.Services.CreateScope())
    scope.ServiceProvider.GetRequiredService<PublisherBackendDbContext>().Database.EnsureCreated();

// StringEnumConverter makes enums read and write as their names, so a CustomerFeedbackNodeType
// arrives as "Section" rather than a number.
var json = new JsonSerializerSettings { Converters = { new StringEnumConverter() } };
// Request types are looked up in these two assemblies only, in this order.
var assemblies = new[] { typeof(AssemblyMarker).Assembly, typeof(StubsMarker).Assembly };

app.Use(async (context, next) =>
{
    // Registered before the routes, so it wraps every endpoint mapped below.
    try { await next(); }
    catch (Exception e)
    {
        // Methods called through MethodInfo.Invoke throw wrapped in TargetInvocationException, so
        // one level is unwrapped before the switch. The switch takes the first pattern that fits,
        // and any type not listed becomes 500 with the message. Validation errors are sent as a
        // list of property name and message pairs.
        e = e is TargetInvocationException { InnerException: { } inner } ? inner : e;
        (int status, object body) = e switch
        {
            ValidationException v => (400, (object)v.Errors.Select(f => new { f.PropertyName, f.ErrorMessage })),
            NotValidException v => (400, v.Errors.Select(f => new { f.PropertyName, f.ErrorMessage })),
            NotFoundException or SberIdNotFoundException => (404, new { e.Message }),
            SberIdBadRequestException => (400, new { e.Message }),
            SberIdUnauthorizedException or SubmissionRequiresAuthorizationException => (401, new { e.Message }),
            SberIdForbiddenException => (403, new { e.Message }),
            _ => (500, new { e.Message })
        };
        context.Response.StatusCode = status;
        await context.Response.WriteAsync(JsonConvert.SerializeObject(body, json));
    }
});

// The body is read whole as a string, deserialized into the request type, and the handler's result
// is returned as JSON text.
app.MapPost("/requests/{type}", async (string type, HttpRequest http, IMediator mediator) =>
{
    // Assembly.GetType needs the namespace-qualified name, for example
    // PublisherBackend.CustomerManagement.Feedback.GetNodesPage.Query. A nested type takes a plus
    // sign before its own name. The first assembly that knows the name wins.
    var requestType = assemblies.Select(a => a.GetType(type)).FirstOrDefault(t => t != null);
    if (requestType == null) return Results.NotFound(type);
    var request = JsonConvert.DeserializeObject(await new StreamReader(http.Body).ReadToEndAsync(), requestType, json)!;
    return Results.Text(JsonConvert.SerializeObject(await mediator.Send(request), json), "application/json");
});

app.MapPost("/services/{name}/{method}", async (string name, string method, HttpRequest http, IServiceProvider services) =>
{
    // Only interfaces of the module's assembly are searched, by short name, and the first match is
    // taken.
    var serviceType = typeof(AssemblyMarker).Assembly.GetTypes().FirstOrDefault(t => t.IsInterface && t.Name == name);
    if (serviceType == null) return Results.NotFound(name);
    var args = JArray.Parse(await new StreamReader(http.Body).ReadToEndAsync());
    // A method fits when the array supplies at least its required parameters, not counting
    // optional ones or a CancellationToken, and no more values than it has parameters; among
    // overloads the first that fits is used. Example: for Get(string customerId, Guid publisherId,
    // CancellationToken ct = default), two or three items fit, one does not.
    var target = serviceType.GetMethods().FirstOrDefault(m => m.Name == method
        && m.GetParameters().Count(p => !p.IsOptional && p.ParameterType != typeof(CancellationToken)) <= args.Count
        && m.GetParameters().Length >= args.Count);
    if (target == null) return Results.NotFound(method);
    // Arguments are bound by position with the shared settings. A parameter past the end of the
    // array gets CancellationToken.None if it is a token, otherwise its declared default.
    var values = target.GetParameters().Select((p, i) => i < args.Count ? args[i].ToObject(p.ParameterType, JsonSerializer.Create(json))
        : p.ParameterType == typeof(CancellationToken) ? CancellationToken.None : p.DefaultValue).ToArray();
    // The service comes from the request's provider, so scoped services live for this request.
    object? result = target.Invoke(services.GetRequiredService(serviceType), values);
    // An async method is awaited here. A Task<T> result is read through the Result property of the
    // runtime task type, and a plain Task gives null, sent as the text null.
    if (result is Task task)
    {
        await task;
        result = target.ReturnType.IsGenericType ? task.GetType().GetProperty("Result")!.GetValue(task) : null;
    }
    return Results.Text(JsonConvert.SerializeObject(result, json), "application/json");
});

app.MapPost("/feedback/submissions", async (HttpRequest http, IMediator mediator) =>
{
    var form = await http.ReadFormAsync();
    // Only form keys and file field names that parse as GUIDs become node values, so publisherId
    // and customerId stay out. A text field sent twice under one GUID gives one entry with both
    // strings. Text and files under the same GUID give two entries with one key, and ToDictionary
    // then throws ArgumentException, answered with 500.
    var values = form.Keys.Where(k => Guid.TryParse(k, out _))
        .Select(k => (Key: Guid.Parse(k), Values: form[k].Select(v => (object)v!)))
        .Concat(form.Files.GroupBy(f => f.Name).Where(g => Guid.TryParse(g.Key, out _))
            .Select(g => (Key: Guid.Parse(g.Key), Values: g.Select(f => (object)f))))
        .ToDictionary(x => x.Key, x => (IReadOnlyCollection<object>)x.Values.ToArray());
    // Guid.Parse throws when publisherId is missing or is not a GUID, which the middleware answers
    // with 500. An empty customerId is passed on as null.
    var command = new ProcessSubmissionCommand(Guid.Parse(form["publisherId"]!),
        string.IsNullOrEmpty(form["customerId"]) ? null : form["customerId"].ToString(), values);
    return Results.Text(JsonConvert.SerializeObject(await mediator.Send(command), json), "application/json");
}).DisableAntiforgery();

app.Run();

public partial class Program;
