/*
 * Listens to a server-sent-events stream and calls checkRelease whenever a "release" event carries
 * a revision that is 64 hex characters long and differs from the last one handled. The outer loop
 * opens a connection. The inner loop reads lines, collecting event and data fields and acting on
 * each blank line. Network errors, I/O errors and timeouts end the current connection, which is
 * followed by a jittered exponential backoff before reconnecting. Cancelling the caller's token
 * ends the method without an exception.
 */
using System.Diagnostics;
using System.Net.Http.Headers;

namespace Conquer.Launcher;

public static class ReleaseEventClient
{
    /// <summary>
    /// Accepts upper- or lowercase hex, since Uri.IsHexDigit takes both.
    /// </summary>
    public static bool IsRevision(string value) =>
        value.Length == 64 && value.All(Uri.IsHexDigit);

    public static async Task RunAsync(
        Uri address,
        Func<CancellationToken, Task> checkRelease,
        CancellationToken cancellationToken)
    {
        // The client-wide timeout is disabled because the stream stays open indefinitely. The
        // header wait and each line read get their own limits, at 15 and 65 seconds.
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        await RunAsync(http, address, checkRelease, cancellationToken).ConfigureAwait(false);
    }

    public static async Task RunAsync(
        HttpClient http,
        Uri address,
        Func<CancellationToken, Task> checkRelease,
        CancellationToken cancellationToken)
    {
        var failures = 0;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var connectedAt = Stopwatch.GetTimestamp();
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, address);
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
                    request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                    using var headersTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    headersTimeout.CancelAfter(TimeSpan.FromSeconds(15));
                    using var response = await http
                        .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, headersTimeout.Token)
                        .ConfigureAwait(false);
                    response.EnsureSuccessStatusCode();
                    if (response.Content.Headers.ContentType?.MediaType != "text/event-stream")
                        throw new IOException("Unexpected release stream content type.");

                    await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken)
                        .ConfigureAwait(false);
                    using var reader = new StreamReader(stream);
                    // previous is reset for each connection, so after a reconnect the first valid
                    // release event calls checkRelease again even if the revision has not changed.
                    string? previous = null;
                    string? currentEvent = null;
                    string? currentRevision = null;
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        // Treat 65 seconds without a received line as a dead connection.
                        using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                        readTimeout.CancelAfter(TimeSpan.FromSeconds(65));
                        var line = await reader.ReadLineAsync(readTimeout.Token).ConfigureAwait(false);
                        if (line is null)
                            throw new IOException("Release stream disconnected.");
                        // A line longer than 256 characters ends the connection as if it had
                        // failed.
                        if (line.Length > 256)
                            throw new IOException("Invalid release event.");
                        if (line.StartsWith("event:", StringComparison.Ordinal))
                        {
                            currentEvent = line[6..].Trim();
                        }
                        else if (line.StartsWith("data:", StringComparison.Ordinal))
                        {
                            // If an event has several data lines, only the last one is kept.
                            currentRevision = line[5..].Trim();
                        }
                        else if (line.Length == 0)
                        {
                            if (currentEvent == "release" &&
                                currentRevision is not null &&
                                IsRevision(currentRevision) &&
                                currentRevision != previous)
                            {
                                // previous is updated only after checkRelease completes. If the
                                // callback throws a network, I/O or cancellation exception, the
                                // connection is restarted and the same revision is handled again
                                // later. Other exceptions escape RunAsync.
                                await checkRelease(cancellationToken).ConfigureAwait(false);
                                previous = currentRevision;
                            }
                            currentEvent = null;
                            currentRevision = null;
                        }
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException)
                {
                    // Timeouts from the linked sources appear as OperationCanceledException. The
                    // loop retries unless the caller's own token was cancelled, in which case the
                    // outer catch ends the method.
                    cancellationToken.ThrowIfCancellationRequested();
                }

                // A connection that lasted at least 30 seconds counts as healthy, so the next
                // backoff starts over at 2 seconds.
                if (Stopwatch.GetElapsedTime(connectedAt) >= TimeSpan.FromSeconds(30))
                    failures = 0;
                // The delay is 2^failures seconds with the exponent capped at 7 and the result
                // capped at 120. For example, failures of 1, 3 and 7 give 2, 8 and 120 seconds.
                // Jitter then scales it by 0.8 up to under 1.2, so 120 seconds becomes 96 to just
                // under 144 seconds.
                var delay = Math.Min(120, Math.Pow(2, Math.Min(++failures, 7)));
                delay *= 0.8 + Random.Shared.NextDouble() * 0.4;
                await Task.Delay(TimeSpan.FromSeconds(delay), cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
    }
}
