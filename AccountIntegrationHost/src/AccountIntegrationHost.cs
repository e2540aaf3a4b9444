/*
 * Three token-guarded gates track one provider session flow each: the completion gate decides when
 * a settle has finished, the navigation gate makes a one-shot choice between dispatching a
 * navigation and observing the document already loaded, and the presentation gate maps login
 * signals to UI states. Each gate's Begin issues a token carrying an incrementing sequence and
 * replaces the current one, so older tokens become stale. Every later call first checks the token
 * against the current one and an active flag, and stale calls get a neutral answer instead of
 * touching state. In the completion gate, navigation events bump an observation version and extend
 * a fallback deadline, while fingerprint probes end the flow once one value stays unchanged for a
 * quiet period.
 */
using System;

/// <summary>
/// The constructor is internal, so tokens come only from the gate's Begin; a token counts as
/// current only when all four properties match the gate's latest token.
/// </summary>
public sealed class ProviderSessionSettleCompletionToken
{
    internal ProviderSessionSettleCompletionToken(string hostId, string intent, long flowGeneration, long sequence)
    {
        HostId = hostId;
        Intent = intent;
        FlowGeneration = flowGeneration;
        Sequence = sequence;
    }

    public string HostId { get; private set; }
    public string Intent { get; private set; }
    public long FlowGeneration { get; private set; }
    public long Sequence { get; private set; }
}

public enum ProviderSessionSettleCompletionDecision
{
    Ignored,
    Pending,
    CompletedQuiet,
    CompletedFallback
}

public sealed class ProviderSessionSettleCompletionGate
{
    /// <summary>
    /// Deadlines are relative to the caller's nowMilliseconds: fallback 1800 ms after Begin or the
    /// last navigation event, never past the absolute cap 5000 ms after Begin, and quiet completion
    /// needs an unchanged fingerprint for 400 ms.
    /// </summary>
    public const int ProbeIntervalMilliseconds = 100;
    public const int QuietPeriodMilliseconds = 400;
    public const int FallbackMilliseconds = 1800;
    public const int AbsoluteMaximumMilliseconds = 5000;

    private long _sequence;
    private ProviderSessionSettleCompletionToken _current;
    private bool _active;
    private bool _navigationPending;
    private long _fallbackAtMilliseconds;
    private long _absoluteMaximumAtMilliseconds;
    /// <summary>
    /// Bumped by each navigation event, so a fingerprint probe captured before a navigation is
    /// rejected when its result comes back.
    /// </summary>
    private long _observationVersion;
    private string _criticalMaterialFingerprint = "";
    /// <summary>
    /// -1 means no fingerprint has been recorded since Begin or the last reset, so the quiet-period
    /// test cannot pass.
    /// </summary>
    private long _quietSinceMilliseconds = -1;

    /// <summary>
    /// Replaces any earlier flow and resets all observation state. Example: now=1000 gives fallback
    /// at 2800 and absolute maximum at 6000, with the version starting at 1.
    /// </summary>
    public ProviderSessionSettleCompletionToken Begin(
        string hostId, string intent, long flowGeneration, long nowMilliseconds)
    {
        if (String.IsNullOrEmpty(hostId)) throw new ArgumentException("hostId");
        if (String.IsNullOrEmpty(intent)) throw new ArgumentException("intent");
        if (flowGeneration <= 0) throw new ArgumentOutOfRangeException("flowGeneration");
        if (nowMilliseconds < 0) throw new ArgumentOutOfRangeException("nowMilliseconds");
        // Pre-incrementing the sequence makes every earlier token fail IsCurrent, even one with
        // the same host, intent and generation.
        _current = new ProviderSessionSettleCompletionToken(
            hostId, intent, flowGeneration, ++_sequence);
        _active = true;
        _navigationPending = false;
        _fallbackAtMilliseconds = AddBounded(
            nowMilliseconds, FallbackMilliseconds);
        _absoluteMaximumAtMilliseconds = AddBounded(
            nowMilliseconds, AbsoluteMaximumMilliseconds);
        _criticalMaterialFingerprint = "";
        _quietSinceMilliseconds = -1;
        _observationVersion = 1;
        return _current;
    }

    /// <summary>
    /// Marks a navigation in flight, which blocks quiet completion until
    /// ObserveNavigationCompleted; the timeout check runs after the fallback is extended, so a flow
    /// already past its absolute maximum still ends here with CompletedFallback.
    /// </summary>
    public ProviderSessionSettleCompletionDecision ObserveNavigationStarted(
        ProviderSessionSettleCompletionToken token, long nowMilliseconds)
    {
        if (!IsCurrent(token) || !_active)
            return ProviderSessionSettleCompletionDecision.Ignored;
        _navigationPending = true;
        ResetQuietObservation();
        _observationVersion++;
        ExtendFallback(nowMilliseconds);
        return ObserveTimeout(token, nowMilliseconds);
    }

    public ProviderSessionSettleCompletionDecision ObserveNavigationCompleted(
        ProviderSessionSettleCompletionToken token, long nowMilliseconds)
    {
        if (!IsCurrent(token) || !_active)
            return ProviderSessionSettleCompletionDecision.Ignored;
        _navigationPending = false;
        // Material seen before the navigation says nothing about the new document, so the quiet
        // clock starts over.
        ResetQuietObservation();
        _observationVersion++;
        ExtendFallback(nowMilliseconds);
        return ObserveTimeout(token, nowMilliseconds);
    }

    public ProviderSessionSettleCompletionDecision ObserveCriticalMaterial(
        ProviderSessionSettleCompletionToken token,
        string fingerprint,
        long nowMilliseconds)
    {
        // Uses the live version, so this overload is never rejected as out of date; use the other
        // overload with a version captured before an asynchronous probe.
        return ObserveCriticalMaterial(
            token, CaptureObservationVersion(token), fingerprint, nowMilliseconds);
    }

    public ProviderSessionSettleCompletionDecision ObserveCriticalMaterial(
        ProviderSessionSettleCompletionToken token,
        long observationVersion,
        string fingerprint,
        long nowMilliseconds)
    {
        if (!IsCurrent(token) || !_active)
            return ProviderSessionSettleCompletionDecision.Ignored;
        // Timeout is checked first, so an expired flow reports CompletedFallback even when the
        // probe's version is stale.
        var timeout = ObserveTimeout(token, nowMilliseconds);
        if (timeout != ProviderSessionSettleCompletionDecision.Pending)
            return timeout;
        if (observationVersion != _observationVersion)
            return ProviderSessionSettleCompletionDecision.Ignored;
        // While navigation is pending or the probe found nothing, the result is Pending and the
        // quiet clock is left as it is.
        if (_navigationPending || String.IsNullOrEmpty(fingerprint))
            return ProviderSessionSettleCompletionDecision.Pending;
        if (!String.Equals(
            _criticalMaterialFingerprint, fingerprint, StringComparison.Ordinal))
        {
            _criticalMaterialFingerprint = fingerprint;
            _quietSinceMilliseconds = nowMilliseconds;
            return ProviderSessionSettleCompletionDecision.Pending;
        }
        // The now >= quietSince test keeps a clock that moved backwards from looking like a long
        // quiet period.
        if (_quietSinceMilliseconds >= 0 &&
            nowMilliseconds >= _quietSinceMilliseconds &&
            nowMilliseconds - _quietSinceMilliseconds >= QuietPeriodMilliseconds)
        {
            // This does not deactivate the gate; the caller must still win
            // TryCommitQuietCompletion, so a quiet result and a fallback cannot both take effect.
            return ProviderSessionSettleCompletionDecision.CompletedQuiet;
        }
        return ProviderSessionSettleCompletionDecision.Pending;
    }

    /// <summary>
    /// Repeats the quiet checks and claims completion by clearing the active flag. It returns
    /// false, without completing, once a deadline has passed, which leaves ObserveTimeout to report
    /// the fallback.
    /// </summary>
    public bool TryCommitQuietCompletion(
        ProviderSessionSettleCompletionToken token,
        long observationVersion,
        string fingerprint,
        long nowMilliseconds)
    {
        if (!IsCurrent(token) || !_active ||
            observationVersion != _observationVersion ||
            _navigationPending ||
            String.IsNullOrEmpty(fingerprint))
        {
            return false;
        }
        if (nowMilliseconds >= _fallbackAtMilliseconds ||
            nowMilliseconds >= _absoluteMaximumAtMilliseconds)
        {
            return false;
        }
        if (!String.Equals(
            _criticalMaterialFingerprint, fingerprint, StringComparison.Ordinal))
        {
            // A changed fingerprint at commit time restarts the quiet clock, and the caller must
            // observe again.
            _criticalMaterialFingerprint = fingerprint;
            _quietSinceMilliseconds = nowMilliseconds;
            return false;
        }
        if (_quietSinceMilliseconds < 0 ||
            nowMilliseconds < _quietSinceMilliseconds ||
            nowMilliseconds - _quietSinceMilliseconds < QuietPeriodMilliseconds)
        {
            return false;
        }
        _active = false;
        return true;
    }

    /// <summary>
    /// Returns -1 for a stale or inactive token; the main flow version starts at 1, so -1 never
    /// matches a live version.
    /// </summary>
    public long CaptureObservationVersion(
        ProviderSessionSettleCompletionToken token)
    {
        return IsCurrent(token) && _active
            ? _observationVersion
            : -1;
    }

    public ProviderSessionSettleCompletionDecision ObserveTimeout(
        ProviderSessionSettleCompletionToken token, long nowMilliseconds)
    {
        if (!IsCurrent(token) || !_active)
            return ProviderSessionSettleCompletionDecision.Ignored;
        // A flow stays pending only while it is before both deadlines; reaching either one ends
        // the flow exactly once.
        if (nowMilliseconds < _fallbackAtMilliseconds &&
            nowMilliseconds < _absoluteMaximumAtMilliseconds)
        {
            return ProviderSessionSettleCompletionDecision.Pending;
        }
        _active = false;
        return ProviderSessionSettleCompletionDecision.CompletedFallback;
    }

    /// <summary>
    /// Clears the quiet state but leaves the version unchanged; a stale or finished token returns
    /// false.
    /// </summary>
    public bool Cancel(ProviderSessionSettleCompletionToken token)
    {
        if (!IsCurrent(token) || !_active) return false;
        _active = false;
        ResetQuietObservation();
        return true;
    }

    public bool IsActive(ProviderSessionSettleCompletionToken token)
    {
        return _active && IsCurrent(token);
    }

    private bool IsCurrent(ProviderSessionSettleCompletionToken token)
    {
        return token != null && _current != null &&
            token.Sequence == _current.Sequence &&
            token.FlowGeneration == _current.FlowGeneration &&
            String.Equals(token.HostId, _current.HostId, StringComparison.Ordinal) &&
            String.Equals(token.Intent, _current.Intent, StringComparison.Ordinal);
    }

    /// <summary>
    /// Moves the fallback to 1800 ms after now, capped at the absolute maximum. Example: Begin at 0
    /// and a navigation at 4000 give a candidate of 5800, held to 5000.
    /// </summary>
    private void ExtendFallback(long nowMilliseconds)
    {
        var candidate = AddBounded(
            nowMilliseconds, FallbackMilliseconds);
        _fallbackAtMilliseconds = Math.Min(
            candidate, _absoluteMaximumAtMilliseconds);
    }

    private void ResetQuietObservation()
    {
        _criticalMaterialFingerprint = "";
        _quietSinceMilliseconds = -1;
    }

    /// <summary>
    /// Saturating add: a value within increment of long.MaxValue yields long.MaxValue instead of
    /// wrapping negative.
    /// </summary>
    private static long AddBounded(long value, int increment)
    {
        if (value > long.MaxValue - increment) return long.MaxValue;
        return value + increment;
    }
}
/// <summary>
/// Created only by ProviderSessionSettleNavigationGate.Begin; identity is the four properties
/// together.
/// </summary>
public sealed class ProviderSessionSettleNavigationToken
{
    internal ProviderSessionSettleNavigationToken(
        string hostId, string intent, long flowGeneration, long sequence)
    {
        HostId = hostId;
        Intent = intent;
        FlowGeneration = flowGeneration;
        Sequence = sequence;
    }

    public string HostId { get; private set; }
    public string Intent { get; private set; }
    public long FlowGeneration { get; private set; }
    public long Sequence { get; private set; }
}

public enum ProviderSessionSettleNavigationDecision
{
    Dispatch,
    ObserveCurrentDocument
}

public sealed class ProviderSessionSettleNavigationGate
{
    private long _sequence;
    private ProviderSessionSettleNavigationToken _current;
    private bool _active;

    /// <summary>
    /// Each token gets at most one real decision, because Decide clears the active flag.
    /// </summary>
    public ProviderSessionSettleNavigationToken Begin(
        string hostId, string intent, long flowGeneration)
    {
        if (String.IsNullOrEmpty(hostId)) throw new ArgumentException("hostId");
        if (String.IsNullOrEmpty(intent)) throw new ArgumentException("intent");
        if (flowGeneration <= 0) throw new ArgumentOutOfRangeException("flowGeneration");
        _current = new ProviderSessionSettleNavigationToken(
            hostId, intent, flowGeneration, ++_sequence);
        _active = true;
        return _current;
    }

    public ProviderSessionSettleNavigationDecision Decide(
        ProviderSessionSettleNavigationToken token,
        string currentDocumentUrl,
        string frozenDestinationUrl,
        string settleOrigin,
        ulong currentNavigationId,
        ulong destinationDocumentCommitNavigationId,
        ulong destinationScopedProofNavigationId,
        bool exactDestinationDocumentCommitted,
        bool destinationScopedProofEstablished)
    {
        // A stale or already used token falls back to Dispatch, the choice that does not rely on
        // the current document.
        if (!IsCurrent(token) || !_active)
            return ProviderSessionSettleNavigationDecision.Dispatch;
        // The token is consumed before any check, so a later call with the same token gets
        // Dispatch.
        _active = false;
        // Observing in place needs the ensure-session intent, and it needs the current navigation,
        // the destination commit and the scoped proof to share one non-zero id with both flags
        // set.
        if (token.Intent != "ensure-session" || currentNavigationId == 0 ||
            destinationDocumentCommitNavigationId != currentNavigationId ||
            destinationScopedProofNavigationId != currentNavigationId ||
            !exactDestinationDocumentCommitted ||
            !destinationScopedProofEstablished)
        {
            return ProviderSessionSettleNavigationDecision.Dispatch;
        }
        string currentOrigin;
        string destinationOrigin;
        string canonicalSettleOrigin;
        if (!TryCanonicalHttpsOrigin(
                currentDocumentUrl, out currentOrigin) ||
            !TryCanonicalHttpsOrigin(
                frozenDestinationUrl, out destinationOrigin) ||
            !TryCanonicalHttpsOrigin(settleOrigin, out canonicalSettleOrigin))
        {
            return ProviderSessionSettleNavigationDecision.Dispatch;
        }
        return String.Equals(currentOrigin, destinationOrigin, StringComparison.Ordinal) &&
               String.Equals(destinationOrigin, canonicalSettleOrigin, StringComparison.Ordinal)
            ? ProviderSessionSettleNavigationDecision.ObserveCurrentDocument
            : ProviderSessionSettleNavigationDecision.Dispatch;
    }

    /// <summary>
    /// Returns false if either side is not a canonical https origin, so two unparseable values
    /// never compare equal.
    /// </summary>
    public static bool AreSameCanonicalHttpsOrigin(string left, string right)
    {
        string leftOrigin;
        string rightOrigin;
        return TryCanonicalHttpsOrigin(left, out leftOrigin) &&
            TryCanonicalHttpsOrigin(right, out rightOrigin) &&
            String.Equals(leftOrigin, rightOrigin, StringComparison.Ordinal);
    }

    public bool Cancel(ProviderSessionSettleNavigationToken token)
    {
        if (!IsCurrent(token) || !_active) return false;
        _active = false;
        return true;
    }

    private bool IsCurrent(ProviderSessionSettleNavigationToken token)
    {
        return token != null && _current != null &&
               token.Sequence == _current.Sequence &&
               token.FlowGeneration == _current.FlowGeneration &&
               String.Equals(token.HostId, _current.HostId, StringComparison.Ordinal) &&
               String.Equals(token.Intent, _current.Intent, StringComparison.Ordinal);
    }

    /// <summary>
    /// Accepts only absolute https URLs with no user info on port 443; the default https port
    /// resolves to 443, so any other explicit port fails.
    /// </summary>
    private static bool TryCanonicalHttpsOrigin(string value, out string origin)
    {
        origin = "";
        Uri uri;
        if (!Uri.TryCreate(value ?? "", UriKind.Absolute, out uri) ||
            !String.Equals(uri.Scheme, Uri.UriSchemeHttps,
                StringComparison.OrdinalIgnoreCase) ||
            !String.IsNullOrEmpty(uri.UserInfo) || uri.Port != 443)
        {
            return false;
        }
        string host;
        try
        {
            // IdnHost gives the punycode form, so Unicode and ASCII spellings of one domain
            // canonicalize alike; any exception here rejects the value.
            host = uri.IdnHost.ToLowerInvariant();
        }
        catch
        {
            return false;
        }
        // A trailing dot and IP-address hosts are rejected, since CheckHostName must report a DNS
        // name.
        if (String.IsNullOrEmpty(host) || host.EndsWith(".", StringComparison.Ordinal) ||
            Uri.CheckHostName(host) != UriHostNameType.Dns)
        {
            return false;
        }
        origin = "https://" + host + ":443";
        return true;
    }
}
/// <summary>
/// Issued only by AuthHostLoginPresentationGate.Begin and matched on all four properties.
/// </summary>
public sealed class AuthHostLoginPresentationToken
{
    internal AuthHostLoginPresentationToken(
        string hostId, string intent, long flowGeneration, long sequence)
    {
        HostId = hostId;
        Intent = intent;
        FlowGeneration = flowGeneration;
        Sequence = sequence;
    }

    public string HostId { get; private set; }
    public string Intent { get; private set; }
    public long FlowGeneration { get; private set; }
    public long Sequence { get; private set; }
}

public enum AuthHostLoginPresentationDecision
{
    StaleNoop,
    InteractionRequired,
    SessionSyncing,
    Terminal
}

public enum AuthHostLoginPresentationSignal
{
    ControlledPostLoginCommitted,
    Terminal
}

public sealed class AuthHostLoginPresentationGate
{
    private long _sequence;
    private AuthHostLoginPresentationToken _current;
    private bool _active;

    /// <summary>
    /// Adds the three heights plus 8 in long arithmetic to avoid int overflow, with a floor of 64.
    /// Example: 20+16+12+8=56 gives 64, and 24+20+16+8=68 gives 68.
    /// </summary>
    public static int ResolveStatusBarHeight(
        int titleLineHeight, int descriptionLineHeight, int verticalPadding)
    {
        if (titleLineHeight <= 0)
            throw new ArgumentOutOfRangeException("titleLineHeight");
        if (descriptionLineHeight <= 0)
            throw new ArgumentOutOfRangeException("descriptionLineHeight");
        if (verticalPadding < 0)
            throw new ArgumentOutOfRangeException("verticalPadding");
        var required = (long)titleLineHeight +
            descriptionLineHeight + verticalPadding + 8L;
        // A total above int.MaxValue is reported under titleLineHeight even when another argument
        // caused it.
        if (required > int.MaxValue)
            throw new ArgumentOutOfRangeException("titleLineHeight");
        return (int)Math.Max(64L, required);
    }

    public AuthHostLoginPresentationToken Begin(
        string hostId, string intent, long flowGeneration)
    {
        if (String.IsNullOrEmpty(hostId)) throw new ArgumentException("hostId");
        if (String.IsNullOrEmpty(intent)) throw new ArgumentException("intent");
        if (flowGeneration <= 0) throw new ArgumentOutOfRangeException("flowGeneration");
        _current = new AuthHostLoginPresentationToken(
            hostId, intent, flowGeneration, ++_sequence);
        _active = true;
        return _current;
    }

    /// <summary>
    /// The host id, intent and generation passed in must also equal the token's own values, or the
    /// call is StaleNoop.
    /// </summary>
    public AuthHostLoginPresentationDecision Observe(
        AuthHostLoginPresentationToken token,
        string hostId,
        string intent,
        long flowGeneration,
        AuthHostLoginPresentationSignal signal,
        bool interactionWasRevealed,
        bool controlledDocumentCommitted)
    {
        if (!IsCurrent(token, hostId, intent, flowGeneration) || !_active)
            return AuthHostLoginPresentationDecision.StaleNoop;
        // Terminal is the only signal that deactivates the gate; later calls with this token
        // return StaleNoop.
        if (signal == AuthHostLoginPresentationSignal.Terminal)
        {
            _active = false;
            return AuthHostLoginPresentationDecision.Terminal;
        }
        // SessionSyncing needs the committed post-login signal, revealed interaction, a committed
        // document and one of two intents; it leaves the gate active, so it can be reported again.
        // All other cases get InteractionRequired.
        if (signal == AuthHostLoginPresentationSignal
                .ControlledPostLoginCommitted && interactionWasRevealed &&
            controlledDocumentCommitted &&
            (String.Equals(intent, "ensure-session", StringComparison.Ordinal) ||
             String.Equals(intent, "select-account", StringComparison.Ordinal)))
        {
            return AuthHostLoginPresentationDecision.SessionSyncing;
        }
        return AuthHostLoginPresentationDecision.InteractionRequired;
    }

    public bool Cancel(AuthHostLoginPresentationToken token)
    {
        // Passes the token's own values as the expected ones, so only the current-token check
        // matters; a null token returns false.
        if (!IsCurrent(token, token == null ? "" : token.HostId,
                token == null ? "" : token.Intent,
                token == null ? 0 : token.FlowGeneration) || !_active)
        {
            return false;
        }
        _active = false;
        return true;
    }

    private bool IsCurrent(
        AuthHostLoginPresentationToken token,
        string hostId,
        string intent,
        long flowGeneration)
    {
        return token != null && _current != null &&
               token.Sequence == _current.Sequence &&
               token.FlowGeneration == _current.FlowGeneration &&
               String.Equals(token.HostId, _current.HostId, StringComparison.Ordinal) &&
               String.Equals(token.Intent, _current.Intent, StringComparison.Ordinal) &&
               String.Equals(hostId, token.HostId, StringComparison.Ordinal) &&
               String.Equals(intent, token.Intent, StringComparison.Ordinal) &&
               flowGeneration == token.FlowGeneration;
    }
}
