using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore;
using Jalnovik.ComponentModel.DataAnnotations;

namespace Jalnovik.DevTools.AspNetCore;

/// <summary>
/// Represents a diagnostic item that can be monitored and sorted by priority.
/// </summary>
public class DiagnosticItem
{
    /// <summary>Gets the unique identifier for the diagnostic item.</summary>
    [Key, GuidString("D"), StringSyntax("GuidFormat"), Unicode(false), StringLength(36, MinimumLength = 36)]
    public string Id { get; set; } = Guid.CreateVersion7().ToString("D");

    /// <summary>Gets or sets the name of the diagnostic item.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Gets or sets the description of what this diagnostic check monitors.</summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>Gets or sets the priority level of this diagnostic item.</summary>
    public int Priority { get; set; }

    /// <summary>Gets or sets a value indicating whether this diagnostic item is currently active.</summary>
    public bool IsActive { get; set; }

    /// <summary>Gets or sets the category of this diagnostic item.</summary>
    public string Category { get; set; } = string.Empty;

    /// <summary>Gets or sets the date and time when this diagnostic item was created.</summary>
    public DateTime CreatedAt { get; set; }
}
