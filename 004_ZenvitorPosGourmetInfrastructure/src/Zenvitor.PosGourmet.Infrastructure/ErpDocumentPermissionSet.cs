/*
 * Holds the set of action names granted for one document type and answers case-insensitive
 * membership checks on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenvitor.PosGourmet.Infrastructure;

public sealed class ErpDocumentPermissionSet
{
    private readonly HashSet<string> _actions;

    internal ErpDocumentPermissionSet(string documentType, IEnumerable<string> actions)
    {
        DocumentType = documentType;
        // Blank or whitespace-only actions are dropped, and duplicates that differ only by case
        // collapse into one entry, so "Edit" and "edit" count once.
        _actions = actions.Where(x => !string.IsNullOrWhiteSpace(x)).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    public string DocumentType { get; }
    /// <summary>
    /// Builds a new array, sorted case-insensitively, on every read; the stored set itself is never
    /// exposed.
    /// </summary>
    public IReadOnlyCollection<string> Actions => _actions.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();

    public bool Allows(string action) => _actions.Contains(action);
    /// <summary>
    /// An empty argument list returns false.
    /// </summary>
    public bool AllowsAny(params string[] actions) => actions.Any(Allows);
}
