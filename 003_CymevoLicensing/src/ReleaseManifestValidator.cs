using System;
using System.Collections.Generic;

namespace Cymevo.Licensing;

public static class ReleaseManifestValidator
{
    public static IReadOnlyList<string> Validate(ReleaseManifest manifest)
    {
        throw new NotImplementedException();
    }
}
