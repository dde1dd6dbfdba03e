/*
 * Right-docked shop panel that lists a fixed set of offers and buys the selected one with profile
 * coins, adding it to an inventory. The inventory, profile and world seed arrive through
 * SetContext or through OnEnter's transition arguments, and the offer list is rebuilt when it is
 * empty or the seed changes. HandlePanelInput drives the scroll bar, row selection and buy button,
 * and DrawContent draws the header, list and footer from the same bounds helpers. Each buy attempt
 * shows a message for a short time.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Buildaria.Core;
using Buildaria.Items;
using Buildaria.UI.Controls;
using Buildaria.UI.Input;

namespace Buildaria.UI.Screens
{
	public sealed class MarketplacePanel : DockedPanel
	{
		/// <summary>
		/// The row pitch is used both for drawing and for turning a click into an index.
		/// </summary>
		private const int ListRowHeight = 28;
		private const int ListPadding = 8;
		private const int FooterHeight = 60;
		/// <summary>
		/// Also used as the left inset for the header title and the footer button.
		/// </summary>
		private const int ScrollbarWidth = 12;

		private readonly UIScrollBar _scrollBar = new();
		private readonly UIButton _buyButton = new();
		private readonly List<MarketItem> _items = new();

		private Inventory _inventory;
		private CharacterProfile _profile;
		/// <summary>
		/// The seed that the current offers were built for.
		/// </summary>
		private int _worldSeed;
		private int _selectedIndex = -1;
		private string _message;
		/// <summary>
		/// Seconds left to show _message. The message is shown only while this is above 0.
		/// </summary>
		private float _messageTimer;
		private Rectangle _buyButtonBounds;

		public override string Id => "Marketplace";

		public MarketplacePanel()
		{
			DockEdge = DockEdge.Right;
			PanelWidth = 360;
			PanelBackground = new Color(35, 35, 35, 230);
			PanelBorder = new Color(80, 80, 80);
		}

		/// <summary>
		/// Always replaces the inventory and profile, even with null. Offers are rebuilt only when
		/// the list is empty or the seed differs, including a change to 0.
		/// </summary>
		public void SetContext(Inventory inventory, CharacterProfile profile, int worldSeed)
		{
			_inventory = inventory;
			_profile = profile;
			if (_items.Count == 0 || _worldSeed != worldSeed)
			{
				_worldSeed = worldSeed;
				BuildMarketItems();
			}
		}

		public override void OnEnter(ScreenTransitionArgs args)
		{
			base.OnEnter(args);
			var inventory = args.Get<Inventory>("inventory");
			var profile = args.Get<CharacterProfile>("profile");
			// A missing seed defaults to 0. Seed 0 triggers a rebuild only when the list is empty,
			// and null arguments keep the previous inventory and profile.
			int seed = args.Get("seed", 0);
			if (inventory != null) _inventory = inventory;
			if (profile != null) _profile = profile;
			if (_items.Count == 0 || (seed != 0 && seed != _worldSeed))
			{
				_worldSeed = seed;
				BuildMarketItems();
			}
			_message = null;
			_messageTimer = 0f;
		}

		public override void Update(GameTime gameTime)
		{
			base.Update(gameTime);
			if (_messageTimer > 0f)
			{
				// Max keeps the timer from going below zero.
				_messageTimer = Math.Max(0f, _messageTimer - (float)gameTime.ElapsedGameTime.TotalSeconds);
			}
		}

		protected override bool HandlePanelInput(InputState input, GameTime gameTime)
		{
			Rectangle panel = GetPanelBounds();
			Rectangle list = GetListBounds(panel);
			Rectangle scrollbar = GetScrollbarBounds(list);

			// Update scroll
			_scrollBar.ContentHeight = _items.Count * ListRowHeight + ListPadding * 2;
			_scrollBar.ViewportHeight = list.Height;
			_scrollBar.Update(input, list, scrollbar);

			// Selection
			if (input.IsLeftMousePressed() && list.Contains(input.MousePosition))
			{
				// Converts the mouse Y to a row, accounting for the scroll and top padding. For
				// example, with list.Y 100, the mouse at 140 and scroll 0, the result is (140 −
				// 100 + 0 − 8) / 28 = 1.
				int index = (input.MouseY - list.Y + (int)_scrollBar.ScrollOffset - ListPadding) / ListRowHeight;
				if (index >= 0 && index < _items.Count)
				{
					_selectedIndex = index;
				}
			}

			// Buy button
			UpdateFooterLayout(panel);
			if (_buyButton.Update(input))
			{
				TryBuySelected();
			}

			return true;
		}

		protected override void DrawContent(SpriteBatch spriteBatch, GameTime gameTime, Rectangle panelBounds)
		{
			float alpha = GetTransitionAlpha();
			DrawHeader(spriteBatch, panelBounds, alpha);
			DrawList(spriteBatch, panelBounds, alpha);
			DrawFooter(spriteBatch, panelBounds, alpha);
		}

		private void DrawHeader(SpriteBatch spriteBatch, Rectangle bounds, float alpha)
		{
			string title = "Marketplace";
			Font.DrawString(spriteBatch, title, new Vector2(bounds.X + ScrollbarWidth, bounds.Y + 10), Color.White * alpha);

			string coins = $"Coins: {_profile?.Coins ?? 0}";
			Vector2 coinSize = Font.MeasureString(coins);
			Font.DrawString(spriteBatch, coins, new Vector2(bounds.Right - coinSize.X - 12, bounds.Y + 10), new Color(220, 220, 180) * alpha);
		}

		private void DrawList(SpriteBatch spriteBatch, Rectangle panelBounds, float alpha)
		{
			Rectangle list = GetListBounds(panelBounds);
			DrawRectangle(spriteBatch, list, new Color(30, 30, 30) * alpha);
			DrawBorder(spriteBatch, list, new Color(85, 85, 85) * alpha, 2);

			if (_items.Count == 0)
			{
				Font.DrawString(spriteBatch, "No listings", new Vector2(list.X + 10, list.Y + 10), Color.Gray * alpha);
				return;
			}

			// Rows are shifted up by the scroll offset.
			int baseY = list.Y + ListPadding - (int)_scrollBar.ScrollOffset;
			for (int i = 0; i < _items.Count; i++)
			{
				int rowY = baseY + i * ListRowHeight;
				Rectangle row = new Rectangle(list.X + 4, rowY, list.Width - 8 - ScrollbarWidth, ListRowHeight - 2);
				// Rows lying wholly above or below the list area are skipped.
				if (row.Bottom < list.Top || row.Top > list.Bottom)
				{
					continue;
				}

				Color rowColor = (i == _selectedIndex)
					? new Color(70, 70, 70) * alpha
					: new Color(45, 45, 45) * alpha;
				spriteBatch.Draw(PixelTexture, row, rowColor);

				MarketItem item = _items[i];
				string label = $"{item.Label} x{item.Count}";
				Font.DrawString(spriteBatch, label, new Vector2(row.X + 6, row.Y + 4), Color.White * alpha);

				string price = $"{item.Price}c";
				Vector2 priceSize = Font.MeasureString(price);
				Font.DrawString(spriteBatch, price, new Vector2(row.Right - priceSize.X - 8, row.Y + 4), new Color(210, 200, 140) * alpha);
			}

			_scrollBar.Draw(spriteBatch, PixelTexture, GetScrollbarBounds(list), alpha);
		}

		private void DrawFooter(SpriteBatch spriteBatch, Rectangle panelBounds, float alpha)
		{
			UpdateFooterLayout(panelBounds);

			_buyButton.Bounds = _buyButtonBounds;
			_buyButton.Text = "Buy";
			// Enabled is re-evaluated on every draw from the current coins, inventory and
			// selection.
			_buyButton.Enabled = CanBuySelected();
			_buyButton.Draw(spriteBatch, PixelTexture, Font, alpha);

			if (_messageTimer > 0f && !string.IsNullOrWhiteSpace(_message))
			{
				Font.DrawString(spriteBatch, _message, new Vector2(_buyButtonBounds.Right + 10, _buyButtonBounds.Y + 4), Color.Orange * alpha);
			}
		}

		private void UpdateFooterLayout(Rectangle panelBounds)
		{
			int x = panelBounds.X + ScrollbarWidth;
			int y = panelBounds.Bottom - FooterHeight;
			// The button is 100x28, placed 16 pixels into the footer band.
			_buyButtonBounds = new Rectangle(x, y + 16, 100, 28);
		}

		private Rectangle GetListBounds(Rectangle panelBounds)
		{
			int width = panelBounds.Width - 20;
			// Leaves 40 pixels for the header at the top, plus 10 more, and the footer band at the
			// bottom.
			int height = panelBounds.Height - FooterHeight - 50;
			int x = panelBounds.X + 10;
			int y = panelBounds.Y + 40;
			return new Rectangle(x, y, width, height);
		}

		private Rectangle GetScrollbarBounds(Rectangle listBounds)
		{
			int barWidth = 10;
			// The bar is 10 pixels wide inside the 12-pixel strip reserved on the list's right,
			// inset 2 pixels top and bottom.
			return new Rectangle(listBounds.Right - ScrollbarWidth, listBounds.Y + 2, barWidth, listBounds.Height - 4);
		}

		/// <summary>
		/// Buying needs an inventory and profile, a valid selection, enough coins and an inventory
		/// that is not full.
		/// </summary>
		private bool CanBuySelected()
		{
			if (_inventory == null || _profile == null)
			{
				return false;
			}
			if (_selectedIndex < 0 || _selectedIndex >= _items.Count)
			{
				return false;
			}

			MarketItem item = _items[_selectedIndex];
			return _profile.Coins >= item.Price && !_inventory.IsFull();
		}

		/// <summary>
		/// Coins are checked before the item is created. They are deducted only after AddItem
		/// succeeds, and then the profile is saved. A full inventory is detected through AddItem's
		/// result. Without an inventory or profile, the method returns with no message.
		/// </summary>
		private void TryBuySelected()
		{
			if (_inventory == null || _profile == null)
			{
				return;
			}
			if (_selectedIndex < 0 || _selectedIndex >= _items.Count)
			{
				ShowMessage("Select an item");
				return;
			}

			MarketItem offer = _items[_selectedIndex];
			if (_profile.Coins < offer.Price)
			{
				ShowMessage("Not enough coins");
				return;
			}

			Item bought = ItemRegistry.CreateItem(offer.ItemId, offer.Count);
			bool added = _inventory.AddItem(bought);
			if (!added)
			{
				ShowMessage("Inventory full");
				return;
			}

			_profile.Coins -= offer.Price;
			_profile.Save();
			ShowMessage($"Bought {offer.Label}");
		}

		private void ShowMessage(string text)
		{
			_message = text;
			// Shown for 2.2 seconds, counted down in Update.
			_messageTimer = 2.2f;
		}

		/// <summary>
		/// Builds the same two offers whatever the seed is, and selects the first one.
		/// </summary>
		private void BuildMarketItems()
		{
			_items.Clear();
			_selectedIndex = -1;

			_items.Add(new MarketItem { ItemId = "WoodPickaxe", Label = "Wood Pickaxe", Count = 1, Price = 5 });
			_items.Add(new MarketItem { ItemId = "PineLog", Label = "Pine Log", Count = 1, Price = 3 });
			_selectedIndex = 0;
		}

		/// <summary>
		/// ItemId is passed to ItemRegistry.CreateItem, Count is the quantity granted, and Price is
		/// the cost in coins.
		/// </summary>
		private sealed class MarketItem
		{
			public string ItemId { get; set; }
			public string Label { get; set; }
			public int Count { get; set; }
			public int Price { get; set; }
		}
	}
}
