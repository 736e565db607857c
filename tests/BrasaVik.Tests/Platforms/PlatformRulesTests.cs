using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Platform.macOS.Services;
using BrasaVik.Platform.Windows.Services;

namespace BrasaVik.Tests.Platforms;

public class PlatformRulesTests
{
    [Fact]
    public void StaleModifierBitIsStrippedOnlyAfterItPersists()
    {
        long now = 1000;
        // The clock is injected, so the confirmation window can be stepped exactly.
        var filter = new StaleModifierMaskFilter(() => now);
        // The hook reports Win where the second mask does not; the extra bit is stripped only once
        // the disagreement has lasted ConfirmMs.
        var hook = ModifierKeys.Ctrl | ModifierKeys.Win;

        // First sighting of the phantom Win bit only starts its clock.
        Assert.False(filter.TryCorrect(hook, ModifierKeys.Ctrl, out _));
        now += StaleModifierMaskFilter.ConfirmMs - 1;
        Assert.False(filter.TryCorrect(hook, ModifierKeys.Ctrl, out _));
        now += 1;
        Assert.True(filter.TryCorrect(hook, ModifierKeys.Ctrl, out var corrected));
        Assert.Equal(ModifierKeys.Ctrl, corrected);

        // Agreeing once resets the clock.
        Assert.False(filter.TryCorrect(ModifierKeys.Ctrl, ModifierKeys.Ctrl, out _));
        Assert.False(filter.TryCorrect(hook, ModifierKeys.Ctrl, out _));
    }

    /// <summary>
    /// The target is compared with the own level: higher gives Elevated, equal or lower Normal; an
    /// unknown own level (-1) gives Elevated, an unknown target Unknown.
    /// </summary>
    [Theory]
    [InlineData(0x3000, 0x2000, ForegroundElevation.Elevated)]
    [InlineData(0x3000, 0x3000, ForegroundElevation.Normal)]
    [InlineData(0x2000, 0x3000, ForegroundElevation.Normal)]
    [InlineData(0x3000, -1, ForegroundElevation.Elevated)]
    [InlineData(-1, 0x2000, ForegroundElevation.Unknown)]
    public void ForegroundIntegrityIsClassifiedAgainstOwnLevel(int target, int own, ForegroundElevation expected) =>
        Assert.Equal(expected, IntegrityClassifier.Classify(target, own));

    [Theory]
    [InlineData("control shift f five", 0x74, 0x60)]
    [InlineData("page up", 0x21, 0x74)]
    [InlineData("command a", 0x41, 0x00)]
    [InlineData("alt seven", 0x37, 0x1A)]
    [InlineData("back space", 0x08, 0x33)]
    public void SpokenKeysMapToWindowsAndMacKeys(string spoken, int windowsKey, int macKey)
    {
        // Only the key is checked; spoken modifiers are parsed off and do not change the key code.
        var combo = VoiceKeyCombination.TryParse(spoken)!;
        Assert.Equal((ushort)windowsKey, WindowsKeystrokeService.VirtualKeyFor(combo.Key));
        Assert.Equal((ushort)macKey, MacOSKeystrokeService.VirtualKeyFor(combo.Key));
    }

    [Fact]
    public void SpokenModifiersMapToPlatformModifiers()
    {
        var mods = VoiceModifiers.Control | VoiceModifiers.Shift | VoiceModifiers.Command;
        Assert.Equal(new ushort[] { 0x11, 0x10, 0x5B }, WindowsKeystrokeService.ModifiersFor(mods));
        // macOS modifiers combine into one flag mask, while Windows gets one key per modifier in
        // Control, Shift, Command order.
        Assert.Equal(0x00040000UL | 0x00020000UL | 0x00100000UL, MacOSKeystrokeService.FlagsFor(mods));
        // Keys outside a platform's table give null rather than a code.
        Assert.Null(WindowsKeystrokeService.VirtualKeyFor("f13"));
        Assert.Null(MacOSKeystrokeService.VirtualKeyFor("f0"));
    }

    /// <summary>
    /// Names match with or without ".exe"; a null process is not a terminal.
    /// </summary>
    [Theory]
    [InlineData("WindowsTerminal.exe", true)]
    [InlineData("pwsh", true)]
    [InlineData("notepad.exe", false)]
    [InlineData(null, false)]
    public void TerminalsAreRecognisedByExecutableName(string? process, bool terminal) =>
        Assert.Equal(terminal, WindowsTextInjectionService.IsTerminal(process));
}
