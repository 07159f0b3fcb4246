namespace Cymevo.Updater;

/// <summary>
/// What a plan entry does to its file.
/// </summary>
internal enum PlanOperation
{
    /// <summary>The file is written from the release.</summary>
    Write,

    /// <summary>The file is removed.</summary>
    Delete,
}
