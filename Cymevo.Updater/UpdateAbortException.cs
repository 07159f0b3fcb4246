namespace Cymevo.Updater;

/// <summary>
/// Aborts an update with a particular outcome.
/// </summary>
internal sealed class UpdateAbortException : Exception
{
	public UpdateAbortException(HelperOutcome outcome, string message) : base(message) => Outcome = outcome;

	public HelperOutcome Outcome { get; }

	/// <summary>
	/// Names a read the run could not finish: a file open in another program means the program is running, anything else is an I/O error.
	/// </summary>
	internal static UpdateAbortException ForRead(string relativePath, Exception error)
	{
		// Only an open-elsewhere code maps to CymevoRunning. Every other read failure becomes
		// IoError.
		var code = Win32Errors.Of(error);
		return Win32Errors.IsOpenElsewhere(code)
			? new(HelperOutcome.CymevoRunning, $"'{relativePath}' is open in another program ({Win32Errors.Describe(code)})")
			: new(HelperOutcome.IoError, $"'{relativePath}' cannot be read: {error.Message}");
	}

	/// <summary>
	/// Surfaces a named abort from an aggregate exception, where it may be nested below other exceptions. The first named abort wins; without one, the
	/// first inner exception is returned.
	/// </summary>
	internal static Exception Unwrap(Exception error)
	{
		if (error is not AggregateException merged) return error;

		// Flatten lifts nested aggregates, so an abort several levels down still wins over a plain
		// exception listed before it.
		var inner = merged.Flatten().InnerExceptions;
		return inner.FirstOrDefault(exception => exception is UpdateAbortException) ?? inner[0];
	}
}
