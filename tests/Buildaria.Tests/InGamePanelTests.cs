/*
 * Tests single in-game panels on their own. Open pushes a screen through a ScreenManager, runs one
 * frame long enough to finish its transition and draws it once. Each test then sends clicks built
 * by UiInput.Press and checks what changed in the inventory, the profile, the pause events or the
 * debug text. Click points come from the viewport size with the panels' own layout offsets, so a
 * layout change must be mirrored here.
 */
using System.Reflection;
using Buildaria.Core;
using Buildaria.Entities;
using Buildaria.Items;
using Buildaria.Rendering;
using Buildaria.UI;
using Buildaria.UI.HUD;
using Buildaria.UI.Input;
using Buildaria.UI.Screens;
using Buildaria.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Buildaria.Tests;

/// <summary>A frame's input with the left button just pressed at a point.</summary>
internal static class UiInput
{
    /// <summary>
    /// Total and elapsed time are both one second, so a single Update finishes a screen's opening
    /// transition.
    /// </summary>
    public static readonly GameTime Frame = new(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));

    public static InputState Press(int x, int y)
    {
        // PreviousMouse keeps its default with every button released, so the left button reads as
        // newly pressed in this frame only.
        var input = new InputState();
        // The property is set through reflection, not assigned. The arguments are position, wheel
        // 0, left pressed, and the middle, right and two extra buttons released.
        typeof(InputState).GetProperty(nameof(InputState.CurrentMouse))!.SetValue(input,
            new MouseState(x, y, 0, ButtonState.Pressed, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
        return input;
    }
}

[Collection("GameData")]
public class InGamePanelTests(GraphicsFixture graphics)
{
    private int W => graphics.Device.Viewport.Width;
    private int H => graphics.Device.Viewport.Height;

    /// <summary>Shows the screen through a ScreenManager as Game1 does, lets it finish its transition and draws it once (buttons take their bounds while drawing).</summary>
    private T Open<T>(T screen, ScreenTransitionArgs? args = null) where T : Screen
    {
        var manager = graphics.Screens(GameDataFixture.AssetsPath, screen);
        manager.PushScreen(screen.Id, args);
        manager.Update(UiInput.Frame);
        graphics.Draw(screen);
        return screen;
    }

    [Fact]
    public void Marketplace_SellsAPineLogForItsCoins_AndSavesTheProfile_ButNotWhenShort()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        var profile = CharacterProfile.Load(dir);
        var inventory = new Inventory();
        var panel = Open(new MarketplacePanel(), new ScreenTransitionArgs().Set("inventory", inventory).Set("profile", profile).Set("seed", 5));
        // The panel's left edge, 360 pixels in from the viewport's right edge.
        int x = W - 360;

        panel.HandleInput(UiInput.Press(x + 100, 40 + 8 + 28 + 14), UiInput.Frame);  // the Pine Log row
        // Redrawn after the row is chosen, so the buttons take their bounds for the new selection
        // before Buy is clicked.
        graphics.Draw(panel);
        panel.HandleInput(UiInput.Press(x + 60, H - 30), UiInput.Frame);  // Buy
        // The profile is read back from the directory, so this also checks that the purchase was
        // saved to disk.
        Assert.Equal((1, 247), (inventory.CountItem("PineLog"), CharacterProfile.Load(dir).Coins));

        // With too few coins the same Buy click must leave both the log count and the coins
        // unchanged.
        profile.Coins = 2;
        graphics.Draw(panel);
        panel.HandleInput(UiInput.Press(x + 60, H - 30), UiInput.Frame);
        Assert.Equal((1, 2), (inventory.CountItem("PineLog"), profile.Coins));
    }

    [Theory]
    [InlineData(0, TransitionState.TransitionOut, false, false)]  // Resume
    [InlineData(1, TransitionState.TransitionOut, true, false)]   // Exit to Main Menu
    [InlineData(2, TransitionState.Active, false, true)]          // Exit Game
    public void PauseButtons_Resume_OrLeaveToTheMenu_OrExit(int button, TransitionState state, bool toMenu, bool exit)
    {
        bool menu = false, quit = false;
        var pause = new PausePopup();
        pause.OnExitToMainMenu += () => menu = true;
        pause.OnExitGame += () => quit = true;
        Open(pause);
        // Buttons sit 60 pixels apart inside a 280-pixel-tall popup centred in the viewport, so
        // the button index picks the row.
        pause.HandleInput(UiInput.Press(W / 2, (H - 280) / 2 + 82 + 60 * button), UiInput.Frame);
        Assert.Equal((state, toMenu, exit), (pause.TransitionState, menu, quit));
    }

    [Fact]
    public void DebugPanel_ShowsNothingUntilToggled_ThenThePlayerWorldAndClock()
    {
        var world = new GameWorld(1, 4, 19);
        var player = new Player(world) { Position = new Vector2(12f, 34.5f) };
        var clock = new DayNightCycle();
        clock.SetTime(15.5f);
        var hud = new DebugHUD();
        hud.SetReferences(player, world, null!, null!, new Camera3D(W, H), clock);
        // The private list is fetched only once, so the asserts see new text only because Update
        // refills this same list instance.
        var lines = (List<string>)typeof(DebugHUD).GetField("_lines", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(hud)!;

        hud.Update(UiInput.Frame);
        Assert.Empty(lines);
        hud.Toggle();
        hud.Update(UiInput.Frame);
        Assert.Contains("Player Pos: (12.00, 34.50)", lines);
        Assert.Contains("World: 64x304", lines);
        // SetTime(15.5f) is 15.5 hours, which the HUD shows as 3:30 PM.
        Assert.Contains("Time: 3:30 PM", lines);
    }
}
