namespace Cymevo.Updater;

/// <summary>
/// The two signature purposes compiled into a build. A compiled licence key may only
/// verify a licence record; a compiled release key may only verify a release
/// manifest.
/// </summary>
public enum CompiledKeyPurpose
{
    /// <summary>A signature over licence record bytes.</summary>
    License,

    /// <summary>A signature over the verbatim 'install.manifest.json' bytes.</summary>
    ReleaseManifest,
}
