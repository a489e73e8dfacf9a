// Stand-in for GuidStringAttribute of the maker's Jalnovik.ComponentModel.DataAnnotations package.
using System;
using System.ComponentModel.DataAnnotations;

namespace Jalnovik.ComponentModel.DataAnnotations;

/// <summary>
/// Valid when the value is null, or a string that parses as a <see cref="Guid"/> in the given format.
/// </summary>
public sealed class GuidStringAttribute(string format) : ValidationAttribute
{
    public override bool IsValid(object? value) =>
        value is null || (value is string text && Guid.TryParseExact(text, format, out _));
}
