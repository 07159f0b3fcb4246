using System.Text.Json.Nodes;
using Cymevo.Licensing;

namespace Cymevo.Updater;

/// <summary>
/// The whole of one update: the desired release, its signed manifest, and the directory which holds its content.
/// </summary>
public sealed class UpdateJob
{
	/// <summary>
	/// The ceiling on the installations one request may remove.
	/// </summary>
	public const int MaxRemovals = 8;

	/// <summary>The ordinary update.</summary>
		public UpdateJob(
		ReleaseRequest request,
		byte[] manifestBytes,
		byte[] signatureFileBytes,
		string contentDirectory) : this(UpdateJobKind.CymeVo, request, manifestBytes, signatureFileBytes, contentDirectory)
		{ ArgumentNullException.ThrowIfNull(request); }

	/// <summary>
	/// The installations removed after a successful installation. No release may be named twice.
	/// </summary>
	public IReadOnlyList<InstallationRemoval> Removals { get; init; } = [];

	/// <summary>
	/// All three public entry points come through here. Only the launcher's setup passes a null
	/// request.
	/// </summary>
	private UpdateJob(
		UpdateJobKind kind,
		ReleaseRequest? request,
		byte[] manifestBytes,
		byte[] signatureFileBytes,
		string contentDirectory)
	{
		ArgumentNullException.ThrowIfNull(manifestBytes);
		ArgumentNullException.ThrowIfNull(signatureFileBytes);
		ArgumentNullException.ThrowIfNull(contentDirectory);

		Kind = kind;
		Request = request;
		// The bytes are cloned, so changes the caller makes afterwards cannot alter what gets
		// validated.
		ManifestBytes = (byte[])manifestBytes.Clone();
		SignatureFileBytes = (byte[])signatureFileBytes.Clone();
		ContentDirectory = contentDirectory;
	}

	public static UpdateJob ForLauncherSelfUpdate(string releaseId, byte[] manifestBytes, byte[] signatureFileBytes, string contentDirectory)
		=> new(UpdateJobKind.LauncherSelfUpdate, ReleaseRequest.ForLauncher(releaseId), manifestBytes, signatureFileBytes, contentDirectory);

	/// <summary>
	/// The launcher's setup. It names no release; it carries the <see cref="HelperImageSha256"/> of the helper it is to run with.
	/// </summary>
	public static UpdateJob ForLauncherSetup(byte[] manifestBytes, byte[] signatureFileBytes, string contentDirectory, string helperImageSha256)
	{
		// Only null is refused here. The 64 lowercase hex format is checked by Problem.
		ArgumentNullException.ThrowIfNull(helperImageSha256);
		return new(UpdateJobKind.LauncherSetup, null, manifestBytes, signatureFileBytes, contentDirectory) { HelperImageSha256 = helperImageSha256 };
	}

	public UpdateJobKind Kind { get; }

	/// <summary>
	/// The desired release. Null for the launcher's setup.
	/// </summary>
	public ReleaseRequest? Request { get; }
	public string ContentDirectory { get; }

	/// <summary>
	/// The sha256 of the helper the setup is to run with; required for the launcher's setup.
	/// </summary>
	public string? HelperImageSha256 { get; private init; }

	/// <summary>
	/// Whether the update is to replace a classic installation.
	/// </summary>
	public bool ReplaceClassic { get; init; }

	internal byte[] ManifestBytes { get; }
	internal byte[] SignatureFileBytes { get; }

	/// <summary>
	/// Names a removal request which does not hold together, or null.
	/// </summary>
	internal string? RemovalsProblem()
	{
		// The property defaults to empty, but an init can still set it to null.
		if (Removals == null) return "the removals are missing";
		// The count is checked before any entry, so nine well-formed removals are still refused.
		if (Removals.Count > MaxRemovals) return $"more than {MaxRemovals} installations are named for removal";

		// Ordinal: ids are compared exactly as given.
		var named = new HashSet<string>(StringComparer.Ordinal);
		foreach (var removal in Removals)
		{
			if (removal == null) return "an installation named for removal is missing";
			if (!PayloadGrammar.IsUuid(removal.ReleaseId)) return "a release_id named for removal is not a lowercase hyphenated UUIDv7";

			// The release being installed can never be removed as well.
			if (string.Equals(removal.ReleaseId, Request?.ReleaseId, StringComparison.Ordinal))
				return "the release to install is also named for removal";
			// Reports the first repeat; later entries are not checked.
			if (!named.Add(removal.ReleaseId)) return "a release_id is named for removal twice";
		}

		return null;
	}

	/// <summary>Names a request the helper refuses, or null.</summary>
	internal string? Problem() =>
		Request?.Problem() ?? (Path.IsPathFullyQualified(ContentDirectory) ? null : "the content directory must be an absolute path")
		?? (Kind == UpdateJobKind.CymeVo ? RemovalsProblem()
			: Kind == UpdateJobKind.LauncherSetup && !PayloadGrammar.IsHash(HelperImageSha256) ? "the hash of the setup's helper must be 64 lowercase hex" : null);
}

/// <summary>
/// One installation the request names for removal, with its manifest and signature bytes - or <see cref="Unreadable"/>, with the reason they could
/// not be read.
/// </summary>
public sealed class InstallationRemoval
{
	public InstallationRemoval(string releaseId, byte[] manifestBytes, byte[] signatureFileBytes)
	{
		ArgumentNullException.ThrowIfNull(releaseId);
		ArgumentNullException.ThrowIfNull(manifestBytes);
		ArgumentNullException.ThrowIfNull(signatureFileBytes);

		ReleaseId = releaseId;
		ManifestBytes = (byte[])manifestBytes.Clone();
		SignatureFileBytes = (byte[])signatureFileBytes.Clone();
	}

	/// <summary>
	/// ManifestBytes and SignatureFileBytes stay null here. A non-null ReadProblem is what marks
	/// this kind.
	/// </summary>
	private InstallationRemoval(string releaseId, string readProblem)
	{
		ReleaseId = releaseId;
		ReadProblem = readProblem;
	}

	/// <summary>
	/// A removal whose manifest could not be read; it carries only the release and the reason.
	/// </summary>
	public static InstallationRemoval Unreadable(string releaseId, string readProblem)
	{
		// Only null is refused. The id's format is checked by UpdateJob.RemovalsProblem.
		ArgumentNullException.ThrowIfNull(releaseId);
		// An empty reason is refused, so a non-null ReadProblem always has text.
		ArgumentException.ThrowIfNullOrEmpty(readProblem);
		return new(releaseId, readProblem);
	}

	public string ReleaseId { get; }
	public string? ReadProblem { get; }
	internal byte[] ManifestBytes { get; }
	internal byte[] SignatureFileBytes { get; }
}
