/*
 * Validates a section definition by running three JObjectValidator checks in order:
 * isVisibleToAnonymous as a boolean, title as a string and description as a string.
 */
using System;
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerManagement.FeedbackConfiguration.Validators;

namespace PublisherBackend.CustomerManagement.FeedbackConfiguration.Validators.DefValidators;

public sealed class SectionNodeValidator : INodePropertyValidator
{
    private readonly INodePropertyValidator _isVisibleToAnonymousValidator;
    private readonly INodePropertyValidator _titleValidator;
    private readonly INodePropertyValidator _descriptionValidator;

    public SectionNodeValidator(JObject def)
    {
        // isVisibleToAnonymous and description pass true as the fourth argument, while title omits
        // it, so title is checked differently from the other two.
        _isVisibleToAnonymousValidator = new JObjectValidator(def, "isVisibleToAnonymous", JTokenType.Boolean, true);
        _titleValidator = new JObjectValidator(def, "title", JTokenType.String);
        _descriptionValidator = new JObjectValidator(def, "description", JTokenType.String, true);
    }

    public void Validate()
    {
        _isVisibleToAnonymousValidator.Validate();
        _titleValidator.Validate();
        _descriptionValidator.Validate();
    }
}
