/*
 * Draws the title screen: a fixed star field, an optional logo read from the assets folder, a
 * scrollable news panel and a right-hand menu whose clicks are raised as events. Update polls the
 * session manager for the remote version and the news, and handles each one once, guarded by a
 * flag. HandleInput rebuilds the menu hit boxes on every call with the same layout math that
 * DrawMenu uses, so the two must change together. News scrolling is clamped against content and
 * view heights that DrawNewsPanel stored while drawing the previous frame.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Buildaria.UI.Input;

namespace Buildaria.UI.Screens
{
	public class MainMenuScreen : FullScreen
	{
		private Texture2D _logoTexture;
		/// <summary>
		/// Positions are fractions of the screen size, so the field rescales with the resolution.
		/// Brightness runs from 0.4 to 1.0.
		/// </summary>
		private readonly (float x, float y, float brightness)[] _stars;
		private readonly List<string> _menuItems;
		private readonly List<Rectangle> _menuItemBounds;
		/// <summary>
		/// -1 means nothing is hovered. HandleInput sets this and DrawMenu reads it.
		/// </summary>
		private int _hoveredIndex = -1;
		private bool _versionChecked;
		/// <summary>
		/// Pixels scrolled down from the top of the news content. 0 is the top, and HandleInput
		/// clamps the value.
		/// </summary>
		private float _newsScroll;
		/// <summary>
		/// Written by DrawNewsPanel on each frame and read by HandleInput on the next one.
		/// </summary>
		private float _newsContentHeight;
		private float _newsViewHeight;
		/// <summary>
		/// Static and shared by every instance. Together with the device's ScissorRectangle it
		/// clips the news text to the panel.
		/// </summary>
		private static readonly RasterizerState _scissorRasterizer = new RasterizerState { ScissorTestEnable = true };
		private bool _newsLoaded;
		private List<NewsEntry> _newsEntries = new();

		private sealed class NewsEntry
		{
			public string Title;
			public string Body;
			public string Date;
		}

		public override string Id => "MainMenu";

		/// <summary>
		/// Receives the latest version string and whether moving to it would be a downgrade.
		/// </summary>
		public event Action<string, bool> OnUpdateAvailable;
		public event Action OnNewGame;
		public event Action OnLoadGame;
		public event Action OnOptions;
		public event Action OnCustomize;
		public event Action OnExitGame;
		public event Action OnFeedback;

		public MainMenuScreen()
		{
			BackgroundColor = Color.Black;
			// The list order must match the switch in HandleInput, because a click is dispatched
			// by its index.
			_menuItems = new List<string> { "New Game", "Load Game", "Customize", "Options", "Feedback", "Exit" };
			_menuItemBounds = new List<Rectangle>();

			// A fixed seed gives the same star layout on every run.
			Random rng = new Random(42);
			_stars = new (float, float, float)[300];
			for (int i = 0; i < _stars.Length; i++)
			{
				_stars[i] = (
					(float)rng.NextDouble(),
					(float)rng.NextDouble(),
					(float)(0.4 + rng.NextDouble() * 0.6)
				);
			}
		}

		public override void LoadContent(ContentManager content, GraphicsDevice graphicsDevice)
		{
			base.LoadContent(content, graphicsDevice);

			string logoPath = Path.Combine(ScreenManager.AssetsPath, "buildarialogo.png");
			// If the file is missing, _logoTexture stays null. Drawing then skips the logo, and
			// the logo height becomes 0, so the tagline sits just below logoY.
			if (File.Exists(logoPath))
			{
				using FileStream stream = File.OpenRead(logoPath);
				_logoTexture = Texture2D.FromStream(graphicsDevice, stream);
			}
		}

		public override void Unload()
		{
			base.Unload();
			// The texture was built with FromStream rather than through the ContentManager, so
			// this screen disposes of it itself.
			_logoTexture?.Dispose();
			_logoTexture = null;
		}

		public override void Update(GameTime gameTime)
		{
			base.Update(gameTime);

			// RemoteVersion is null until it has been fetched, so the check is retried on every
			// frame until a value appears.
			if (!_versionChecked && Core.SessionManager.RemoteVersion != null)
			{
				_versionChecked = true;
				var (isNewer, latest, isDowngrade) = Core.SessionManager.CheckVersion();
				if (isNewer)
					OnUpdateAvailable?.Invoke(latest, isDowngrade);
			}

			if (!_newsLoaded && Core.SessionManager.News.HasValue)
			{
				_newsLoaded = true;
				LoadNewsEntries();
			}
		}

		/// <summary>
		/// Reads the news JSON array. For each element, title, body and date are read, and any
		/// missing or null property becomes "". A value that is not an array leaves the list empty,
		/// so the panel shows "No news yet.". If a property is not a string, GetString throws, the
		/// catch ends parsing, and the entries added before that point are kept.
		/// </summary>
		private void LoadNewsEntries()
		{
			_newsEntries.Clear();
			try
			{
				JsonElement newsArr = Core.SessionManager.News!.Value;
				if (newsArr.ValueKind == JsonValueKind.Array)
				{
					foreach (var elem in newsArr.EnumerateArray())
					{
						_newsEntries.Add(new NewsEntry
						{
							Title = elem.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "",
							Body  = elem.TryGetProperty("body",  out var b) ? b.GetString() ?? "" : "",
							Date  = elem.TryGetProperty("date",  out var d) ? d.GetString() ?? "" : "",
						});
					}
				}
			}
			catch { }
		}

		/// <summary>
		/// Layout fractions: on a 1280x720 screen, content starts at y 273.6, the news panel is at
		/// x 76.8 with a size of 537.6x374.4, and the menu is centred on x 934.4.
		/// </summary>
		private float ContentTop => ScreenHeight * 0.38f;
		private float NewsPanelLeft => ScreenWidth * 0.06f;
		private float NewsPanelWidth => ScreenWidth * 0.42f;
		private float NewsPanelHeight => ScreenHeight * 0.52f;
		private float MenuCenterX => ScreenWidth * 0.73f;

		private Rectangle NewsPanelRect => new(
			(int)NewsPanelLeft,
			(int)ContentTop,
			(int)NewsPanelWidth,
			(int)NewsPanelHeight
		);

		/// <summary>
		/// Each box is the text's 1.5x scaled size, widened by 20 pixels on each side and 5 above.
		/// It must stay identical to the highlight rectangle that DrawMenu draws.
		/// </summary>
		private void UpdateMenuBounds()
		{
			_menuItemBounds.Clear();
			float itemStartY = ContentTop + 10;
			float itemSpacing = 50;
			float cx = MenuCenterX;

			for (int i = 0; i < _menuItems.Count; i++)
			{
				string text = _menuItems[i];
				Vector2 size = Font.MeasureString(text);
				float width = size.X * 1.5f;
				float x = cx - width / 2;
				float y = itemStartY + i * itemSpacing;
				_menuItemBounds.Add(new Rectangle((int)x - 20, (int)y - 5, (int)width + 40, (int)(size.Y * 1.5f) + 10));
			}
		}

		public override bool HandleInput(InputState input, GameTime gameTime)
		{
			// Rebuilt on every call, so the hit boxes follow changes to the screen size and font
			// before hover testing.
			UpdateMenuBounds();

			// News scroll via mouse wheel
			var newsRect = NewsPanelRect;
			if (newsRect.Contains(input.MousePosition) && input.ScrollWheelDelta != 0)
			{
				// A positive wheel delta scrolls back toward the top. For example, a delta of 120
				// moves the view by 36 pixels.
				_newsScroll -= input.ScrollWheelDelta * 0.3f;
				// The 20 pixel allowance lets the last entry scroll slightly past the view's edge;
				// max is 0 when content fits. Both heights are from the last drawn frame.
				float maxScroll = Math.Max(0, _newsContentHeight - _newsViewHeight + 20);
				_newsScroll = Math.Clamp(_newsScroll, 0, maxScroll);
			}

			// The first box that contains the mouse wins.
			_hoveredIndex = -1;
			for (int i = 0; i < _menuItemBounds.Count; i++)
			{
				if (_menuItemBounds[i].Contains(input.MousePosition))
				{
					_hoveredIndex = i;
					break;
				}
			}

			if (input.IsLeftMousePressed() && _hoveredIndex >= 0)
			{
				switch (_hoveredIndex)
				{
					case 0: OnNewGame?.Invoke(); break;
					case 1: OnLoadGame?.Invoke(); break;
					case 2: OnCustomize?.Invoke(); break;
					case 3: OnOptions?.Invoke(); break;
					case 4: OnFeedback?.Invoke(); break;
					case 5: OnExitGame?.Invoke(); break;
				}
			}

			return true;
		}

		protected override void DrawContent(SpriteBatch spriteBatch, GameTime gameTime, float alpha)
		{
			// Stars
			foreach (var (nx, ny, brightness) in _stars)
			{
				// Stars fade in with the screen alpha. A channel value of 0 skips the star.
				float a = brightness * alpha;
				int col = (int)(a * 255);
				if (col > 0)
				{
					int sx = (int)(nx * ScreenWidth);
					int sy = (int)(ny * ScreenHeight);
					// Stars brighter than 0.8 are drawn 2x2 and the rest 1x1.
					int size = brightness > 0.8f ? 2 : 1;
					// Equal RGB and alpha values give a premultiplied white at opacity a under the
					// AlphaBlend state.
					DrawRectangle(spriteBatch, new Rectangle(sx, sy, size, size), new Color(col, col, col, col));
				}
			}

			// Logo — centered in upper half
			float logoWidth = ScreenWidth * 0.38f;
			// The height keeps the texture's aspect ratio. For example, on a 1280-wide screen the
			// logo is 486.4 wide, so a 200x100 texture gets a height of 243.2.
			float logoHeight = _logoTexture != null ? logoWidth * ((float)_logoTexture.Height / _logoTexture.Width) : 0;
			float logoX = (ScreenWidth - logoWidth) / 2;
			float logoY = ScreenHeight * 0.06f;

			if (_logoTexture != null)
			{
				// The batch is restarted with NonPremultiplied blending for the logo only. It then
				// begins again with AlphaBlend and PointClamp, the state that the rest of this
				// method draws with.
				spriteBatch.End();
				spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointClamp);
				spriteBatch.Draw(_logoTexture, new Rectangle((int)logoX, (int)logoY, (int)logoWidth, (int)logoHeight), Color.White * alpha);
				spriteBatch.End();
				spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);
			}

			// Tagline under logo
			string subtitle = "A Totally Original Mining Game";
			Vector2 subSize = Font.MeasureString(subtitle);
			// The tagline's Y follows the bottom of the logo, with a 10-pixel gap.
			Font.DrawString(spriteBatch, subtitle, new Vector2((ScreenWidth - subSize.X) / 2, logoY + logoHeight + 10), new Color(150, 150, 150) * alpha);

			// News panel
			DrawNewsPanel(spriteBatch, alpha);

			// Menu — right side with generous spacing
			DrawMenu(spriteBatch, alpha);

			// Version
			string ver = "v0.7.0";
			Vector2 verSize = Font.MeasureString(ver);
			Font.DrawString(spriteBatch, ver, new Vector2(ScreenWidth - verSize.X - 10, ScreenHeight - verSize.Y - 10), new Color(80, 80, 80) * alpha);
		}

		/// <summary>
		/// Draws the framed panel and header, then draws the entries in a scissor-clipped batch,
		/// shifted up by _newsScroll. It records the view and content heights for HandleInput, and
		/// adds a scrollbar when the content is taller than the view.
		/// </summary>
		private void DrawNewsPanel(SpriteBatch spriteBatch, float alpha)
		{
			Rectangle panel = NewsPanelRect;
			int padding = 10;

			// Panel background
			DrawRectangle(spriteBatch, panel, new Color(20, 20, 30) * (alpha * 0.85f));
			DrawRectangle(spriteBatch, new Rectangle(panel.X, panel.Y, panel.Width, 1), new Color(60, 80, 120) * alpha);
			DrawRectangle(spriteBatch, new Rectangle(panel.X, panel.Bottom - 1, panel.Width, 1), new Color(60, 80, 120) * alpha);
			DrawRectangle(spriteBatch, new Rectangle(panel.X, panel.Y, 1, panel.Height), new Color(60, 80, 120) * alpha);
			DrawRectangle(spriteBatch, new Rectangle(panel.Right - 1, panel.Y, 1, panel.Height), new Color(60, 80, 120) * alpha);

			// Header
			string header = "News & Updates";
			Vector2 headerSize = Font.MeasureString(header);
			Font.DrawString(spriteBatch, header, new Vector2(panel.X + padding, panel.Y + padding), new Color(140, 180, 220) * alpha, 0f, Vector2.Zero, 1.2f, SpriteEffects.None, 0f);

			// The header is drawn at scale 1.2, so its measured height is scaled by the same
			// amount to place the divider below it.
			float contentTop = panel.Y + padding + headerSize.Y * 1.2f + 6;
			DrawRectangle(spriteBatch, new Rectangle(panel.X + padding, (int)contentTop, panel.Width - padding * 2, 1), new Color(60, 80, 120) * (alpha * 0.6f));

			float scrollY = contentTop + 8;
			float viewH = panel.Bottom - scrollY - padding;
			float viewW = panel.Width - padding * 2;
			_newsViewHeight = viewH;

			// Scissor rect for clipping
			spriteBatch.End();
			var prevScissor = spriteBatch.GraphicsDevice.ScissorRectangle;
			var prevRast = spriteBatch.GraphicsDevice.RasterizerState;
			spriteBatch.GraphicsDevice.ScissorRectangle = new Rectangle(panel.X + padding, (int)scrollY, (int)viewW, (int)viewH);
			spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, null, _scissorRasterizer);

			// Content is moved up by the scroll amount. Anything above scrollY is clipped away by
			// the scissor.
			float contentY = scrollY - _newsScroll;

			if (_newsEntries.Count == 0)
			{
				string noNews = _newsLoaded ? "No news yet." : "Loading...";
				Font.DrawString(spriteBatch, noNews, new Vector2(panel.X + padding, contentY), new Color(100, 100, 100) * alpha);
				// A fixed small height keeps the maximum scroll at 0 whenever the view is taller
				// than 10 pixels.
				_newsContentHeight = 30;
			}
			else
			{
				float startY = contentY;
				for (int i = 0; i < _newsEntries.Count; i++)
				{
					var entry = _newsEntries[i];

					if (!string.IsNullOrEmpty(entry.Date))
					{
						Font.DrawString(spriteBatch, entry.Date, new Vector2(panel.X + padding, contentY), new Color(90, 110, 140) * alpha, 0f, Vector2.Zero, 0.85f, SpriteEffects.None, 0f);
						contentY += Font.MeasureString(entry.Date).Y * 0.85f + 2;
					}

					Font.DrawString(spriteBatch, entry.Title, new Vector2(panel.X + padding, contentY), new Color(200, 210, 230) * alpha, 0f, Vector2.Zero, 1.1f, SpriteEffects.None, 0f);
					contentY += Font.MeasureString(entry.Title).Y * 1.1f + 4;

					if (!string.IsNullOrEmpty(entry.Body))
					{
						// DrawWrappedText returns the Y just below its last line, so the next
						// entry continues from there.
						contentY = DrawWrappedText(spriteBatch, entry.Body, panel.X + padding, contentY, viewW, new Color(150, 150, 160) * alpha, 1.0f);
					}

					// The separator goes only between entries, not after the last one.
					if (i < _newsEntries.Count - 1)
					{
						contentY += 6;
						DrawRectangle(spriteBatch, new Rectangle(panel.X + padding, (int)contentY, (int)viewW, 1), new Color(50, 60, 80) * (alpha * 0.5f));
						contentY += 10;
					}
				}
				// Start and end are both shifted by the scroll, so their difference is the
				// unscrolled total height, e.g. start 50, end 350 gives 300; HandleInput clamps
				// against this value from the previous frame.
				_newsContentHeight = contentY - startY;
			}

			// Restores the plain AlphaBlend batch and the saved device state, so later drawing is
			// not clipped.
			spriteBatch.End();
			spriteBatch.GraphicsDevice.ScissorRectangle = prevScissor;
			spriteBatch.GraphicsDevice.RasterizerState = prevRast;
			spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);

			// Scrollbar
			float maxNewsScroll = Math.Max(1, _newsContentHeight - viewH);
			if (_newsContentHeight > viewH)
			{
				float barTrackH = viewH;
				float barHandleRatio = viewH / _newsContentHeight;
				// The handle is at least 20 pixels tall. For example, with a 300-pixel view and
				// 600 of content, the ratio is 0.5 and the handle is 150 pixels. A scroll of 150
				// out of a maximum of 300 puts the handle 75 pixels down the track.
				float barHandleH = Math.Max(20, barTrackH * barHandleRatio);
				float barPos = scrollY + (_newsScroll / maxNewsScroll) * (barTrackH - barHandleH);
				int barX = panel.Right - 6;
				DrawRectangle(spriteBatch, new Rectangle(barX, (int)scrollY, 4, (int)barTrackH), new Color(30, 30, 40) * alpha);
				DrawRectangle(spriteBatch, new Rectangle(barX, (int)barPos, 4, (int)barHandleH), new Color(80, 100, 140) * alpha);
			}
		}

		/// <summary>
		/// Greedy word wrap that splits on spaces only. Words are appended until the measured line
		/// would exceed maxWidth, then the line is drawn and a new one starts. A single word wider
		/// than maxWidth gets its own line unbroken. The line height comes from measuring "A". The
		/// method returns y below the last drawn line, or y unchanged when there are no words. For
		/// example, with width 100, where "aa bb" measures 90 and "aa bb cc" measures 130, it draws
		/// "aa bb" and then "cc".
		/// </summary>
		private float DrawWrappedText(SpriteBatch spriteBatch, string text, float x, float y, float maxWidth, Color color, float scale)
		{
			string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			string line = "";
			float lineHeight = Font.MeasureString("A").Y * scale + 2;

			foreach (string word in words)
			{
				string test = string.IsNullOrEmpty(line) ? word : line + " " + word;
				float testWidth = Font.MeasureString(test).X * scale;
				if (testWidth > maxWidth && !string.IsNullOrEmpty(line))
				{
					Font.DrawString(spriteBatch, line, new Vector2(x, y), color, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
					y += lineHeight;
					line = word;
				}
				else
				{
					line = test;
				}
			}

			if (!string.IsNullOrEmpty(line))
			{
				Font.DrawString(spriteBatch, line, new Vector2(x, y), color, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
				y += lineHeight;
			}

			return y;
		}

		/// <summary>
		/// Uses the same positions as UpdateMenuBounds: item i is drawn at ContentTop + 10 + 50·i
		/// at scale 1.5, centred on MenuCenterX.
		/// </summary>
		private void DrawMenu(SpriteBatch spriteBatch, float alpha)
		{
			float itemStartY = ContentTop + 10;
			float itemSpacing = 50;
			float cx = MenuCenterX;

			for (int i = 0; i < _menuItems.Count; i++)
			{
				string text = _menuItems[i];
				Vector2 size = Font.MeasureString(text);
				float width = size.X * 1.5f;
				float x = cx - width / 2;
				float y = itemStartY + i * itemSpacing;
				bool isHovered = i == _hoveredIndex;

				if (isHovered)
				{
					DrawRectangle(spriteBatch, new Rectangle((int)x - 20, (int)y - 5, (int)width + 40, (int)(size.Y * 1.5f) + 10), new Color(100, 150, 200) * (alpha * 0.39f));
					Font.DrawString(spriteBatch, ">", new Vector2(x - 30, y), Color.White * alpha, 0f, Vector2.Zero, 1.5f, SpriteEffects.None, 0f);
				}

				Color color = isHovered ? Color.White : new Color(180, 180, 180);
				Font.DrawString(spriteBatch, text, new Vector2(x, y), color * alpha, 0f, Vector2.Zero, 1.5f, SpriteEffects.None, 0f);
			}
		}
	}
}
