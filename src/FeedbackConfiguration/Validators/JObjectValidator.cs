using FluentValidation.Results;
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerManagement.Extensions;

namespace PublisherBackend.CustomerManagement.FeedbackConfiguration.Validators;

/// <summary>The property must be there (unless optional) and of the given token type.</summary>
public sealed class JObjectValidator(JObject jObject, string property, JTokenType type, bool isOptional = false) : IJObjectValidator
{
    public JObject JObject { get; } = jObject;
    public string Property { get; } = property;

    public void Validate()
    {
        var token = JObject?[Property];
        // An explicit JSON null counts the same as a missing property, so optional properties may
        // also be null.
        if (token is null || token.Type == JTokenType.Null)
        {
            if (isOptional) return;
            throw new ValidationFailure(Property, "missing").ToException();
        }

        // Token types must match exactly; for example an Integer token fails where Float is
        // expected.
        if (token.Type != type)
        {
            throw new ValidationFailure(Property, "invalid").ToException();
        }
    }
}

/// <summary>The array that the inner validator checks must hold only items of the given token type.</summary>
public sealed class JObjectArrayValidator(IJObjectValidator arrayValidator, bool allowEmpty, JTokenType itemType) : IJObjectValidator
{
    public JObject JObject => arrayValidator.JObject;
    public string Property => arrayValidator.Property;

    public void Validate()
    {
        // The inner check runs first. If it passes a token that is not an array, the cast below
        // gives null and the item checks are skipped.
        arrayValidator.Validate();
        var items = JObject?[Property] as JArray;
        if (items is null) return; // optional and left out
        // An empty array is reported as "missing", the same as an absent required property.
        if (!allowEmpty && items.Count == 0)
        {
            throw new ValidationFailure(Property, "missing").ToException();
        }

        if (items.Any(x => x.Type != itemType))
        {
            throw new ValidationFailure(Property, "invalid").ToException();
        }
    }
}
