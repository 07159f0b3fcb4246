namespace Cymevo.Launcher.Api;

/// <summary>
/// The result of issue: the activation and the licence file.
/// </summary>
public sealed class IssuedLicense
{
    /// <summary>The activation the licence file was issued for.</summary>
    public required ActivationInfo Activation { get; init; }

    /// <summary>
    /// <c>true</c> = an existing activation was reused. The field is optional:
    /// the answer need not carry it.
    /// </summary>
    public bool? Reused { get; init; }

    /// <summary>The licence file's body.</summary>
    public required byte[] LicenseFile { get; init; }

    /// <summary>The licence file's id.</summary>
    public required string LicenseFileId { get; init; }

    /// <summary>
    /// The date by which the PC must check in.
    /// </summary>
    public required DateTimeOffset CheckInBy { get; init; }

    /// <summary>The status returned in the issue answer.</summary>
    public required int Status { get; init; }

    /// <summary>A text summary: the activation id, the file id and the status.</summary>
    public override string ToString()
        => $"activation={Activation.ActivationId} file={LicenseFileId} status={Status}";
}
