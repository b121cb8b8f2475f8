/*
 * Writes small game files into a throwaway folder, changes them through the launcher's config,
 * renderer, borderless and frame limit code, and reads the bytes back. Key binding goes through a
 * built config.qvm and a save-and-load round trip. The ini checks compare whole file texts, so
 * spacing and line ends count.
 */
using System.IO;
using System.Windows.Input;
using Xunit;

namespace JalsaNex.Tests
{
    // The game's own files as the Settings pages and a launch change them.
    public class GameFilesTests
    {
        [Fact]
        public void KeyNameBoundInConfigReadsBack()
        {
            string game = Made.Game();
            File.WriteAllBytes(GameConfig.PathOf(game), Made.Qvm(
                new[] { "GOInRemap", "GOINPUT_FIRE", "INPUTPORT_DEVICE_MOUSE", "MOUSE_LEFT" },
                new[] { "GOInRemap", "GOINPUT_JUMP", "INPUTPORT_DEVICE_KEYBOARD", "KEY_SPACE" }));
            var config = GameConfig.Load(GameConfig.PathOf(game));
            string key = KeyNames.FromKey(Key.LeftCtrl, false);
            // Bind replaces FIRE's keys with the game names of Left Ctrl and the right mouse
            // button; after saving and loading, FIRE is still the first binding.
            config.Bind("GOINPUT_FIRE", new[] { key, "MOUSE_RIGHT" });
            File.WriteAllBytes(GameConfig.PathOf(game), config.Save());

            var bindings = GameConfig.Load(GameConfig.PathOf(game)).Bindings();
            Assert.Equal("GOINPUT_FIRE", bindings[0].Key);
            Assert.Equal(new[] { "KEY_LCONTROL", "MOUSE_RIGHT" }, bindings[0].Value);
            Assert.Equal("Left Ctrl", KeyNames.Display(bindings[0].Value[0]));
            Assert.Equal("Fire", KeyNames.Action(bindings[0].Key));
            // The second argument tells the two Return keys apart, and a key with no game name,
            // such as the left Windows key, gives null.
            Assert.Equal("KEY_NUMPADENTER", KeyNames.FromKey(Key.Return, true));
            Assert.Equal("KEY_RETURN", KeyNames.FromKey(Key.Return, false));
            Assert.Null(KeyNames.FromKey(Key.LWin, false));
        }

        [Fact]
        public void ScreenModesComeFromTheDisplay()
        {
            Assert.Equal(new[] { "1024x768", "1280x720", "1920x1080" }, KeyNames.ScreenModes());
            Assert.Equal(new[] { 60, 144 }, KeyNames.RefreshRates());
        }

        [Fact]
        public void RendererBorderlessAndFrameLimitWriteTheirKeys()
        {
            string game = Made.Game(
                "IGI2Patch.ini", "[Modules]\r\nBorderlessPatch=0\r\n",
                @"plugins\igi2_unified.ini", "[Renderer]\r\nMode= DX11\r\n");
            Assert.False(Renderer.WriteMode(game, Renderer.Kind.Sachal));
            Assert.True(Renderer.WriteVSyncDefault(game));
            Assert.True(Borderless.SetModule(game, true));
            Assert.True(Borderless.IsOn(game));

            // VSync=1 is appended to the renderer section while "Mode= DX11" keeps its space, and
            // the borderless flag flips in place from 0 to 1.
            Assert.Equal("[Renderer]\r\nMode= DX11\r\nVSync=1\r\n", File.ReadAllText(Path.Combine(game, "plugins/igi2_unified.ini")));
            Assert.Equal("[Modules]\r\nBorderlessPatch=1\r\n", File.ReadAllText(Path.Combine(game, "IGI2Patch.ini")));
            // A chosen unlimited limit stays 0.
            File.WriteAllText(Path.Combine(game, "IGI2Patch.ini"), "[NewFPSLimiterPatch]\r\nMaxRenderFPS=0\r\n");
            Assert.False(FrameLimit.Prepare(game, true));
        }
    }
}
