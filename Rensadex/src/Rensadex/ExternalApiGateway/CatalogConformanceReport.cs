namespace Rensadex.ExternalApiGateway;

/// <summary>
/// The outcome of a conformance check of the catalog named by CatalogRef: conformant when it found
/// no issue.
/// </summary>
public sealed record CatalogConformanceReport(string CatalogRef, IReadOnlyList<CatalogConformanceIssue> Issues)
{
    public bool Conformant => Issues.Count == 0;
}

/// <summary>One broken rule, and the capability, descriptor or driver that breaks it.</summary>
public sealed record CatalogConformanceIssue(string Rule, string Subject, string Message);
