/*
 * Record stating whether a GourmetPosFunction is allowed between two document types, with its
 * permission details.
 */
namespace Zenvitor.PosGourmet.Infrastructure;

public sealed record GourmetPosFunctionPermission(
    GourmetPosFunction Function,
    string SourceDocumentType,
    string DestinationDocumentType,
    bool Allowed,
    string? RequiredPermission,
    string? GrantedBy);
