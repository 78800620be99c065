/*
 * Validates a feedback request. Email and message are required and length-bounded, and consent
 * must be true only when the options require it. A supplied receipt id must resolve through the
 * mediator, and at most one of the two campaign-code shapes may be set.
 */
using System;
using System.Text.RegularExpressions;
using Core.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.Extensions.Options;
using Platform.Receipts.Contracts.Universal.GetById;
using Platform.Receipts.Primitives;

namespace PublisherBackend.CustomerManagement.Feedback.Legacy;

public class FeedbackRequestValidator : AbstractValidator<FeedbackRequest>
{
    public FeedbackRequestValidator(IMediator mediator, IOptions<FeedbackRequestPropertyOptions> options)
    {
        RuleFor(x => x.Email)
            .NotNull()
                .WithMessage("missing")
            .MaximumLength(100)
            .Matches(new Regex(@"^[\w-\.]+@([\w-]+\.)+[\w-]{2,4}$"))
                .WithMessage("invalid");

        // When IsRequired is false, the rule is skipped entirely, so an unchecked consent passes.
        RuleFor(x => x.IsAgreeConsent)
            .Must(x => x)
            .When(_ => options.Value.IsAgreeConsent.IsRequired)
            .WithMessage("missing");

        RuleFor(x => x.Message)
            .NotEmpty()
                .MinimumLength(1)
                .MaximumLength(10000)
            .WithMessage("invalid");

        When(x => x.ReceiptId is not null, () =>
        {
            // The query result is discarded. Only NotFoundException marks the id invalid, and
            // other exceptions propagate. Because this rule is asynchronous, the validator must be
            // run with ValidateAsync.
            RuleFor(x => x.ReceiptId).MustAsync(async (id, cancellationToken) =>
            {
                try
                {
                    await mediator.Send(new Query(id!.Value), cancellationToken);
                    return true;
                }
                catch (NotFoundException)
                {
                    return false;
                }
            }).WithMessage("invalid");
        });

        // Together with the next block, this fails a request that carries both
        // ReceiptItemCampaigns and ReceiptCampaignCodes, with an error reported on each.
        When(x => x.ReceiptItemCampaigns is not null, () =>
        {
            RuleFor(x => x.ReceiptCampaignCodes)
                .Null()
                .WithMessage("invalid");
        });

        When(x => x.ReceiptCampaignCodes is not null, () =>
        {
            RuleFor(x => x.ReceiptItemCampaigns)
                .Null()
                .WithMessage("invalid");
        });
    }
}
