/*
 * Changes values in the settings drawers, saves them, and starts the game again from the same
 * folder to check that they were kept. A second test writes a version-2 players.json with only a
 * quality level and checks how it becomes separate display toggles. Drawer presses a drawer's name
 * and waits 30 frames. The tests call it twice on each drawer, once to open it and once to close
 * it.
 */
using System.IO;
using UnityEngine;
using Xunit;
using ZenneVik.RogueRacing;

public class SettingsTests
{
    static void Drawer(PlayerSession s, string name) { s.Run("press " + name); s.Run("wait 30"); }

    [Fact]
    public void DrawerValuesOutliveBackAndANewStart()
    {
        // The save folder is kept so that the second Start reads the files this session writes.
        var s = Game.Start(); var saves = Store.OverridePath;
        s.Run("press Settings");
        Drawer(s, "AUDIO"); s.Run("click 825 274"); s.Run("click 700 362");
        Assert.True(s.Shows("slider [648,262,590,25] \"0.30\""));
        Drawer(s, "AUDIO"); Drawer(s, "DISPLAY"); s.Run("press Shadows");
        Assert.Equal(ShadowQuality.Disable, QualitySettings.shadows);
        Drawer(s, "DISPLAY"); Drawer(s, "PRIVACY"); s.Run("press Record gameplay");
        Drawer(s, "PRIVACY"); Drawer(s, "GAMEPLAY"); s.Run("press CONTROLS & RACING RULES");
        Assert.Equal("RULES", Game.RR.modal);
        s.Run("press ×"); s.Run("press Save and return");
        Assert.Equal("title", Game.RR.screen);

        // A new session on the same folder shows that the audio, shadow and privacy values came
        // from the saved file.
        s = Game.Start(saves);
        var set = Game.RR.data.settings;
        Assert.False(set.shadows); // a configured file is not converted again
        Assert.Equal(ShadowQuality.Disable, QualitySettings.shadows);
        Assert.Equal(0.3f, AudioListener.volume, 2);
        s.Run("press Settings"); Drawer(s, "AUDIO");
        Assert.True(s.Shows("slider [648,262,590,25] \"0.30\"") && s.Shows("slider [648,350,590,25] \"0.09\""));
        Drawer(s, "AUDIO"); Drawer(s, "PRIVACY");
        Assert.True(s.Shows("Record gameplay locally (optional) [on]") && s.Shows("Share completed play reports with ZenneVik (optional) [off]"));
        Drawer(s, "PRIVACY"); Drawer(s, "CREATOR TOOLS"); s.Run("press OPEN TRACK STUDIO");
        Assert.Equal("hex", Game.RR.screen);
        Assert.True(s.Shows("HEX CREATOR"));
    }

    [Fact]
    public void LegacyQualityBecomesSeparateDisplayToggles()
    {
        var saves = Path.Combine(Path.GetTempPath(), "rr-tests", System.Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(saves);
        // A fresh folder holds a version-2 file whose settings contain only the quality level 2.
        File.WriteAllText(Path.Combine(saves, "players.json"), "{\"version\":2,\"settings\":{\"quality\":2}}");
        Game.Start(saves);
        var set = Game.RR.data.settings;
        // Quality 2 turns on shadows, sharp surfaces and vsync. It leaves soft shadows, smooth
        // edges and distant detail off, which gives hard-only shadows.
        Assert.True(set.displayConfigured && set.shadows && set.sharpSurfaces && set.vsync);
        Assert.False(set.softShadows || set.smoothEdges || set.distantDetail);
        Assert.Equal(ShadowQuality.HardOnly, QualitySettings.shadows);
    }
}
