/*
 * Tests NetClient and ProcessRunner. NetClient checks each request before sending: the network
 * switch first, then https, then an allowed host. It reads the body up to MaxBytes and fails with
 * a NetException naming the failure. ProcessRunner runs a program with arguments and a timeout and
 * returns stdout and stderr as one capped output. It kills the child on timeout and turns a launch
 * failure into a failed result.
 */
using System.Net;
using SyveTix.Core;

namespace SyveTix.Core.Tests;

public class NetClientTests
{
    /// <summary>
    /// Stands in for the network by counting calls and returning whatever the reply function
    /// builds, so a test can tell whether a request left the client.
    /// </summary>
    sealed class FakeHandler(Func<HttpResponseMessage> reply) : HttpMessageHandler
    {
        public int Calls;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        { Calls++; return Task.FromResult(reply()); }
    }

    static readonly Uri Ok = new("https://api.coingecko.com/x");

    /// <summary>
    /// Blocks on ThrowsAsync and returns the Failure of the NetException it expects.
    /// </summary>
    static NetClient.Failure Fails(Func<Task> f) => Assert.ThrowsAsync<NetClient.NetException>(f).Result.Failure;

    [Fact]
    public void PolicyOrderDisabledThenSchemeThenHost()
    {
        // The same http URL fails as Disabled with the switch off and as Insecure with it on, so
        // the switch is checked first. Host matching ignores case, as the upper-case host shows.
        Assert.Equal(NetClient.Failure.Disabled, Fails(() => { NetClient.Check(new Uri("http://evil.example"), false); return Task.CompletedTask; }));
        Assert.Equal(NetClient.Failure.Insecure, Fails(() => { NetClient.Check(new Uri("http://evil.example"), true); return Task.CompletedTask; }));
        Assert.Equal(NetClient.Failure.HostNotAllowed, Fails(() => { NetClient.Check(new Uri("https://evil.example"), true); return Task.CompletedTask; }));
        NetClient.Check(new Uri("https://API.open-meteo.com/v1"), true);
    }

    [Fact]
    public void DisabledSendsNothing()
    {
        var h = new FakeHandler(() => new HttpResponseMessage(HttpStatusCode.OK));
        // With the switch off, the handler is never called and RequestsSent stays 0.
        var net = new NetClient(() => false, h);
        Assert.Equal(NetClient.Failure.Disabled, Fails(() => net.GetAsync(Ok)));
        Assert.Equal((0, 0), (h.Calls, net.RequestsSent));
    }

    [Fact]
    public async Task BadStatusCarriesTheCode()
    {
        var net = new NetClient(() => true, new FakeHandler(() => new HttpResponseMessage(HttpStatusCode.NotFound)));
        var e = await Assert.ThrowsAsync<NetClient.NetException>(() => net.GetAsync(Ok));
        // A 404 still counts as a sent request, and the exception carries the status number.
        Assert.Equal((NetClient.Failure.BadStatus, 404, 1), (e.Failure, e.Status, net.RequestsSent));
    }

    [Fact]
    public async Task BothSizeCapsHold()
    {
        var declared = new NetClient(() => true, new FakeHandler(() =>
        {
            var r = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent([1]) };
            // The declared length alone triggers TooLarge, since the body itself is a single byte.
            r.Content.Headers.ContentLength = NetClient.MaxBytes + 1;
            return r;
        }));
        Assert.Equal(NetClient.Failure.TooLarge, Fails(() => declared.GetAsync(Ok)));
        // No Content-Length: the running count stops the read.
        var streamed = new NetClient(() => true, new FakeHandler(() =>
            new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(new MemoryStream(new byte[NetClient.MaxBytes + 1])) }));
        Assert.Equal(NetClient.Failure.TooLarge, Fails(() => streamed.GetAsync(Ok)));
        var exact = new NetClient(() => true, new FakeHandler(() =>
            new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(new MemoryStream(new byte[NetClient.MaxBytes])) }));
        // A body of exactly MaxBytes is still accepted, so the cap fails only beyond it.
        Assert.Equal(NetClient.MaxBytes, (await exact.GetAsync(Ok)).Length);
    }
}

public class ProcessRunnerTests
{
    /// <summary>
    /// Runs a snippet under sh -c with a 10-second default timeout.
    /// </summary>
    static Task<ProcessRunner.Result> Sh(string script, double seconds = 10) =>
        ProcessRunner.RunAsync("sh", ["-c", script], TimeSpan.FromSeconds(seconds));

    [Fact]
    public async Task OutputAndExitCode()
    {
        // stdout and stderr come back in one string without the final newline, and a non-zero exit
        // makes Ok false.
        Assert.Equal(new ProcessRunner.Result("hi there\noops", true, false), await Sh("echo 'hi there'; echo oops >&2"));
        Assert.False((await Sh("exit 3")).Ok);
    }

    [Fact]
    public async Task TimeoutKillsTheChild()
    {
        // sleep 20 against a 0.3-second timeout must return early with TimedOut set.
        var r = await Sh("sleep 20", 0.3);
        Assert.True(r.TimedOut && !r.Ok);
    }

    /// <summary>
    /// 100000 a's plus more text exceed the cap, and the output is cut to exactly MaxOutput
    /// characters.
    /// </summary>
    [Fact]
    public async Task OutputIsCapped() =>
        Assert.Equal(ProcessRunner.MaxOutput, (await Sh("head -c 100000 /dev/zero | tr '\\0' a; echo; echo more")).Output.Length);

    [Fact]
    public async Task AMissingProgramIsAFailedResult()
    {
        // A program that cannot start gives a result that is neither Ok nor timed out and has a
        // message in Output, not an exception.
        var r = await ProcessRunner.RunAsync("/no/such/program", [], TimeSpan.FromSeconds(5));
        Assert.False(r.Ok || r.TimedOut);
        Assert.NotEmpty(r.Output);
    }
}

public class KindsAndCodesTests
{
    [Fact]
    public void WidgetKindsRawValueTryParseAndMinSize()
    {
        // TryParse accepts only the exact camelCase raw value, not another casing, a number or an
        // empty string.
        Assert.Equal("systemStats", WidgetKind.SystemStats.RawValue());
        Assert.True(WidgetKinds.TryParse("nowPlaying", out var k) && k == WidgetKind.NowPlaying);
        Assert.False(WidgetKinds.TryParse("Clock", out _));
        Assert.False(WidgetKinds.TryParse("3", out _));
        Assert.False(WidgetKinds.TryParse("", out _));
        Assert.Equal(new Size(80, 40), WidgetKind.Label.MinSize());
        Assert.Equal(new Size(120, 90), WidgetKind.Gpu.MinSize());
        Assert.Equal(new Size(150, 110), WidgetKind.Web.MinSize());
    }

    [Fact]
    public void WeatherCodesDescribeAndEmoji()
    {
        // Codes outside the described ones, such as 4 and -1, give a dash and a cloud emoji, and a
        // clear code at night gives a moon.
        Assert.Equal(("Clear", "🌙"), (WeatherCodes.Describe(0), WeatherCodes.Emoji(0, day: false)));
        Assert.Equal(("Drizzle", "Thunderstorm", "—", "—"), (WeatherCodes.Describe(57), WeatherCodes.Describe(99), WeatherCodes.Describe(4), WeatherCodes.Describe(-1)));
        Assert.Equal(("🌧️", "☁️"), (WeatherCodes.Emoji(81), WeatherCodes.Emoji(4)));
    }
}
