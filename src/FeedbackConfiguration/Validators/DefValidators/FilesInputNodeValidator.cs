/*
 * Validates a files input definition with the shared InputNodeValidator checks on title and
 * isRequired. It then adds JObjectValidator checks on maxCount as an integer and allowedTypes as
 * an array, run in that order.
 */
using System;
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerManagement.FeedbackConfiguration.Validators;

namespace PublisherBackend.CustomerManagement.FeedbackConfiguration.Validators.DefValidators;

public sealed class FilesInputNodeValidator : INodePropertyValidator
{
    private readonly INodePropertyValidator _inputNodeValidator;
    private readonly INodePropertyValidator _maxCountValidator;
    private readonly INodePropertyValidator _allowedTypesValidator;

    public FilesInputNodeValidator(JObject def)
    {
        _inputNodeValidator = new InputNodeValidator(def);
        _maxCountValidator = new JObjectValidator(def, "maxCount", JTokenType.Integer);
        _allowedTypesValidator = new JObjectValidator(def, "allowedTypes", JTokenType.Array);
    }

    public void Validate()
    {
        _inputNodeValidator.Validate();
        _maxCountValidator.Validate();
        _allowedTypesValidator.Validate();
    }
}
