using BrasaVik.Core.Audio;

namespace BrasaVik.Tests.Audio;

public class DeviceRefreshThrottleTests
{
    [Fact]
    public async Task A_second_turn_waits_until_the_first_is_disposed()
    {
        var throttle = new DeviceRefreshThrottle(TimeSpan.FromSeconds(2));
        var first = await throttle.WaitTurnAsync();
        var second = throttle.WaitTurnAsync();
        await Task.Delay(50);
        Assert.False(second.IsCompleted);
        first.Dispose();
        first.Dispose(); // a repeated dispose must not free a second slot
        (await second.WaitAsync(TimeSpan.FromSeconds(5))).Dispose();
        var third = throttle.WaitTurnAsync();
        Assert.True(third.IsCompleted);
    }

    [Fact]
    public void A_non_forced_refresh_inside_the_quiet_period_is_dropped()
    {
        var throttle = new DeviceRefreshThrottle(TimeSpan.FromSeconds(2));
        var t0 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        Assert.True(throttle.ShouldRefresh(t0));
        Assert.False(throttle.ShouldRefresh(t0.AddSeconds(1)));
        Assert.True(throttle.ShouldRefresh(t0.AddSeconds(2)));
    }
}
