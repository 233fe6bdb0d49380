/*
 * Polls a remote options-exposure service on a timer and publishes each newly parsed snapshot to
 * listeners, along with a locked in-session history trail. Each tick first fetches a small
 * "maxchange" document, compares it to the previous body, and only fetches and parses the full
 * strike series when that body differs. The maxchange body also fills the hot-contract fields and
 * the prior list, which are copied onto the next snapshot. All instances share one HTTP client and
 * a one-slot gate, so requests from every source run one at a time with a pause after each. Errors
 * are kept in LastError rather than thrown, and they clear the cached maxchange body so the next
 * tick refetches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ATAS.Indicators;

namespace ZallaRia
{
    public sealed class GexSource : IDisposable
    {
        /// <summary>
        /// Shared by every instance; a request taking longer than 10 seconds fails, and PollAsync
        /// records that exception's type name and message.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        /// <summary>
        /// One slot across all instances, so GatedGetAsync never has two requests in flight at
        /// once.
        /// </summary>
        private static readonly SemaphoreSlim _apiGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Runs once per process, so the User-Agent header is set on the shared client before any
        /// instance sends a request.
        /// </summary>
        static GexSource()
        {
            _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "DalvaNor/2.0");
        }

        /// <summary>
        /// Guards _trailPoints, which the timer thread appends to while other threads copy it or
        /// read its count.
        /// </summary>
        private readonly object _trailLock = new();
        /// <summary>
        /// 800 is only the starting capacity.
        /// </summary>
        private readonly List<GexTrailPoint> _trailPoints = new(800);

        private readonly string      _ticker;
        private readonly string      _apiKey;
        private readonly int         _intervalSecs;
        private readonly string      _period;

        /// <summary>
        /// Maps the period to the URL path segment; Zero, ZENNETRACombined and any unlisted value
        /// all map to "zero".
        /// </summary>
        private static string PeriodPath(ExpiryPeriod p) => p switch
        {
            ExpiryPeriod.NextExpiry => "one",
            ExpiryPeriod.Full       => "full",
            _                       => "zero",
        };

        // ── Timer / state ────────────────────────────────────────────────────
        private System.Threading.Timer     _timer;
        /// <summary>
        /// Raw body of the last maxchange response; null makes the next poll treat the response as
        /// changed and run a full fetch.
        /// </summary>
        private string                     _lastMaxChange;
        /// <summary>
        /// 1 while a poll is running, 0 otherwise; swapped atomically in PollAsync.
        /// </summary>
        private int                        _polling;

        // Hot Contracts state (updated from MaxChange)
        private decimal _hcS, _hcD;          // current strike + delta
        /// <summary>
        /// These pairs are written on the timer thread in ParseMaxChange and read in PollAsync,
        /// which runs only one poll at a time.
        /// </summary>
        private decimal _h1S, _h1D;          // 1-minute delta
        private decimal _h5S, _h5D;          // 5-minute delta
        private decimal _h10S, _h10D;        // 10-minute delta
        private decimal _h15S, _h15D;        // 15-minute delta
        private decimal _h30S, _h30D;        // 30-minute delta

        // Latest parsed prior components from maxchange — volatile so background
        // thread writes are immediately visible to Calculate() on the main thread
        private volatile List<(decimal Strike, decimal Value)> _latestMaxPriors;

        // ── Public state ─────────────────────────────────────────────────────
        private volatile GexSnapshot _current;
        /// <summary>
        /// Null after a successful publish; otherwise the latest HTTP, parse or exception message.
        /// </summary>
        private volatile string      _lastError;

        public GexSnapshot CurrentSnapshot => _current;
        public string      LastError       => _lastError;

        /// <summary>
        /// Raised on the timer's thread-pool thread, not on the caller's thread.
        /// </summary>
        public event Action<GexSnapshot> OnDataUpdated;

        /// <summary>
        /// The constructor sends nothing; Start must be called to begin polling.
        /// </summary>
        public GexSource(string ticker, string apiKey, int intervalSecs, ExpiryPeriod period = ExpiryPeriod.Zero)
        {
            _ticker       = ticker;
            _apiKey       = apiKey;
            // Clamps the poll interval to 10–300 seconds, e.g. 5 becomes 10 and 600 becomes 300.
            _intervalSecs = Math.Max(10, Math.Min(300, intervalSecs));
            _period       = PeriodPath(period);
        }

        // API address: the GEXBOT_API_URL environment variable, else the real service.
        private static string ApiUrl => Environment.GetEnvironmentVariable("GEXBOT_API_URL") ?? "https://api.gexbot.com";

        /// <summary>
        /// pollGroup is the first-tick delay in seconds, so several sources can be given staggered
        /// start times.
        /// </summary>
        public void Start(int pollGroup = 0)
        {
            // The returned task is discarded; PollAsync catches its own exceptions, so nothing
            // escapes the callback.
            _timer = new System.Threading.Timer(
                state => { _ = PollAsync(); },
                null,
                TimeSpan.FromSeconds(pollGroup),
                TimeSpan.FromSeconds(_intervalSecs));
        }

        /// <summary>
        /// Stops future ticks, but a poll already running still finishes and may still raise
        /// OnDataUpdated.
        /// </summary>
        public void Stop()    => _timer?.Change(Timeout.Infinite, Timeout.Infinite);
        public void Dispose() { Stop(); _timer?.Dispose(); _timer = null; }

        // ── Trail API ─────────────────────────────────────────────────────────

        /// <summary>Returns a snapshot copy of the in-session history trail.</summary>
        public List<GexTrailPoint> GetTrailSnapshot()
        {
            // Returns a copy, so callers can enumerate it without holding the lock while the timer
            // keeps appending.
            lock (_trailLock)
                return new List<GexTrailPoint>(_trailPoints);
        }

        /// <summary>Current number of points in the trail (for UI indicators).</summary>
        public int TrailCount
        {
            get { lock (_trailLock) return _trailPoints.Count; }
        }

        // ── Poll ─────────────────────────────────────────────────────────────

        private async Task PollAsync()
        {
            // If the previous tick's poll is still running, this tick is skipped rather than
            // queued.
            if (Interlocked.CompareExchange(ref _polling, 1, 0) != 0) return;
            try
            {
                // False when there is no key, when maxchange returns an error status, or when its
                // body matches the last one.
                bool changed = await CheckChangedAsync().ConfigureAwait(false);
                if (!changed)
                {
                    // No change: still record a presence sample at the current cadence
                    var prev = _current;
                    // Before the first successful fetch there is no snapshot, so no presence
                    // sample is recorded.
                    if (prev is not null)
                        lock (_trailLock) _trailPoints.Add(new GexTrailPoint
                        {
                            Timestamp = DateTime.UtcNow,
                            ZeroGamma = prev.ZeroGamma,
                            PosVol    = prev.MajorPosVol,
                            NegVol    = prev.MajorNegVol,
                            Drr       = prev.DeltaRiskReversal ?? 0m
                        });
                    // Nothing is published here, so OnDataUpdated fires only for newly parsed
                    // data.
                    return;
                }

                var (snap, err) = await FetchFullAsync().ConfigureAwait(false);
                // Clearing the cached body means an unchanged maxchange on the next tick still
                // triggers a full fetch.
                if (err is not null) { _lastError = err; _lastMaxChange = null; return; }
                // ParseSnapshot returns null when the JSON could not be parsed.
                if (snap is null)    { _lastError = "Parse error (unexpected JSON format)"; _lastMaxChange = null; return; }

                // Inject hot contract deltas
                snap.CurrentHotStrike      = _hcS;  snap.CurrentHotGexDelta = _hcD;
                // The 15- and 30-minute pairs are not copied onto the snapshot; they only feed
                // MaxPriors.
                snap.OneMinHotStrike       = _h1S;  snap.OneMinHotGexDelta  = _h1D;
                snap.FiveMinHotStrike      = _h5S;  snap.FiveMinHotGexDelta = _h5D;
                snap.TenMinHotStrike       = _h10S; snap.TenMinHotGexDelta  = _h10D;
                // Passes the list reference itself; ParseMaxChange replaces the field with a new
                // list rather than changing this one.
                snap.MaxPriors             = _latestMaxPriors;  // captured from MaxChange

                // Append trail point, then publish
                AppendTrailPoint(snap);
                // The trail is appended before _current is replaced, and the event is raised last.
                _lastError = null;
                _current   = snap;
                OnDataUpdated?.Invoke(snap);
            }
            catch (Exception ex)
            {
                // Also catches HttpClient timeouts and JSON failures outside the two parsers.
                _lastError = ex.GetType().Name + ": " + ex.Message;
                _lastMaxChange = null;
            }
            finally
            {
                // Releases the guard on every path, including the early returns.
                Volatile.Write(ref _polling, 0);
            }
        }

        // ── maxchange ─────────────────────────────────────────────────────────

        private async Task<bool> CheckChangedAsync()
        {
            // With no key, nothing is fetched and polling never publishes.
            if (string.IsNullOrEmpty(_apiKey)) return false;

            using var resp = await GatedGetAsync(
                $"{ApiUrl}/{_ticker}/classic/{_period}/maxchange", _apiKey).ConfigureAwait(false);

            string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                // Returning false here skips the full fetch, but PollAsync still records a
                // presence sample from the previous snapshot.
                _lastError = $"maxchange {(int)resp.StatusCode}: {json.Trim()}";
                return false;
            }

            // Exact ordinal string comparison, so any byte-level difference counts as a change.
            if (_lastMaxChange is not null && json == _lastMaxChange)
                return false;

            _lastMaxChange = json;
            // Hot-contract fields are updated here, before the full fetch, so they persist even if
            // that fetch fails.
            ParseMaxChange(json);
            return true;
        }

        /// <summary>
        /// Any exception is swallowed, so fields assigned before a failure keep their new values
        /// and the rest keep their old ones.
        /// </summary>
        private void ParseMaxChange(string json)
        {
            try
            {
                using var doc  = JsonDocument.Parse(json);
                var       root = doc.RootElement;

                // Each key holds [strike, delta]
                static (decimal S, decimal D) ReadPair(string key, JsonElement root)
                {
                    // A missing key, a non-array value or non-numeric items give 0 for that slot;
                    // only the first two items are read.
                    if (root.TryGetProperty(key, out var a) && a.ValueKind == JsonValueKind.Array)
                    {
                        decimal s = 0m, d = 0m; int i = 0;
                        foreach (var e in a.EnumerateArray())
                        {
                            if (i == 0 && e.ValueKind == JsonValueKind.Number) s = e.GetDecimal();
                            else if (i == 1 && e.ValueKind == JsonValueKind.Number) d = e.GetDecimal();
                            if (++i > 1) break;
                        }
                        return (s, d);
                    }
                    return (0m, 0m);
                }

                (_hcS, _hcD)   = ReadPair("current",   root);
                (_h1S, _h1D)   = ReadPair("one", root);
                (_h5S, _h5D)   = ReadPair("five",   root);
                (_h10S, _h10D) = ReadPair("ten",  root);
                (_h15S, _h15D) = ReadPair("fifteen",    root);
                (_h30S, _h30D) = ReadPair("thirty",    root);

                // Build priors: current + 1m + 5m + 10m + 15m + 30m contributors.
                static void AddPrior(List<(decimal,decimal)> l, decimal s, decimal d)
                { if (s != 0) l.Add((s, Math.Abs(d))); }

                // AddPrior skips zero strikes and stores the absolute delta, e.g. current [5000,
                // -120] becomes (5000, 120).
                var priors = new List<(decimal,decimal)>(6);
                AddPrior(priors, _hcS,  _hcD);
                AddPrior(priors, _h1S,  _h1D);
                AddPrior(priors, _h5S,  _h5D);
                AddPrior(priors, _h10S, _h10D);
                AddPrior(priors, _h15S, _h15D);
                AddPrior(priors, _h30S, _h30D);
                // Null rather than an empty list when every window had strike 0.
                _latestMaxPriors = priors.Count > 0 ? priors : null;
            }
            catch { }
        }

        // ── Full series ───────────────────────────────────────────────────────

        private async Task<(GexSnapshot Snapshot, string Error)> FetchFullAsync()
        {
            using var resp = await GatedGetAsync(
                $"{ApiUrl}/{_ticker}/classic/{_period}", _apiKey).ConfigureAwait(false);

            // The response is read after GatedGetAsync has released the gate; the using disposes
            // it afterwards.
            string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return (null, $"HTTP {(int)resp.StatusCode}: {json.Trim()}");

            // A successful status can still give a null snapshot if the body does not parse.
            return (ParseSnapshot(json), null);
        }

        /// <summary>
        /// The caller owns and must dispose the returned response.
        /// </summary>
        private static async Task<HttpResponseMessage> GatedGetAsync(string url, string apiKey)
        {
            await _apiGate.WaitAsync().ConfigureAwait(false);
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                var resp = await _http.SendAsync(req).ConfigureAwait(false);
                // The delay runs while the gate is still held, so consecutive requests from all
                // sources start at least 400 ms plus the response time apart.
                await Task.Delay(400).ConfigureAwait(false); // per-request spacing (~2.5/sec)
                return resp;
            }
            finally
            {
                // Released in finally so a failed send does not block every other source.
                _apiGate.Release();
            }
        }

        // ── Snapshot parser ──────────────────────────────────────────────────

        private static GexSnapshot ParseSnapshot(string json)
        {
            try
            {
                using var doc  = JsonDocument.Parse(json);
                var       root = doc.RootElement;

                decimal? GetNum(string name) =>
                    root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
                        ? v.GetDecimal() : null;

                // Spot falls back from "spot" to "price" to "last"; it is null only if none of
                // them is numeric.
                var spot = GetNum("spot") ?? GetNum("price") ?? GetNum("last");
                // A zero_gamma of exactly 0 is treated as absent.
                var zg   = GetNum("zero_gamma") is { } z && z != 0m ? z : (decimal?)null;

                // Parse major_pos/major_neg strikes
                var majorPos = new List<decimal>();
                var majorNeg = new List<decimal>();
                var majPosOI = GetNum("major_pos_oi");
                var majNegOI = GetNum("major_neg_oi");
                // The reported OI and vol strikes go in first and are merged when within 0.5, e.g.
                // 5000 and 5000.25 leave just 5000.
                AddIfMissing(majorPos, majPosOI, 0.5m);
                AddIfMissing(majorPos, GetNum("major_pos_vol"), 0.5m);
                AddIfMissing(majorNeg, majNegOI, 0.5m);
                AddIfMissing(majorNeg, GetNum("major_neg_vol"), 0.5m);

                // Parse strikes array — format: [strike, gex_vol, gex_oi, [priors...]]
                var strikes     = new List<(decimal, decimal)>();
                var fullStrikes = new List<GexStrike>();
                var posCand     = new List<(decimal S, decimal V)>();
                var negCand     = new List<(decimal S, decimal V)>();

                // Without a "strikes" array the major lists hold only the reported strikes and
                // both strike lists stay null.
                if (root.TryGetProperty("strikes", out var arr) && arr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var row in arr.EnumerateArray())
                    {
                        if (row.ValueKind != JsonValueKind.Array) continue;
                        decimal s = 0m, gexVol = 0m, gexOI = 0m;
                        var prs = new List<decimal>();
                        int idx = 0;
                        foreach (var el in row.EnumerateArray())
                        {
                            switch (idx)
                            {
                                case 0: if (el.ValueKind == JsonValueKind.Number) s      = el.GetDecimal(); break;
                                case 1: if (el.ValueKind == JsonValueKind.Number) gexVol = el.GetDecimal(); break;
                                case 2: if (el.ValueKind == JsonValueKind.Number) gexOI  = el.GetDecimal(); break;
                                case 3:
                                    if (el.ValueKind == JsonValueKind.Array)
                                        foreach (var p in el.EnumerateArray())
                                            if (p.ValueKind == JsonValueKind.Number) prs.Add(p.GetDecimal());
                                    break;
                            }
                            // Stops after the fourth element; extra columns are ignored.
                            if (++idx > 3) break;
                        }
                        // Rows with no numeric non-zero strike are dropped entirely.
                        if (s == 0m) continue;
                        // Only non-zero OI rows enter Strikes, as absolute values; the sign
                        // selects the positive or negative candidate list.
                        if (gexOI != 0m)
                        {
                            strikes.Add((s, Math.Abs(gexOI)));
                            if (gexOI > 0m) posCand.Add((s, gexOI));
                            else            negCand.Add((s, -gexOI));
                        }
                        // FullStrikes keeps rows with either GEX value non-zero and stores the
                        // signed values.
                        if (gexVol != 0m || gexOI != 0m)
                            fullStrikes.Add(new GexStrike
                            {
                                Price          = s,
                                GexVol         = gexVol,
                                GexOI          = gexOI,
                                Priors         = prs.Count > 0 ? prs.ToArray() : Array.Empty<decimal>()
                            });
                    }

                    // Sort by OI descending, then take up to 5 unique values for each type
                    posCand.Sort((a, b) => b.V.CompareTo(a.V));
                    // Both lists sort by magnitude descending, e.g. (5010,300),(5000,800) becomes
                    // 5000 first.
                    negCand.Sort((a, b) => b.V.CompareTo(a.V));

                    // Fills up to five strikes in total, counting the reported ones, and skips
                    // candidates within 0.5 of a strike already listed.
                    foreach (var v in posCand)
                    {
                        if (majorPos.Count >= 5) break;
                        AddIfMissing(majorPos, v.S, 0.5m);
                    }
                    foreach (var v in negCand)
                    {
                        if (majorNeg.Count >= 5) break;
                        AddIfMissing(majorNeg, v.S, 0.5m);
                    }
                }

                // Empty collections become null, so consumers test for null rather than for an
                // empty list.
                return new GexSnapshot
                {
                    Zero              = zg,
                    SumGexVol         = GetNum("sum_gex_vol"),
                    SumGexOi          = GetNum("sum_gex_oi"),
                    DeltaRiskReversal = GetNum("delta_risk_reversal"),
                    MajorPos          = majorPos.Count > 0 ? majorPos.ToArray() : null,
                    MajorNeg          = majorNeg.Count > 0 ? majorNeg.ToArray() : null,
                    MajorPosOI        = majPosOI ?? 0m,
                    MajorNegOI        = majNegOI ?? 0m,
                    Strikes           = strikes.Count > 0 ? strikes : null,
                    FullStrikes       = fullStrikes.Count > 0 ? fullStrikes : null,
                    Spot              = spot,
                    ReceivedUtc       = DateTime.UtcNow
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Uses the snapshot's own receive time, so trail timestamps match the published data.
        /// </summary>
        private void AppendTrailPoint(GexSnapshot snap)
        {
            var pt = new GexTrailPoint
            {
                Timestamp = snap.ReceivedUtc,
                ZeroGamma = snap.ZeroGamma,
                PosVol    = snap.MajorPosVol,
                NegVol    = snap.MajorNegVol,
                Drr       = snap.DeltaRiskReversal ?? 0m
            };
            lock (_trailLock)
                _trailPoints.Add(pt);
        }

        /// <summary>
        /// Ignores null and zero; the tolerance is inclusive, e.g. with [5000], 5000.5 is skipped
        /// and 5001 is added.
        /// </summary>
        internal static void AddIfMissing(List<decimal> list, decimal? v, decimal tol = 0.5m)
        {
            if (!v.HasValue || v.Value == 0m) return;
            foreach (var existing in list)
                if (Math.Abs(existing - v.Value) <= tol) return;
            list.Add(v.Value);
        }
    }
}
