/*
 * Validation rules for delete-customers requests. The obsolete DeleteCustomersRequest must have a
 * publisher, an initiator and a non-empty id array. Command is checked only for publisher and
 * customer ids.
 */
using FluentValidation;
using PublisherBackend.CustomerManagement.Contracts.DeleteCustomers;

namespace PublisherBackend.CustomerManagement.DeleteCustomers;

[Obsolete("Use PublisherBackend.CustomerManagement.Contracts.DeleteCustomers.Command request")]
public sealed class DeleteCustomersRequestValidator : AbstractValidator<DeleteCustomersRequest>
{
	public DeleteCustomersRequestValidator()
	{
		RuleFor(x => x.PublisherId)
			.NotEqual(Guid.Empty)
			.WithMessage("Publisher ID is missed.");
		RuleFor(x => x.Initiator)
			.NotEmpty()
			.WithMessage("Initiator information is missed.");
		RuleFor(x => x.CustomersIds)
			.Must(x => x.Length > 0)
			.WithMessage("Request must contains at least 1 customer ID.");
	}
}

public class Validator : AbstractValidator<Command>
{
    public Validator()
    {
        // NotEmpty on a Guid rejects Guid.Empty. On CustomersIds it rejects null as well as empty,
        // and both rules report "missing".
        RuleFor(x => x.PublisherId).NotEmpty().WithMessage("missing");
        RuleFor(x => x.CustomersIds).NotEmpty().WithMessage("missing");
    }
}
