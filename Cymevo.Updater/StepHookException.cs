namespace Cymevo.Updater;

/// <summary>
/// Wraps an exception thrown by a step hook.
/// </summary>
internal sealed class StepHookException(Exception inner) : Exception("the step hook threw", inner);
