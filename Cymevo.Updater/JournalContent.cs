namespace Cymevo.Updater;

/// <summary>
/// What a journal yields: the committed preparation (or only the valid prefix of a torn one) and
/// whether its completion record stands.
/// </summary>
internal sealed class JournalContent
{
	/// <summary>The preparation, or the valid prefix of one whose own write was torn off.</summary>
	public required UpdatePlan Plan { get; init; }
	/// <summary>Whether the completion record stands: the preparation finished and nothing has been recorded since.</summary>
	public required bool Committed { get; init; }
	/// <summary>Why the journal's content is not whole, when it is not; null for a journal whole to its end.</summary>
	public required string? Corruption { get; init; }
	/// <summary>How many bytes of the file carry the valid chain.</summary>
	public required int ValidBytes { get; init; }
	/// <summary>How long the file is on the volume, the damaged tail included.</summary>
	public required int TotalBytes { get; init; }
}
