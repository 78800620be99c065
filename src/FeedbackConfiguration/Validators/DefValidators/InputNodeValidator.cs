/*
 * Holds the checks shared by input definitions: title paired with JTokenType.String and isRequired
 * with JTokenType.Boolean. Files, select-receipt and single-line text validators reuse it.
 */
using System;
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerManagement.FeedbackConfiguration.Validators;

namespace PublisherBackend.CustomerManagement.FeedbackConfiguration.Validators.DefValidators;

public sealed class InputNodeValidator : INodePropertyValidator
{
    private readonly INodePropertyValidator _titleValidator;
    private readonly INodePropertyValidator _isRequiredValidator;

    public InputNodeValidator(JObject def)
    {
        _titleValidator = new JObjectValidator(def, "title", JTokenType.String);
        _isRequiredValidator = new JObjectValidator(def, "isRequired", JTokenType.Boolean);
    }

    public void Validate()
    {
        _titleValidator.Validate();
        _isRequiredValidator.Validate();
    }
}
