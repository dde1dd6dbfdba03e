using Buildaria.UI;
using Buildaria.UI.HUD;
using Buildaria.UI.Screens;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Buildaria.Tests;

/// <summary>
/// Runs a real ScreenManager through the menu, options, gameplay and pause flow. Each step is one
/// Update and one Draw, and a probe HUD counts its own draws to show when the manager draws the
/// HUD. Screens are switched by id with SetScreen, PushScreen, PopScreen, ShowPopup and ClosePopup,
/// and the test checks visibility, game-update blocking and popup blocking after each step.
/// </summary>
[Collection("GameData")]
public class ScreenFlowTests(GraphicsFixture graphics)
{
    /// <summary>Counts its draws, to tell whether the ScreenManager shows the HUD.</summary>
    private sealed class ProbeHud : HUDElement
    {
        public int Draws;
        public override string Id => "Probe";
        public override void Update(GameTime gameTime) { }
        /// <summary>
        /// Counts every draw; Step resets the count to zero before each Draw call.
        /// </summary>
        public override void Draw(SpriteBatch spriteBatch, GameTime gameTime) => Draws++;
    }

    [Fact]
    public void MenusStackAndPopupsOpenAndClose_WithTheHudOnlyOverGameplay()
    {
        var hud = new ProbeHud();
        var manager = graphics.Screens(GameDataFixture.AssetsPath, new MainMenuScreen(), new OptionsScreen(), new GameplayScreen(), new PausePopup(), hud);
        var batch = new SpriteBatch(graphics.Device);
        void Step(double seconds = 1)
        {
            var frame = new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(seconds));
            manager.Update(frame);
            // Reset after Update, so the count covers only this frame's Draw.
            hud.Draws = 0;
            batch.Begin();
            manager.Draw(batch, frame);
            batch.End();
        }

        manager.SetScreen("MainMenu");
        Step();
        Assert.True(manager.IsScreenVisible("MainMenu"));
        // The main menu blocks game updates, and the HUD is not drawn over it.
        Assert.True(manager.IsGameUpdateBlocked);
        Assert.Equal(0, hud.Draws);

        manager.PushScreen("Options");
        Step();
        Assert.True(manager.IsScreenVisible("Options") && manager.IsScreenVisible("MainMenu"));
        manager.PopScreen();
        // Twelve frames of 1/60 second make 0.2 s, longer than the 0.15 s fade.
        for (int i = 0; i < 12; i++) Step(1 / 60.0);  // the 0.15 s fade-out takes several frames
        Assert.False(manager.IsScreenVisible("Options"));
        manager.PopScreen();
        Step();
        Assert.False(manager.IsScreenVisible("MainMenu"));

        manager.SetScreen("Gameplay");
        Step();
        Step();
        Assert.False(manager.IsScreenVisible("MainMenu"));
        Assert.True(manager.IsScreenVisible("Gameplay"));
        // The HUD is drawn exactly once in the frame after gameplay is shown.
        Assert.Equal(1, hud.Draws);

        manager.ShowPopup("PausePopup");
        // ShowPopup blocks at once, before any Update runs.
        Assert.True(manager.HasBlockingPopup);
        manager.ClosePopup("PausePopup");
        Step();
        Assert.False(manager.HasBlockingPopup);
        Assert.False(manager.IsScreenVisible("PausePopup"));
    }
}
