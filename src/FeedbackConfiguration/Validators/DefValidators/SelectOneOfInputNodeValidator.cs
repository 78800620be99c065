/*
 * Validates a select-one-of input definition with the same title and isRequired checks that
 * InputNodeValidator makes, built directly here. It adds a check that selectOptions is an array,
 * and the three run in that order.
 */
using System;
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerManagement.FeedbackConfiguration.Validators;

namespace PublisherBackend.CustomerManagement.FeedbackConfiguration.Validators.DefValidators;

public sealed class SelectOneOfInputNodeValidator : INodePropertyValidator
{
    private readonly INodePropertyValidator _titleValidator;
    private readonly INodePropertyValidator _isRequiredValidator;
    private readonly INodePropertyValidator _selectOptionsValidator;

    public SelectOneOfInputNodeValidator(JObject def)
    {
        _titleValidator = new JObjectValidator(def, "title", JTokenType.String);
        _isRequiredValidator = new JObjectValidator(def, "isRequired", JTokenType.Boolean);
        _selectOptionsValidator = new JObjectValidator(def, "selectOptions", JTokenType.Array);
    }

    public void Validate()
    {
        _titleValidator.Validate();
        _isRequiredValidator.Validate();
        _selectOptionsValidator.Validate();
    }
}
