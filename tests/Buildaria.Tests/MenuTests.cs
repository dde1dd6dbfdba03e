using System.Reflection;
using Buildaria.Core;
using Buildaria.UI;
using Buildaria.UI.Controls;
using Buildaria.UI.Input;
using Buildaria.UI.Screens;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Buildaria.Tests;

[Collection("GameData")]
public class MenuTests(GraphicsFixture graphics)
{
    /// <summary>
    /// Private members are reached by name, so renaming a field breaks these tests only when they
    /// run, not when they compile.
    /// </summary>
    private const BindingFlags Flags = BindingFlags.NonPublic | BindingFlags.Instance;

    private static T Field<T>(object screen, string name) => (T)screen.GetType().GetField(name, Flags)!.GetValue(screen)!;

    /// <summary>
    /// A blank name falls back to "New World". Only letters, digits and spaces of the typed seed
    /// survive ("a!b 1-" becomes "ab 1"). " Taken " matches Taken.bws once its spaces are trimmed.
    /// </summary>
    [Theory]
    [InlineData("   ", "a!b 1-", "New World", "ab 1", null)]
    [InlineData(" Taken ", "seed", null, null, "A world with that name already exists.")]
    public void CreateWorld_DefaultsABlankName_RefusesATakenOne_AndKeepsSeedsAlphanumeric(
        string name, string typedSeed, string? createdName, string? createdSeed, string? error)
    {
        string saves = Directory.CreateTempSubdirectory().FullName;
        // An empty file is enough for the name to count as taken.
        File.WriteAllText(Path.Combine(saves, "Taken.bws"), "");
        var popup = new NewGamePopup();
        (string, string)? created = null;
        popup.OnCreateWorld += (n, s) => created = (n, s);
        graphics.Screens(GameDataFixture.AssetsPath, popup).ShowPopup(popup.Id, new ScreenTransitionArgs().Set("savesPath", saves));
        Field<UITextBox>(popup, "_nameBox").Text = name;
        var seedBox = Field<UITextBox>(popup, "_seedBox");
        // The box is cleared so that the seed holds only the characters typed below.
        seedBox.Text = "";
        foreach (char c in typedSeed)
            typeof(UITextBox).GetMethod("OnTextInput", Flags)!.Invoke(seedBox, [null, new TextInputEventArgs(c)]);
        // Drawing gives the create button its Bounds, which the click below reads.
        graphics.Draw(popup);

        SaveLoadTests.Click(popup, Field<UIButton>(popup, "_createButton").Bounds.Center);

        // When the world is refused, the event is never raised and created stays null.
        Assert.Equal(createdName == null ? null : (createdName, createdSeed!), created);
        Assert.Equal(error, Field<string?>(popup, "_errorMessage"));
    }

    [Fact]
    public void Customize_ListsPacksWithPackJsonAndSkinsButTheTemplate_AndApplyStoresTheChoice()
    {
        string assets = Directory.CreateTempSubdirectory().FullName;
        // skin_template.png must be left out of the skin list.
        foreach (var skin in new[] { "skin.png", "zebra.png", "skin_template.png" })
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(assets, "Character")).FullName, skin), "");
        foreach (var pack in new[] { "Default", "Neon" })
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(assets, "TexturePacks", pack)).FullName, "pack.json"), $$"""{"name":"{{pack}}"}""");
        // A pack folder without a pack.json must be left out of the pack list.
        Directory.CreateDirectory(Path.Combine(assets, "TexturePacks", "NoJson"));
        // The pack manager must point at the temporary assets before the screen lists packs.
        TexturePackManager.Initialize(assets, "Default");
        var screen = new CustomizeScreen();
        var events = new List<string>();
        screen.OnSkinChanged += s => events.Add(s);
        screen.OnTexturePackChanged += p => events.Add(p);
        screen.OnApplyAndRestart += () => events.Add("restart");
        graphics.Screens(assets, screen);
        try
        {
            screen.OnEnter(new ScreenTransitionArgs());
            SaveLoadTests.Click(screen, Point.Zero);
            Assert.Equal(["skin.png", "zebra.png"], Field<List<string>>(screen, "_availableSkins"));
            // Directory enumeration order is not fixed, so the packs are compared after sorting.
            Assert.Equal(["Default", "Neon"], Field<List<TexturePackInfo>>(screen, "_availablePacks").Select(p => p.FolderName).Order());

            SaveLoadTests.Click(screen, Field<List<Rectangle>>(screen, "_skinRowBounds")[1].Center);
            SaveLoadTests.Click(screen, Field<Rectangle>(screen, "_skinApplyBounds").Center);
            // The Neon row is found by name for the same reason, rather than by assuming its
            // position.
            int neon = Field<List<TexturePackInfo>>(screen, "_availablePacks").FindIndex(p => p.FolderName == "Neon");
            SaveLoadTests.Click(screen, Field<List<Rectangle>>(screen, "_packRowBounds")[neon].Center);
            SaveLoadTests.Click(screen, Field<Rectangle>(screen, "_packApplyBounds").Center);

            Assert.Equal(("zebra.png", "Neon"), (GameSettings.ActiveSkin, GameSettings.ActiveTexturePack));
            // Each Apply raises its event in click order, and the pack Apply adds the restart
            // request after it.
            Assert.Equal(["zebra.png", "Neon", "restart"], events);
        }
        finally
        {
            // GameSettings is static and shared across the collection, so its values are restored
            // even if an assertion fails.
            GameSettings.ActiveSkin = "skin.png";
            GameSettings.ActiveTexturePack = "Default";
        }
    }

    [Fact]
    public void News_ScrollsToTheEndOfALongListAndNoFurther()
    {
        var menu = new MainMenuScreen();
        graphics.Screens(GameDataFixture.AssetsPath, menu);
        var entryType = typeof(MainMenuScreen).GetNestedType("NewsEntry", BindingFlags.NonPublic)!;
        // Twenty entries are enough to overflow the news view.
        for (int i = 0; i < 20; i++)
        {
            var entry = Activator.CreateInstance(entryType)!;
            entryType.GetField("Title")!.SetValue(entry, $"News {i}");
            Field<System.Collections.IList>(menu, "_newsEntries").Add(entry);
        }
        // Drawing measures _newsContentHeight, which the scroll limit depends on.
        graphics.Draw(menu);
        float content = Field<float>(menu, "_newsContentHeight");
        var wheel = new InputState();
        var viewport = graphics.Device.Viewport;
        typeof(InputState).GetProperty(nameof(InputState.CurrentMouse))!.SetValue(wheel,
            new MouseState(viewport.Width / 5, viewport.Height * 3 / 5, -12000, default, default, default, default, default));
        // A second pass checks that scrolling does not go past the end.
        for (int i = 0; i < 2; i++)
        {
            menu.HandleInput(wheel, new GameTime());
            graphics.Draw(menu);
        }
        // The largest scroll is the content height minus the view height plus a 20-pixel margin,
        // checked to one decimal place.
        Assert.Equal(content - Field<float>(menu, "_newsViewHeight") + 20, Field<float>(menu, "_newsScroll"), 1);
    }

    [Fact]
    public void Settings_AreReadBackAtTheNextStart_WithTheIntervalKeptTo1To99()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.json");
        (GameSettings.AutoSaveEnabled, GameSettings.AutoSaveIntervalSeconds, GameSettings.TextureQuality, GameSettings.MusicVolume) = (false, 42, 4, 0.35f);
        GameSettings.Save(path);
        (GameSettings.AutoSaveEnabled, GameSettings.AutoSaveIntervalSeconds, GameSettings.TextureQuality, GameSettings.MusicVolume) = (true, 30, 2, 0.25f);

        GameSettings.Load(path);
        Assert.Equal((false, 42, 4, 0.35f), (GameSettings.AutoSaveEnabled, GameSettings.AutoSaveIntervalSeconds, GameSettings.TextureQuality, GameSettings.MusicVolume));

        // An interval of 500 is out of range and is clamped to the upper bound of 99.
        File.WriteAllText(path, File.ReadAllText(path).Replace("42", "500"));
        GameSettings.Load(path);
        Assert.Equal(99, GameSettings.AutoSaveIntervalSeconds);

        // An older file without the autosave and volume keys keeps their defaults.
        File.WriteAllText(path, """{"AutoSaveIntervalSeconds":30}""");
        GameSettings.Load(path);
        Assert.Equal((true, 0.25f, 0.9f), (GameSettings.AutoSaveEnabled, GameSettings.MusicVolume, GameSettings.SfxVolume));
        (GameSettings.AutoSaveEnabled, GameSettings.AutoSaveIntervalSeconds, GameSettings.TextureQuality, GameSettings.MusicVolume) = (true, 30, 2, 0.25f);
    }
}
