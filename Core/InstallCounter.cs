/*
 * Sends at most one install-count POST per UTC calendar day, gated by a switch callback and a
 * stored last-day string read and written through delegates. Start creates a disarmed timer and
 * SwitchChanged arms it to call CountAsync after FirstDelay and then every Interval, or stops it
 * while the switch is off. CountAsync takes a one-slot semaphore without waiting, so an
 * overlapping call returns false at once. The day is stored only after a 204 response, so other
 * outcomes leave it unchanged and a later tick retries.
 */
namespace TorveTra.Core;

using System.Globalization;

public sealed class InstallCounter : IDisposable
{
    public static readonly Uri Endpoint = ServerSetting.Address("api/v1/installs", "https://installs.example/api/v1/installs");
    public static readonly TimeSpan FirstDelay = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan Interval = TimeSpan.FromHours(24);

    private IInstallCountTransport _transport;
    private Func<InstallCountRequest> _request;
    private Func<bool> _isOn;
    private Func<string?> _lastDay;
    private Action<string> _setLastDay;
    private readonly Func<DateTimeOffset> _now;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Timer? _timer;

    public InstallCounter(
        IInstallCountTransport transport,
        Func<InstallCountRequest> request,
        Func<bool> isOn,
        Func<string?> lastDay,
        Action<string> setLastDay,
        Func<DateTimeOffset>? now = null)
    {
        _transport = transport;
        _request = request;
        _isOn = isOn;
        _lastDay = lastDay;
        _setLastDay = setLastDay;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Formatted from the UTC date with the invariant culture, so the stored string compares
    /// exactly regardless of local time zone or culture.
    /// </summary>
    public string Today => _now().UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public async Task<bool> CountAsync(CancellationToken cancel = default)
    {
        // A zero timeout means a second caller gets false immediately instead of queuing behind a
        // running count.
        if (!await _gate.WaitAsync(0, cancel))
        {
            return false;
        }
        try
        {
            if (!_isOn())
            {
                return false;
            }
            string today = Today;
            if (_lastDay() == today)
            {
                return false;
            }
            int status = await _transport.PostJsonAsync(Endpoint, _request().ToJson(), cancel);
            // Any status other than 204 counts as failure and does not record the day.
            if (status != 204)
            {
                return false;
            }
            _setLastDay(today);
            return true;
        }
        catch (Exception)
        {
            // Errors thrown during the attempt are reported as false, so the timer callback never
            // sees an exception.
            return false;
        }
        finally
        {
            _ = _gate.Release();
        }
    }

    public void Start()
    {
        // Created with infinite due time and period so it stays idle until SwitchChanged arms it;
        // the ??= makes repeated Start calls reuse the same timer.
        _timer ??= new Timer(
            state => _ = CountAsync(),
            null,
            Timeout.Infinite,
            Timeout.Infinite);
        SwitchChanged();
    }

    public void SwitchChanged()
    {
        if (_timer == null)
        {
            return;
        }
        // Change restarts the due time, so switching on again waits the full FirstDelay before the
        // first count.
        _ = _isOn() ? _timer.Change(FirstDelay, Interval) : _timer.Change(Timeout.Infinite, Timeout.Infinite);
    }

    public void Dispose()
    {
        _timer?.Dispose();
        // Clearing the field makes SwitchChanged a no-op afterwards and lets a later Start build a
        // new timer.
        _timer = null;
    }
}
