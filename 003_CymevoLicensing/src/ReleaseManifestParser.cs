using System;
using System.Diagnostics.CodeAnalysis;

namespace Cymevo.Licensing;

public static class ReleaseManifestParser
{
    public static bool TryParse(byte[] bytes, [NotNullWhen(true)] out ReleaseManifest? manifest, [NotNullWhen(false)] out string? error)
    {
        throw new NotImplementedException();
    }
}
