namespace Cymevo.Updater;

/// <summary>The fixed names and exit codes of the helper's outcomes.</summary>
public static class HelperOutcomeNames
{
	/// <summary>Every outcome.</summary>
	public static readonly IReadOnlyList<HelperOutcome> All =
	[
		HelperOutcome.Ok,
		HelperOutcome.CleanupPending,
		HelperOutcome.RemovalPending,
		HelperOutcome.Busy,
		HelperOutcome.BadJob,
		HelperOutcome.BadSignature,
		HelperOutcome.BadManifest,
		HelperOutcome.FolderRefused,
		HelperOutcome.VersionRefused,
		HelperOutcome.FileMissing,
		HelperOutcome.CymevoRunning,
		HelperOutcome.VerifyFailed,
		HelperOutcome.ProbeFailed,
		HelperOutcome.IoError,
	];

	/// <summary>The snake_case name of the outcome.</summary>
	public static string ContractName(this HelperOutcome outcome) => outcome switch
	{
		HelperOutcome.Ok => "ok",
		HelperOutcome.CleanupPending => "cleanup_pending",
		HelperOutcome.RemovalPending => "removal_pending",
		HelperOutcome.Busy => "busy",
		HelperOutcome.BadJob => "bad_job",
		HelperOutcome.BadSignature => "bad_signature",
		HelperOutcome.BadManifest => "bad_manifest",
		HelperOutcome.FolderRefused => "folder_refused",
		HelperOutcome.VersionRefused => "version_refused",
		HelperOutcome.FileMissing => "file_missing",
		HelperOutcome.CymevoRunning => "cymevo_running",
		HelperOutcome.VerifyFailed => "verify_failed",
		HelperOutcome.ProbeFailed => "probe_failed",
		HelperOutcome.IoError => "io_error",
		_ => throw new ArgumentOutOfRangeException(nameof(outcome), outcome, "Not a helper outcome."),
	};

	/// <summary>The process exit code of the outcome; a value that is no outcome is refused.</summary>
	public static int ExitCode(this HelperOutcome outcome)
	{
		// ContractName throws ArgumentOutOfRangeException for a value that is no outcome, so the
		// exit code refuses exactly those values; only that check is kept.
		_ = outcome.ContractName();
		// The exit code is the enum's numeric value, so renumbering a member changes the code the
		// process returns.
		return (int)outcome;
	}

	/// <summary>True for the outcomes that mean the update was applied.</summary>
	public static bool IsApplied(this HelperOutcome outcome) =>
		outcome is HelperOutcome.Ok or HelperOutcome.CleanupPending or HelperOutcome.RemovalPending;
}
