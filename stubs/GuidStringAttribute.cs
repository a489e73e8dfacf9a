// Stand-in for GuidStringAttribute of the maker's Jalnovik.ComponentModel.DataAnnotations package.
using System;
using System.ComponentModel.DataAnnotations;

namespace Jalnovik.ComponentModel.DataAnnotations;

/// <summary>
/// Valid when the value is null, or a string that parses as a <see cref="Guid"/> in the given format.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
public sealed class GuidStringAttribute(string format) : ValidationAttribute("The {0} field must be a Guid in the format \"" + format + "\".")
{
    public string Format { get; } = format;

    public override bool IsValid(object? value) =>
        value is null || (value is string text && Guid.TryParseExact(text, Format, out _));
}
