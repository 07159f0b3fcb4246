namespace Cymevo.Launcher.Http;

/// <summary>Which addresses the launcher talks to: https only, plain http only to this PC and only where allowed.</summary>
public static class AddressRules
{
    /// <summary>
    /// An absolute https address without user information; http only when
    /// <paramref name="allowLoopbackHttp"/> is set and the host is this PC.
    /// </summary>
    public static bool IsAllowed(Uri? uri, bool allowLoopbackHttp) =>
        uri is { IsAbsoluteUri: true } && string.IsNullOrEmpty(uri.UserInfo)
        && (uri.Scheme == Uri.UriSchemeHttps || (allowLoopbackHttp && uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback));

    /// <summary>Same scheme, host and port.</summary>
    public static bool SameOrigin(Uri a, Uri b) =>
        a.IsAbsoluteUri && b.IsAbsoluteUri
        && string.Equals(a.Scheme, b.Scheme, StringComparison.OrdinalIgnoreCase)
        && string.Equals(a.IdnHost, b.IdnHost, StringComparison.OrdinalIgnoreCase)
        && a.Port == b.Port;
}
