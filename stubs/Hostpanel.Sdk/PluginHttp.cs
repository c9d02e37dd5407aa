// Stand-in for the host panel's SDK (Hostpanel.Sdk.Plugins.Http), which can't be had here: the
// shared send path the plug-in calls, written from its callers.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>
/// The one way a plug-in speaks HTTP: every wait is bounded by a timeout on the host's clock, and
/// every failure comes out as a <see cref="PluginHttpException"/>.
/// </summary>
public sealed class PluginHttp
{
    private readonly TimeProvider _time;

    /// <summary>Times every wait with <paramref name="time"/>.</summary>
    public PluginHttp(TimeProvider time)
    {
        _time = time;
    }

    /// <summary>
    /// Sends <paramref name="request"/> and returns once the answer's headers are in. A failed
    /// connection is Unreachable and no answer within <paramref name="timeout"/> is TimedOut; the
    /// caller's own cancellation stays a cancellation.
    /// </summary>
    public Task<HttpResponseMessage> SendAsync(
        HttpClient client, HttpRequestMessage request, TimeSpan timeout, CancellationToken ct)
        => BoundedAsync(token => client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token), timeout, ct);

    /// <summary>
    /// The answer's body; more than <paramref name="maxBytes"/> is UnusableAnswer, and a body not
    /// read within <paramref name="timeout"/> is TimedOut.
    /// </summary>
    public Task<byte[]> ReadBoundedAsync(
        HttpResponseMessage response, int maxBytes, TimeSpan timeout, CancellationToken ct)
        => BoundedAsync(async token =>
        {
            await using var stream = await response.Content.ReadAsStreamAsync(token);
            using var body = new MemoryStream();
            var chunk = new byte[81_920];
            int read;
            while ((read = await stream.ReadAsync(chunk, token)) > 0)
            {
                // Checked before the chunk is kept, so an oversized body is never held whole.
                if (body.Length + read > maxBytes)
                {
                    throw new PluginHttpException(PluginHttpFault.UnusableAnswer);
                }

                body.Write(chunk, 0, read);
            }

            return body.ToArray();
        }, timeout, ct);

    /// <summary>
    /// Throws unless the request that got <paramref name="response"/>, after any redirect, went to
    /// <paramref name="expected"/>'s scheme and host.
    /// </summary>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri expected)
    {
        var final = response.RequestMessage?.RequestUri;
        if (final is null
            || !string.Equals(final.Scheme, expected.Scheme, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(final.Host, expected.Host, StringComparison.OrdinalIgnoreCase))
        {
            throw new PluginHttpException(PluginHttpFault.UnusableAnswer);
        }
    }

    private async Task<T> BoundedAsync<T>(Func<CancellationToken, Task<T>> work, TimeSpan timeout, CancellationToken ct)
    {
        using var timer = new CancellationTokenSource(timeout, _time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timer.Token);
        try
        {
            return await work(linked.Token);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.TimedOut, ex);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            throw new PluginHttpException(PluginHttpFault.Unreachable, ex);
        }
    }
}

/// <summary>An outgoing request of a plug-in that did not complete, and why.</summary>
public sealed class PluginHttpException : Exception
{
    /// <summary>Records why the request did not complete.</summary>
    public PluginHttpException(PluginHttpFault fault, Exception? inner = null)
        : base($"The request did not complete: {fault}.", inner)
    {
        Fault = fault;
    }

    /// <summary>Why the request did not complete.</summary>
    public PluginHttpFault Fault { get; }
}
