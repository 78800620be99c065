using System.Collections.Immutable;
using FluentValidation;
using FluentValidation.Results;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.Feedback.ProcessSubmission;

public sealed class ProcessSubmissionCommandHandler(
    PublisherBackendDbContext dbContext,
    IMediator mediator) : IRequestHandler<ProcessSubmissionCommand, Guid>
{
    private readonly PublisherBackendDbContext _dbContext = dbContext;
    private readonly IMediator _mediator = mediator;

    public async Task<Guid> Handle(ProcessSubmissionCommand request, CancellationToken ct)
    {
        var nodeIds = request.FormValues.Keys;

        // Мы должны убедиться, что каждая нода, которую нам прислали в запросе, существует
        var nodes = await _dbContext.CustomerFeedbackNodes
            .AsNoTracking()
            .Where(cfn => nodeIds.Contains(cfn.Id))
            .ToDictionaryAsync(cfn => cfn.Id, cfn => cfn, ct);

        // Keys are unique, so a count mismatch means some sent key has no stored node. One unknown
        // key rejects the whole submission instead of being dropped silently.
        if (nodeIds.Count() != nodes.Count)
            throw new ValidationException([ new ValidationFailure("@", "sentKeysHasNoMatchingNodes") ]);

        // This lookup cannot fail, because every node was fetched by a key taken from FormValues.
        var nodesWithValues = nodes.Select(n => new FeedbackNodeWithValues(n.Value, request.FormValues[n.Key])).ToImmutableArray();

        // На этом этапе мы убеждаемся, что все значения соответствуют нодам.
        // Как правило, здесь мы валидируем только простые значения и типы - например, длину, формат и обязательность заполнения.
        var validationResults = await _mediator.Send(new GetSubmissionValidationResults.Query(nodesWithValues), ct);

        if (validationResults.Any())
            throw new ValidationException(validationResults);

        // На этом этапе мы выделяем из всех нод ноды с типом "Section", и приводим их к типизированному Def.
        // Нода типа "Section" показывается пользователю в форме как отдельная секция - со своими подпунктами.
        // Один пользватель может выбрать только одну секцию для одного сабмита.
        // Почему мы вообще выбрали такой путь, а не свести сразу все секции воедино? Потому что структура может быть древовидной:
        // Потенциально в форме могут быть секции внутри секций и ChoiceCheckbox внутри MultilineText внутри ChoiceRadio внутри ChoiceRadio.
        // Вероятно, в каждом этом случае нам потребуются разные дополнительные данные, а структуризировать данные мы будем только в
        // случае, если бэк должен будет сделать с этими данными что-то определённое.
        IReadOnlyCollection<FeedbackNodeWithValues> sections;

        try
        {
            sections = await _mediator.Send(new GetSectionsFromSubmission.Query(nodesWithValues), ct);
        }
        catch (GetSectionsFromSubmission.SectionsStructureInvalidException)
        {
            // Этот эксепшн сработает только в том случае, если нода без ParentId указывает на нод из другого сабмита
            // (такого случиться не должно, потому что иначе записываться будет только первая в списке секция).
            throw new ValidationException([ new ValidationFailure("@", "sectionsStructureInvalid") ]);
        }

        // Only the first section that has a destination is used. Destinations on any later
        // sections are ignored.
        var destination = sections
            .Select(n => new { n.Node.DestinationType, n.Node.DestinationDef } )
            .FirstOrDefault(d => d.DestinationType != CustomerFeedbackNodeDestinationType.None);

        // Разрешено создавать ноды без куда-либо для того, чтобы позволять юзерам переключаться между секциями с уже введёнными полями.
        // Однако, если ни одна секция не имеет куда-либо, мы вызовем эксепшн.
        if (destination == null)
            throw new ValidationException([ new ValidationFailure("@", "noDestinationForGivenSections") ]);

        // При условии, что все секции одинаково настроены, поле IsVisibleToAnonymous будет одинаковым во всех.
        var isVisibleToAnonymous = sections.Select(n => n.Node.Def["isVisibleToAnonymous"]?.Value<bool?>()).FirstOrDefault(v => v != null);
        // An anonymous request is accepted only when some section explicitly sets
        // isVisibleToAnonymous to true. A missing or false flag requires a CustomerId.
        if (isVisibleToAnonymous != true && request.CustomerId == null)
            throw new SubmissionRequiresAuthorizationException();

        // Здесь мы на основе всех полученных нодов вырабатываем контент, который будет использован для заполнения шаблона.
        // Это тот же массив нодов, но с разделением на "кастомные" (заполняемые пользователем) и "системные".
        // На системных нодах отображается label, но не записавшиеся значения. Используются для заполнения данных для "Отправить куда-нибудь".
        var content = await _mediator.Send(new GetContentFromSubmission.Query(sections, nodesWithValues), ct);

        // Если человек не залогинен, мы никак не можем узнать, как с ним связываться, если будем отправлять в Omnidesk.
        if (request.CustomerId == null && content.SuggestedUserEmail == null && content.SuggestedUserPhone == null)
            throw new ValidationException([ new ValidationFailure("@", "notEnoughUserData") ]);

        // Stays null for anonymous users and when the fraud lookup returns no result.
        string? suggestedCustomerFraudLevel = null;

        // Получаем информацию по автомату, если пользователь залогинен
        if (request.CustomerId != null)
        {
            var customerFraudResult = await _mediator.Send(new
                    GetCustomerFraudLevelString.Query(request.CustomerId, request.PublisherId),
                ct);

            suggestedCustomerFraudLevel = customerFraudResult?.Level;
        }

        // Определяем тип коммуникации
        IRequest sendCommand = destination.DestinationType switch
        {
            CustomerFeedbackNodeDestinationType.Email =>
                new SendSubmissionViaEmail.Command(
                    request.CustomerId,
                    content,
                    destination.DestinationDef.ToObject<SendSubmissionViaEmail.DestinationDef>()!),
            CustomerFeedbackNodeDestinationType.Omnidesk => new SendSubmissionViaOmnidesk.Command(
                request.CustomerId,
                content,
                // DestinationDef уже был провалидирован при внесении в кабинет, поэтому мы можем явно привести его к модели.
                destination.DestinationDef.ToObject<SendSubmissionViaOmnidesk.DestinationDef>()!,
                suggestedCustomerFraudLevel),
            _ => throw new ArgumentOutOfRangeException(nameof(destination.DestinationType))
        };

        await _mediator.Send(sendCommand, ct);

        // This id is newly generated here; it is neither stored nor linked to the sent message.
        return Guid.NewGuid();
    }
}

/// <summary>
/// Thrown when a request without a CustomerId reaches sections not marked as visible to anonymous
/// users.
/// </summary>
public sealed class SubmissionRequiresAuthorizationException : Exception;
