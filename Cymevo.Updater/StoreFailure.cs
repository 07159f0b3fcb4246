namespace Cymevo.Updater;

/// <summary>
/// Classification of the integrity failures a data-store read can meet.
/// </summary>
public enum StoreFailure
{
    /// <summary>There is no failure.</summary>
    None,

    /// <summary>The stored object is missing.</summary>
    ObjectMissing,

    /// <summary>The stored object's size does not match the index.</summary>
    ObjectSizeMismatch,

    /// <summary>The stored data is invalid.</summary>
    InvalidData,

    /// <summary>The stored data ends too early.</summary>
    Truncated,

    /// <summary>More data follows the expected end.</summary>
    TrailingData,

    /// <summary>The output is larger than expected.</summary>
    OutputTooLarge,

    /// <summary>The output is smaller than expected.</summary>
    OutputTooSmall,

    /// <summary>The content's digest does not match the index.</summary>
    HashMismatch,
}
