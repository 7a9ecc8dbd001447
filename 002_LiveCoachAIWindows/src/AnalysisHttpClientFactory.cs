/*
 * Builds HttpClient instances for outbound HTTP(S) targets and for a local backend, and decides
 * per target whether requests go through a proxy and which one. GetForTarget reduces a target to
 * its authority and keeps one client per authority and timeout in a process-wide cache, so the
 * proxy decision is made once, when that client is first built. Resolve makes the decision in this
 * order: direct for loopback or a system bypass, then a plain HTTP proxy from the system resolver,
 * then on Windows the user's manual registry settings. If none of these yields an endpoint, the
 * system proxy object itself is given to the handler.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace LiveCoachAI.Windows;

internal static class AnalysisHttpClientFactory
{
    private const string InternetSettingsKey =
        @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

    /// <summary>
    /// Entries are never removed, and the timeout is part of the key, so the same host with two
    /// different timeouts gets two separate clients.
    /// </summary>
    private static readonly ConcurrentDictionary<ExternalClientKey, Lazy<HttpClient>> ExternalClients = new();

    public static HttpClient GetForTarget(Uri target, TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(target);
        var authority = NormalizeAuthority(target);
        var key = new ExternalClientKey(authority.AbsoluteUri, timeout.Ticks);
        // GetOrAdd may run the factory more than once under a race, but only one Lazy is stored,
        // and ExecutionAndPublication builds its client exactly once.
        var holder = ExternalClients.GetOrAdd(
            key,
            _ => new Lazy<HttpClient>(
                () => new HttpClient(CreateTargetAwareHandler(authority)) { Timeout = timeout },
                LazyThreadSafetyMode.ExecutionAndPublication));

        return holder.Value;
    }

    /// <summary>
    /// Not cached: every call builds a new handler and client.
    /// </summary>
    public static HttpClient CreateLoopback(TimeSpan timeout)
    {
        return new HttpClient(CreateLoopbackHandler()) { Timeout = timeout };
    }

    internal static HttpClientHandler CreateTargetAwareHandler(Uri target)
    {
        ArgumentNullException.ThrowIfNull(target);
        // The proxy choice is fixed into the handler here; later changes to system settings do not
        // reach a client that already exists.
        var resolution = Resolve(target);
        return new HttpClientHandler
        {
            UseProxy = resolution.UseProxy,
            Proxy = resolution.Proxy
        };
    }

    internal static HttpClientHandler CreateLoopbackHandler()
    {
        // The local backend is always reached directly, never through a proxy.
        return new HttpClientHandler { UseProxy = false, Proxy = null };
    }

    /// <summary>
    /// Reads the ProxyServer registry format: either one endpoint used for every scheme, or
    /// "scheme=endpoint" pairs. For example, "http=p:8080;https=p:8443" with an https target yields
    /// "p:8443".
    /// </summary>
    internal static bool TryParseManualProxy(Uri target, string? proxyServer, out Uri? proxyUri)
    {
        proxyUri = null;
        if (!IsHttpTarget(target) || string.IsNullOrWhiteSpace(proxyServer))
        {
            return false;
        }

        var value = proxyServer.Trim();
        string? endpoint = null;
        if (value.Contains('=', StringComparison.Ordinal))
        {
            foreach (var part in value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var separator = part.IndexOf('=');
                // Skips entries with no '=' (IndexOf gives -1), with an empty scheme name, or with
                // nothing after the '='.
                if (separator <= 0 || separator == part.Length - 1)
                {
                    continue;
                }

                var scheme = part[..separator].Trim();
                if (!scheme.Equals(target.Scheme, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                endpoint = part[(separator + 1)..].Trim();
                break;
            }
        }
        else
        {
            endpoint = value;
        }

        if (string.IsNullOrWhiteSpace(endpoint))
        {
            return false;
        }

        if (!endpoint.Contains("://", StringComparison.Ordinal))
        {
            endpoint = "http://" + endpoint;
        }

        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var candidate))
        {
            return false;
        }

        // A target-scoped relationship deliberately supports only one explicit
        // HTTP proxy endpoint. SOCKS and multi-proxy values are never guessed.
        if (!IsHttpTarget(candidate) ||
            string.IsNullOrWhiteSpace(candidate.Host) ||
            !string.IsNullOrEmpty(candidate.UserInfo) ||
            candidate.Port is <= 0 or > 65535 ||
            candidate.AbsolutePath != "/" ||
            !string.IsNullOrEmpty(candidate.Query) ||
            !string.IsNullOrEmpty(candidate.Fragment))
        {
            return false;
        }

        proxyUri = candidate;
        return true;
    }

    /// <summary>
    /// Tests the target against ProxyOverride rules separated by ';', where '*' and '?' are
    /// wildcards and "&lt;local&gt;" covers loopback and dotless hosts.
    /// </summary>
    internal static bool IsBypassedByManualOverride(Uri target, string? proxyOverride)
    {
        if (!IsHttpTarget(target) || string.IsNullOrWhiteSpace(proxyOverride))
        {
            return false;
        }

        var host = target.IdnHost;
        var port = target.IsDefaultPort
            ? string.Empty
            : ":" + target.Port.ToString(CultureInfo.InvariantCulture);
        var candidates = new[]
        {
            host,
            host + port,
            target.Scheme + "://" + host,
            target.Scheme + "://" + host + port
        };

        foreach (var rule in proxyOverride.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (rule.Equals("<local>", StringComparison.OrdinalIgnoreCase))
            {
                if (target.IsLoopback || !host.Contains('.', StringComparison.Ordinal))
                {
                    return true;
                }

                continue;
            }

            // An unknown bracketed macro is ignored; the other rules still apply.
            if (rule.StartsWith('<') && rule.EndsWith('>'))
            {
                continue;
            }

            // A rule of "*.corp" becomes "^.*\.corp$"; everything else is escaped, so dots and
            // other characters match only literally.
            var pattern = "^" + Regex.Escape(rule).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            try
            {
                if (candidates.Any(candidate => Regex.IsMatch(
                        candidate,
                        pattern,
                        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                        TimeSpan.FromMilliseconds(100))))
                {
                    return true;
                }
            }
            catch (RegexMatchTimeoutException)
            {
                // A timed-out rule is not treated as a bypass.
                // Fall through so a later valid bypass rule still decides.
            }
        }

        return false;
    }

    /// <summary>
    /// Returns UseProxy and Proxy for the handler; UseProxy true with a null Proxy leaves the
    /// handler on its default proxy.
    /// </summary>
    private static ProxyResolution Resolve(Uri target)
    {
        // Loopback and non-HTTP targets never go through a proxy.
        if (!IsHttpTarget(target) || target.IsLoopback)
        {
            return new ProxyResolution(false, null);
        }

        IWebProxy? systemProxy = null;
        var systemResolutionOwnsBypass = false;
        try
        {
            systemProxy = WebRequest.GetSystemWebProxy();
            if (systemProxy.IsBypassed(target))
            {
                return new ProxyResolution(false, null);
            }

            // Set only after the system resolver answered without throwing and did not bypass the
            // target; the registry is consulted only in that case.
            systemResolutionOwnsBypass = true;
            // GetProxy returns the target itself when no proxy applies, and TryCreateExplicitProxy
            // rejects that case.
            if (TryCreateExplicitProxy(systemProxy.GetProxy(target), target, systemProxy.Credentials, out var selected))
            {
                return new ProxyResolution(true, selected);
            }
        }
        catch
        {
            // Preserve an inherited default resolver if HTTP protocol and
            // platform precedence do not produce an explicit HTTP proxy marker.
        }

        // A manual proxy from the user's Internet settings that applies to the
        // exact target is supplied as the single explicit endpoint.
        if (systemResolutionOwnsBypass && OperatingSystem.IsWindows())
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(InternetSettingsKey);
                // A missing key or value counts as 0, which means the manual proxy is disabled.
                var enabled = Convert.ToInt32(
                    key?.GetValue("ProxyEnable") ?? 0,
                    CultureInfo.InvariantCulture) != 0;
                var server = Convert.ToString(
                    key?.GetValue("ProxyServer"),
                    CultureInfo.InvariantCulture);
                var proxyOverride = Convert.ToString(
                    key?.GetValue("ProxyOverride"),
                    CultureInfo.InvariantCulture);

                if (enabled &&
                    !IsBypassedByManualOverride(target, proxyOverride) &&
                    TryParseManualProxy(target, server, out var manualProxyUri) &&
                    manualProxyUri is not null)
                {
                    return new ProxyResolution(
                        true,
                        new WebProxy(manualProxyUri) { Credentials = systemProxy?.Credentials });
                }
            }
            catch
            {
                // If the manual settings are unreadable or unsupported,
                // retain the platform default rather than choosing another path.
            }
        }

        return new ProxyResolution(true, systemProxy);
    }

    private static bool TryCreateExplicitProxy(
        Uri? resolved,
        Uri target,
        ICredentials? credentials,
        out IWebProxy? proxy)
    {
        proxy = null;
        // Only a single, plain HTTP(S) proxy endpoint is accepted. A target that
        // resolves to itself has no proxy selected.
        var notPlainEndpoint = resolved is null ||
            resolved == target ||
            !IsHttpTarget(resolved) ||
            string.IsNullOrWhiteSpace(resolved.Host) ||
            !string.IsNullOrEmpty(resolved.UserInfo) ||
            resolved.Port is <= 0 or > 65535;
        // The null-forgiving operator holds because notPlainEndpoint is true whenever resolved is
        // null.
        if (notPlainEndpoint || resolved!.AbsolutePath != "/" ||
            !string.IsNullOrEmpty(resolved.Query) || !string.IsNullOrEmpty(resolved.Fragment))
        {
            return false;
        }

        proxy = new WebProxy(resolved) { Credentials = credentials };
        return true;
    }

    private static Uri NormalizeAuthority(Uri target)
    {
        if (!IsHttpTarget(target))
        {
            throw new ArgumentException("Only absolute HTTP(S) targets are supported.", nameof(target));
        }

        return new Uri(target.GetLeftPart(UriPartial.Authority));
    }

    private static bool IsHttpTarget(Uri uri) =>
        uri.IsAbsoluteUri &&
        (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
         uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase));

    private sealed record ProxyResolution(bool UseProxy, IWebProxy? Proxy);

    /// <summary>
    /// As a record it compares by value, which is what lets the dictionary find an existing client
    /// for an equal authority and timeout.
    /// </summary>
    private sealed record ExternalClientKey(string TargetAuthority, long TimeoutTicks);
}
