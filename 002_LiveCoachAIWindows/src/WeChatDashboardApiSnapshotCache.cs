/*
 * Keeps the last dashboard snapshot so callers can read it without waiting, and refreshes it with
 * at most one background probe at a time. GetLatestOrStartRefresh returns the cached snapshot and
 * may start RefreshAsync on the thread pool. RefreshAsync updates the snapshot and status fields
 * under the shared lock, then saves and logs the result. GetStatus reads the same fields under
 * that lock.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace LiveCoachAI.Windows
{
    internal sealed class CdpTarget
    {
        public string Type { get; set; } = "";
        public string Title { get; set; } = "";
        public string Url { get; set; } = "";
        public string WebSocketDebuggerUrl { get; set; } = "";
    }

    internal sealed class WeChatDashboardApiSnapshotCache
    {
        private readonly object sync = new object();
        private readonly WeChatDashboardApiProbe probe = new WeChatDashboardApiProbe();
        private Task? refreshTask;
        /// <summary>
        /// Keeps its default value until the first probe succeeds.
        /// </summary>
        private WeChatDashboardSnapshot latestSnapshot;
        private long? lastAttemptMs;
        private long? lastSuccessMs;
        private int lastEndpointCount;
        private string lastError = "";

        private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan CaptureDuration = TimeSpan.FromSeconds(12);

        public WeChatDashboardSnapshot GetLatestOrStartRefresh()
        {
            lock (sync)
            {
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                if (refreshTask == null || refreshTask.IsCompleted)
                {
                    // The interval is measured from when the last attempt started, and failed
                    // attempts count too. For example, an attempt at 0 ms blocks new ones until
                    // 15,000 ms.
                    if (!lastAttemptMs.HasValue || now - lastAttemptMs.Value >= RefreshInterval.TotalMilliseconds)
                    {
                        lastAttemptMs = now;
                        refreshTask = Task.Run(RefreshAsync);
                    }
                }

                // Returns right away without awaiting the refresh, so a call that starts a refresh
                // still gets the older snapshot.
                return latestSnapshot;
            }
        }

        public WeChatApiCacheStatus GetStatus()
        {
            lock (sync)
            {
                return new WeChatApiCacheStatus(
                    refreshTask != null && !refreshTask.IsCompleted,
                    lastAttemptMs,
                    lastSuccessMs,
                    lastEndpointCount,
                    lastError);
            }
        }

        private async Task RefreshAsync()
        {
            try
            {
                // Allows 18 seconds: the 12-second capture plus 6 seconds of slack. The same token
                // also limits the save below.
                using var timeoutSource = new CancellationTokenSource(CaptureDuration + TimeSpan.FromSeconds(6));
                var result = await probe.ProbeAsync(CaptureDuration, false, timeoutSource.Token);
                var snapshot = result.Snapshot;
                // The snapshot is published before saving. If the save then fails, the new
                // snapshot stays but lastError is set.
                lock (sync)
                {
                    latestSnapshot = snapshot;
                    lastSuccessMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    lastEndpointCount = result.Endpoints.Count;
                    lastError = "";
                }

                await WeChatDashboardApiProbe.SaveLatestAsync(result, Path.Combine(AppPaths.ResolveAppRoot(), "captures"), timeoutSource.Token);
                LiveSyncTestLog.Write(
                    "WeChatApiSnapshot",
                    $"endpoints={result.Endpoints.Count} summary={WeChatDashboardSignalMapper.BuildLogSummary(snapshot)}");
            }
            catch (Exception exc)
            {
                // The previous snapshot and lastSuccessMs are left unchanged, so readers keep the
                // last good data.
                lock (sync)
                    lastError = exc.Message;
                LiveSyncTestLog.Write("WeChatApiSnapshotError", exc.Message);
            }
        }
    }
}
