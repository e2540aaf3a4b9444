/*
 * xUnit tests that fix the observable behavior of three per-host sign-in gates, each driven by a
 * token from `Begin`. The completion gate reports a session settled either after unchanged
 * critical material has been seen for a quiet period or after a fallback deadline. Navigation can
 * reset or extend both of those. The navigation gate chooses between observing the current
 * document once and dispatching. The presentation gate maps signals to presentation states. Across
 * all three, a superseded token, a cancelled token, or values that differ from the token yield
 * Ignored or StaleNoop rather than a state change.
 */
using System;
using Xunit;

public class ProviderSessionSettleCompletionGateTests
{
    [Fact]
    public void UnchangedMaterialForTheQuietPeriodCompletesAndCommits()
    {
        var gate = new ProviderSessionSettleCompletionGate();
        // Arguments are host id, intent, generation and the start time; times in these tests are
        // plain numbers on one clock.
        var token = gate.Begin("host", "ensure-session", 1, 1000);

        // The first sighting of fingerprint "fp" only starts the quiet window.
        Assert.Equal(ProviderSessionSettleCompletionDecision.Pending,
            gate.ObserveCriticalMaterial(token, "fp", 1000));
        // The same fingerprint 400 later (1000 to 1400) completes, so the quiet period is at most
        // 400 counted from the first sighting.
        Assert.Equal(ProviderSessionSettleCompletionDecision.CompletedQuiet,
            gate.ObserveCriticalMaterial(token, "fp", 1400));
        // The commit takes the current observation version together with the fingerprint and time;
        // a successful commit ends the session, as the IsActive check shows.
        Assert.True(gate.TryCommitQuietCompletion(
            token, gate.CaptureObservationVersion(token), "fp", 1400));
        Assert.False(gate.IsActive(token));
    }

    [Fact]
    public void FallbackCompletesOnceThenIgnores()
    {
        var gate = new ProviderSessionSettleCompletionGate();
        var token = gate.Begin("host", "ensure-session", 1, 0);

        // With Begin at 0, the fallback fires at 1800 but not at 1799, and once it has fired later
        // timeouts are Ignored, so completion is reported a single time.
        Assert.Equal(ProviderSessionSettleCompletionDecision.Pending, gate.ObserveTimeout(token, 1799));
        Assert.Equal(ProviderSessionSettleCompletionDecision.CompletedFallback, gate.ObserveTimeout(token, 1800));
        Assert.Equal(ProviderSessionSettleCompletionDecision.Ignored, gate.ObserveTimeout(token, 1801));
    }

    [Fact]
    public void NavigationClearsTheQuietWindowAndOutdatesCapturedVersions()
    {
        var gate = new ProviderSessionSettleCompletionGate();
        var token = gate.Begin("host", "ensure-session", 1, 0);
        // This version is captured before navigation so it can be checked again after navigation
        // starts.
        var before = gate.CaptureObservationVersion(token);
        gate.ObserveCriticalMaterial(token, before, "fp", 0);

        // Navigation start outdates `before`, so the material observation at 150 that still
        // carries it is Ignored.
        gate.ObserveNavigationStarted(token, 100);
        Assert.Equal(ProviderSessionSettleCompletionDecision.Ignored,
            gate.ObserveCriticalMaterial(token, before, "fp", 150));
        gate.ObserveNavigationCompleted(token, 200);
        gate.ObserveCriticalMaterial(token, "fp", 250);
        gate.ObserveNavigationCompleted(token, 300);
        // At 700 the fingerprint has been unchanged since 250, which is 450 and longer than the
        // 400 quiet period above, yet the result is Pending, so the navigation completed at 300
        // must have cleared the window.
        Assert.Equal(ProviderSessionSettleCompletionDecision.Pending,
            gate.ObserveCriticalMaterial(token, "fp", 700));
    }

    [Fact]
    public void FallbackExtensionIsClampedToTheAbsoluteMaximum()
    {
        var gate = new ProviderSessionSettleCompletionGate();
        var token = gate.Begin("host", "ensure-session", 1, 0);

        // Navigation start at 4000 pushes the fallback past 1800, but only up to 5000: Pending at
        // 4999, CompletedFallback at 5000.
        Assert.Equal(ProviderSessionSettleCompletionDecision.Pending, gate.ObserveNavigationStarted(token, 4000));
        Assert.Equal(ProviderSessionSettleCompletionDecision.Pending, gate.ObserveTimeout(token, 4999));
        Assert.Equal(ProviderSessionSettleCompletionDecision.CompletedFallback, gate.ObserveTimeout(token, 5000));
    }

    [Fact]
    public void TokenFromAnEarlierBeginIsIgnored()
    {
        var gate = new ProviderSessionSettleCompletionGate();
        var earlier = gate.Begin("host", "ensure-session", 1, 0);
        // A second Begin on the same gate supersedes the first, so the earlier token can neither
        // time out nor cancel, while the current one stays active.
        var current = gate.Begin("host", "ensure-session", 1, 0);

        Assert.Equal(ProviderSessionSettleCompletionDecision.Ignored, gate.ObserveTimeout(earlier, 9000));
        Assert.False(gate.Cancel(earlier));
        Assert.True(gate.IsActive(current));
    }

    [Fact]
    public void CancelSucceedsOnce()
    {
        var gate = new ProviderSessionSettleCompletionGate();
        var token = gate.Begin("host", "ensure-session", 1, 0);

        // Cancel succeeds once; afterwards the token is spent and its timeouts are Ignored.
        Assert.True(gate.Cancel(token));
        Assert.False(gate.Cancel(token));
        Assert.Equal(ProviderSessionSettleCompletionDecision.Ignored, gate.ObserveTimeout(token, 9000));
    }

    /// <summary>
    /// Each row breaks one argument: null host, empty intent, generation 0, negative time; any
    /// ArgumentException subtype passes.
    /// </summary>
    [Theory]
    [InlineData(null, "ensure-session", 1, 0)]
    [InlineData("host", "", 1, 0)]
    [InlineData("host", "ensure-session", 0, 0)]
    [InlineData("host", "ensure-session", 1, -1)]
    public void BeginRejectsBadArguments(string hostId, string intent, long generation, long now)
    {
        Assert.ThrowsAny<ArgumentException>(
            () => new ProviderSessionSettleCompletionGate().Begin(hostId, intent, generation, now));
    }
}

public class ProviderSessionSettleNavigationGateTests
{
    /// <summary>
    /// Passes one URL for all three URL parameters, `currentId` for the first and third id,
    /// `commitId` for the second, and true for both flags.
    /// </summary>
    private static ProviderSessionSettleNavigationDecision Decide(
        ProviderSessionSettleNavigationGate gate, ProviderSessionSettleNavigationToken token,
        ulong currentId, ulong commitId, string url)
    {
        return gate.Decide(token, url, url, url, currentId, commitId, currentId, true, true);
    }

    [Fact]
    public void EnsureSessionOnTheCommittedOriginObservesTheCurrentDocumentOnce()
    {
        var gate = new ProviderSessionSettleNavigationGate();
        var token = gate.Begin("host", "ensure-session", 1);

        // The URLs differ only in host letter case and an explicit port 443 and still count as one
        // origin; the next call with the same ids dispatches, so the current document is observed
        // only once per token.
        Assert.Equal(ProviderSessionSettleNavigationDecision.ObserveCurrentDocument,
            gate.Decide(token, "https://login.example.com/done", "https://LOGIN.example.com:443/next",
                "https://login.example.com", 7, 7, 7, true, true));
        Assert.Equal(ProviderSessionSettleNavigationDecision.Dispatch,
            Decide(gate, token, 7, 7, "https://login.example.com/next"));
    }

    /// <summary>
    /// Each row breaks one condition: intent other than ensure-session, commit id differing from
    /// the current id, zero ids, http scheme, non-default port, user info, an IP-literal host, or a
    /// trailing-dot host.
    /// </summary>
    [Theory]
    [InlineData("select-account", 7UL, 7UL, "https://login.example.com/")]
    [InlineData("ensure-session", 7UL, 8UL, "https://login.example.com/")]
    [InlineData("ensure-session", 0UL, 0UL, "https://login.example.com/")]
    [InlineData("ensure-session", 7UL, 7UL, "http://login.example.com/")]
    [InlineData("ensure-session", 7UL, 7UL, "https://login.example.com:8443/")]
    [InlineData("ensure-session", 7UL, 7UL, "https://user@login.example.com/")]
    [InlineData("ensure-session", 7UL, 7UL, "https://192.0.2.10/")]
    [InlineData("ensure-session", 7UL, 7UL, "https://login.example.com./")]
    public void OtherwiseDispatches(string intent, ulong currentId, ulong commitId, string url)
    {
        var gate = new ProviderSessionSettleNavigationGate();
        var token = gate.Begin("host", intent, 1);

        Assert.Equal(ProviderSessionSettleNavigationDecision.Dispatch,
            Decide(gate, token, currentId, commitId, url));
    }

    [Theory]
    [InlineData("https://other.example.com/a", false)]
    [InlineData("https://Login.Example.COM/b?x=1", true)]
    public void SameOriginIgnoresPathAndHostCase(string right, bool expected)
    {
        // Only the origin counts: path, query and host letter case are ignored.
        Assert.Equal(expected, ProviderSessionSettleNavigationGate.AreSameCanonicalHttpsOrigin(
            "https://login.example.com/a", right));
    }
}

public class AuthHostLoginPresentationGateTests
{
    [Fact]
    public void CommittedSessionSyncsUntilTerminalEndsIt()
    {
        var gate = new AuthHostLoginPresentationGate();
        var token = gate.Begin("host", "ensure-session", 3);

        // A committed post-login signal with both flags true puts the session into SessionSyncing.
        Assert.Equal(AuthHostLoginPresentationDecision.SessionSyncing, gate.Observe(token, "host", "ensure-session", 3,
            AuthHostLoginPresentationSignal.ControlledPostLoginCommitted, true, true));
        Assert.Equal(AuthHostLoginPresentationDecision.Terminal, gate.Observe(token, "host", "ensure-session", 3,
            AuthHostLoginPresentationSignal.Terminal, false, false));
        // After Terminal the token is finished, and even a valid committed signal is StaleNoop.
        Assert.Equal(AuthHostLoginPresentationDecision.StaleNoop, gate.Observe(token, "host", "ensure-session", 3,
            AuthHostLoginPresentationSignal.ControlledPostLoginCommitted, true, true));
    }

    /// <summary>
    /// Syncing needs both flags true and an ensure-session or select-account intent; add-account
    /// stays InteractionRequired even with both flags set.
    /// </summary>
    [Theory]
    [InlineData("select-account", true, true, AuthHostLoginPresentationDecision.SessionSyncing)]
    [InlineData("ensure-session", false, true, AuthHostLoginPresentationDecision.InteractionRequired)]
    [InlineData("ensure-session", true, false, AuthHostLoginPresentationDecision.InteractionRequired)]
    [InlineData("add-account", true, true, AuthHostLoginPresentationDecision.InteractionRequired)]
    public void CommittedSignalSyncsOnlyWhenRevealedAndCommitted(
        string intent, bool revealed, bool committed, AuthHostLoginPresentationDecision expected)
    {
        var gate = new AuthHostLoginPresentationGate();
        var token = gate.Begin("host", intent, 3);

        Assert.Equal(expected, gate.Observe(token, "host", intent, 3,
            AuthHostLoginPresentationSignal.ControlledPostLoginCommitted, revealed, committed));
    }

    /// <summary>
    /// A host, intent or generation that differs from the token's makes even a Terminal signal
    /// StaleNoop.
    /// </summary>
    [Theory]
    [InlineData("other-host", "ensure-session", 3)]
    [InlineData("host", "select-account", 3)]
    [InlineData("host", "ensure-session", 4)]
    public void ValuesThatDifferFromTheTokenAreStale(string hostId, string intent, long generation)
    {
        var gate = new AuthHostLoginPresentationGate();
        var token = gate.Begin("host", "ensure-session", 3);

        Assert.Equal(AuthHostLoginPresentationDecision.StaleNoop, gate.Observe(token, hostId, intent, generation,
            AuthHostLoginPresentationSignal.Terminal, true, true));
    }

    /// <summary>
    /// The inputs 20, 16 and 12 sum to 48 yet give 64, so 64 is a floor; 30, 24 and 16 sum to 70
    /// and give 78, above that floor.
    /// </summary>
    [Theory]
    [InlineData(20, 16, 12, 64)]
    [InlineData(30, 24, 16, 78)]
    public void StatusBarHeightHasAMinimum(int title, int description, int padding, int expected)
    {
        Assert.Equal(expected, AuthHostLoginPresentationGate.ResolveStatusBarHeight(title, description, padding));
    }

    /// <summary>
    /// Rows cover a sum overflowing int (int.MaxValue plus 1), zero title, zero description and
    /// negative padding.
    /// </summary>
    [Theory]
    [InlineData(int.MaxValue, 1, 0)]
    [InlineData(0, 16, 12)]
    [InlineData(20, 0, 12)]
    [InlineData(20, 16, -1)]
    public void StatusBarHeightRejectsBadArguments(int title, int description, int padding)
    {
        Assert.Throws<ArgumentOutOfRangeException>(
            () => AuthHostLoginPresentationGate.ResolveStatusBarHeight(title, description, padding));
    }
}
