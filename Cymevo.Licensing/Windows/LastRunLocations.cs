/*
 * Bit flags naming last-run storage places; Registry | File is 3.
 */
using System;

namespace Cymevo.Licensing.Windows
{
    [Flags]
    public enum LastRunLocations
    {
        None = 0,
        Registry = 1,
        File = 2
    }
}
