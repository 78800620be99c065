/*
 * Checks a node's destination settings. A node without a destination passes; any other destination
 * is allowed only on a section, and its def then goes to the validator for that destination type.
 */
using FluentValidation.Results;
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerManagement.Extensions;
using PublisherBackend.CustomerManagement.FeedbackConfiguration.Validators.DestinationDefValidators;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.FeedbackConfiguration.Validators;

/// <summary>Only a section may have a destination; its def is checked for the destination type.</summary>
public sealed class NodeDestinationDefValidator
{
    public void Validate(CustomerFeedbackNodeType type, CustomerFeedbackNodeDestinationType destinationType, JObject? destinationDef, Guid? parentId)
    {
        // None returns before the node type is read, so any node type may have None, whatever
        // destinationDef holds.
        if (destinationType == CustomerFeedbackNodeDestinationType.None)
        {
            return;
        }

        // Example: a TextBlock with destination Email fails here as destinationType invalid,
        // before its def is read.
        if (type != CustomerFeedbackNodeType.Section)
        {
            throw new ValidationFailure("destinationType", "invalid").ToException();
        }

        // The ! only silences the nullable warning: a null def reaches the destination validator
        // as null. Destination values other than Email and Omnidesk are refused.
        INodePropertyValidator validator = destinationType switch
        {
            CustomerFeedbackNodeDestinationType.Email => new EmailDestinationValidator(destinationDef!),
            CustomerFeedbackNodeDestinationType.Omnidesk => new OmnideskDestinationValidator(destinationDef!),
            _ => throw new ValidationFailure("destinationType", "invalid").ToException()
        };
        validator.Validate();
    }
}
