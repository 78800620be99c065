/*
 * Validates an email destination in two stages. First, the emails key must be an array whose items
 * are strings. Then each address goes through EmailTemplateValidator.
 */
using FluentValidation;
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerManagement.FeedbackConfiguration.Validators;

namespace PublisherBackend.CustomerManagement.FeedbackConfiguration.Validators.DestinationDefValidators;

public sealed class EmailDestinationValidator : INodePropertyValidator
{
    private readonly IJObjectValidator _emailsValidator;

    public EmailDestinationValidator(JObject destinationDef)
    {
        _emailsValidator = new JObjectArrayValidator(
            new JObjectValidator(destinationDef, "emails", JTokenType.Array),
            false,
            JTokenType.String);
    }

    public void Validate()
    {
        _emailsValidator.Validate();
        // Reads the array only after the structure checks, then maps it onto the record;
        // Newtonsoft matches the emails key to Emails case-insensitively.
        var emails = _emailsValidator.JObject.ToObject<EmailsDestinationDef>()!.Emails;
        foreach (string email in emails)
        {
            // ValidateAndThrow raises a ValidationException on the first failing address, so later
            // addresses are not checked.
            new EmailTemplateValidator().ValidateAndThrow(email);
        }
    }

    private record EmailsDestinationDef(IReadOnlyCollection<string> Emails);
}
