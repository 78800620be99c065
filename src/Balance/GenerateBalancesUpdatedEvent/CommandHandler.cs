/*
 * Publishes one bus message carrying a publisher id and the list of customer ids whose balances
 * were updated. Nothing is sent when the list is empty.
 */
using MediatR;
using PublisherBackend.CustomerManagement.Contracts.Balance.GenerateBalancesUpdatedEvent;
using PublisherBackend.CustomerManagement.Events.Balance.CustomersBalancesUpdated;

namespace PublisherBackend.CustomerManagement.Balance.GenerateBalancesUpdatedEvent;

public class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly Core.RabbitMqTransport.IBusPublisher<EventOut> _bus;

    public CommandHandler(Core.RabbitMqTransport.IBusPublisher<EventOut> bus)
    {
        _bus = bus;
    }
    
    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        if (request.CustomersIds.Any())
        {
            await _bus.Publish(new EventOut(request.PublisherId, request.CustomersIds));
        }
    }
}
