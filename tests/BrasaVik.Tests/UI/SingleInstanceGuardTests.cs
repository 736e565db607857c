using BrasaVik.UI;

namespace BrasaVik.Tests.UI;

/// <summary>
/// The lock and relay channel live in the runtime directory set below.
/// </summary>
public class SingleInstanceGuardTests
{
    // A runtime directory of its own, so a running program or another test run holds no lock here.
    static SingleInstanceGuardTests() =>
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", Directory.CreateTempSubdirectory("brasavik-run").FullName);

    [Fact]
    public async Task A_second_instance_relays_activation_and_protocol_uri_to_the_first()
    {
        using var first = SingleInstanceGuard.TryAcquire();
        Assert.NotNull(first);
        // While the first guard is held, a second acquire returns null.
        Assert.Null(SingleInstanceGuard.TryAcquire());
        var uri = new TaskCompletionSource<Uri>();
        var activated = new TaskCompletionSource();
        // TrySetResult tolerates repeated messages. Handlers are attached before anything is sent.
        first.ProtocolUriReceived += u => uri.TrySetResult(u);
        first.ActivationRequested += () => activated.TrySetResult();

        SingleInstanceGuard.SendProtocolUriToExistingInstance("brasavik://auth/callback?code=42");
        SingleInstanceGuard.SendActivationToExistingInstance();

        // The 5-second wait makes a lost message fail the test instead of hanging it.
        Assert.Equal(new Uri("brasavik://auth/callback?code=42"), await uri.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        await activated.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public void Handoff_releases_the_lock_for_the_relaunched_copy_and_takes_it_back()
    {
        using var first = SingleInstanceGuard.TryAcquire()!;
        first.ReleaseMutexForHandoff();
        using (var relaunched = SingleInstanceGuard.TryAcquire())
        {
            Assert.NotNull(relaunched);
            // Reacquiring fails while the relaunched copy holds the lock, and succeeds once that
            // copy is disposed.
            Assert.False(first.TryReacquireMutex());
        }
        Assert.True(first.TryReacquireMutex());
    }
}
