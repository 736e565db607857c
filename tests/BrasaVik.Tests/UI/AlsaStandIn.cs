using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace BrasaVik.Tests.UI;

/// <summary>
/// PortAudio lists ALSA's devices once, when it first starts, and UI tests start it from any collection (the
/// settings window warms the audio path). ALSA points at the microphone stand-in (stubs/alsa/asound.conf) from
/// the moment the test assembly loads, so that list always holds the stand-in; AlsaMicFixture feeds it.
/// </summary>
internal static class AlsaStandIn
{
    [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);

    [ModuleInitializer]
    internal static void PointAlsaAtTheStandIn() =>
        setenv("ALSA_CONFIG_PATH", "/usr/share/alsa/alsa.conf:" + Path.Combine(UiSession.RepoRoot, "stubs/alsa/asound.conf"), 1);
}
