/*
 * Shows a crafting-station window with three areas: a scrollable recipe list on the left, the
 * selected recipe's requirements and the station's craft queue on the right, and a row of buttons
 * in the footer. OnEnter reads the inventory, station type, queue manager and tile coordinates
 * from the transition arguments, copies the station's recipes and looks up that station's queue.
 * While the popup is open, Update advances the queue every frame. HandlePopupInput maps clicks to
 * recipe rows, queue rows, the fuel bar and the buttons, and DrawContent repaints the same
 * regions, so both sides must build their rectangles from the same layout helpers. Crafting takes
 * ingredients from the inventory before asking the manager to enqueue, and grabbing moves finished
 * outputs into the inventory or puts them back when it is full.
 */
using System;
using System.Collections.Generic;
using Buildaria.Core;
using Buildaria.Items;
using Buildaria.UI.Controls;
using Buildaria.UI.Input;
using Buildaria.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Buildaria.UI.Screens
{
    public class StationPopup : Popup
    {
        /// <summary>
        /// Vertical spacing between recipe rows, and the divisor when a click's Y is turned into a
        /// recipe index. Rows are drawn QueueRowHeight (24) tall, so a 2 px gap separates them.
        /// </summary>
        private const int ListRowHeight = 26;
        /// <summary>
        /// Inset of the list from the content edge and of the first row from the list top. It is
        /// also used as the width of the scrollbar rectangles.
        /// </summary>
        private const int ListPadding = 10;
        /// <summary>
        /// Height reserved at the bottom of the content area for the button row; the list and
        /// detail panels end 20 px above it.
        /// </summary>
        private const int FooterHeight = 50;
        private const int ScrollbarWidth = 12;
        /// <summary>
        /// Height of one queue row, and of the queue label in the scroll-height sums. Recipe rows
        /// also use it as their drawn height.
        /// </summary>
        private const int QueueRowHeight = 24;

        private readonly UIScrollBar _recipeScroll = new();
        private readonly UIScrollBar _queueScroll = new();
        private readonly UIButton _enqueueButton = new();
        private readonly UIButton _grabAllButton = new();
        private readonly UIButton _upgradeButton = new();
        private readonly UIButton _destroyButton = new();
        private readonly UIProgressBar _progressBar = new();

        private List<StationRecipe> _recipes = new();
        /// <summary>
        /// Both icon maps are taken from IconCache in LoadContent and stay null until then.
        /// </summary>
        private Dictionary<BlockType, Texture2D> _blockIcons = null!;
        private Dictionary<string, Texture2D> _itemIcons = null!;

        /// <summary>
        /// These fields are set in OnEnter from the transition arguments. A null inventory makes
        /// HandlePopupInput ignore all input.
        /// </summary>
        private Inventory? _inventory;
        private BlockType _stationType;
        private StationQueueManager? _queueManager;
        private int _stationX;
        private int _stationY;
        /// <summary>
        /// The queue for the station at (_stationX, _stationY), or null when the manager is absent
        /// or has no queue there. Most actions do nothing without it.
        /// </summary>
        private StationQueue? _currentQueue;
        private string? _message;
        /// <summary>
        /// Seconds left to show _message. Each action that reports something sets it to 2, and
        /// Update counts it down.
        /// </summary>
        private float _messageTimer;
        /// <summary>
        /// Index into _recipes of the selected row, or -1 for none. CurrentRecipe turns any
        /// out-of-range value into null.
        /// </summary>
        private int _selectedIndex = -1;
        /// <summary>
        /// Button rectangles, recomputed by UpdateFooterLayout in both the input pass and the draw
        /// pass.
        /// </summary>
        private Rectangle _enqueueButtonBounds;
        private Rectangle _grabAllBounds;
        private Rectangle _upgradeBounds;
        private Rectangle _destroyBounds;

        /// <summary>
        /// Raised with the station's tile X, tile Y and block type when Destroy is clicked, just
        /// before the popup closes itself.
        /// </summary>
        public event Action<int, int, BlockType>? OnDestroyStation;
        /// <summary>
        /// Written while the fuel row is drawn and read in the next input pass, so clicks are
        /// tested against the last drawn position. It stays empty until a fuel row has been drawn.
        /// </summary>
        private Rectangle _fuelBarBounds;

        /// <summary>
        /// Also the key passed to ClosePopup when the station is destroyed.
        /// </summary>
        public override string Id => "StationPopup";

        public StationPopup()
        {
            Title = "Station";
            // The popup is non-modal and draggable, so its position can change between frames.
            // Every layout rectangle is therefore recomputed from GetPopupBounds rather than
            // cached.
            IsModal = false;
            IsDraggable = true;
            TitleBarHeight = 25;
            PopupWidth = 640;
            PopupHeight = 520;
        }

        public override void LoadContent(ContentManager content, GraphicsDevice graphicsDevice)
        {
            base.LoadContent(content, graphicsDevice);
            _blockIcons = IconCache.BlockIcons;
            _itemIcons = IconCache.ItemIcons;
        }

        /// <summary>
        /// Must run before input and drawing, since it fills the fields they rely on. Reopening for
        /// another station rebuilds the recipe list, resets the selection to the first recipe and
        /// clears any pending message.
        /// </summary>
        public override void OnEnter(ScreenTransitionArgs? args)
        {
            base.OnEnter(args);
            _inventory = args.Get<Inventory>("inventory");
            _stationType = args.Get("station", BlockType.CraftingTable);
            _queueManager = args.Get<StationQueueManager>("queueManager");
            _stationX = args.Get("stationX", 0);
            _stationY = args.Get("stationY", 0);

            // A fresh list copy of the registry's recipes for this station type.
            _recipes = new List<StationRecipe>(RecipeRegistry.GetRecipes(_stationType));
            _selectedIndex = _recipes.Count > 0 ? 0 : -1;
            // Falls back to the enum name when the block definition has no display name.
            Title = BlockRegistry.Get(_stationType).DisplayName ?? _stationType.ToString();
            _message = null;
            _messageTimer = 0f;

            _currentQueue = _queueManager?.GetQueue(_stationX, _stationY);
            if (_currentQueue != null)
            {
                // The queue can only be non-null if the manager was present when GetQueue ran,
                // which is why the null-forgiving operator holds here.
                _queueManager!.ResolveQueue(_currentQueue);
            }
        }

        /// <summary>
        /// The order matters. Scrollbars update first so row hit tests use the current scroll
        /// offset; then come footer layout, buttons, the fuel-bar drop and queue clicks.
        /// </summary>
        protected override void HandlePopupInput(InputState input, GameTime gameTime)
        {
            if (_inventory == null)
            {
                return;
            }

            var content = GetContentBounds();
            var listBounds = GetListBounds(content);
            var listScroll = GetListScrollbarBounds(listBounds);
            // The 20 px beyond the rows covers the 10 px top inset and matching space at the
            // bottom; five recipes give 5 × 26 + 20 = 150.
            _recipeScroll.ContentHeight = _recipes.Count * ListRowHeight + 20;
            _recipeScroll.ViewportHeight = listBounds.Height;
            _recipeScroll.Update(input, listBounds, listScroll);

            if (input.IsLeftMousePressed() && listBounds.Contains(input.MousePosition))
            {
                // Converts the click into a row in scrolled list coordinates. With the list top at
                // 45, no scroll and the mouse at Y 100: (100 − 45 + 0 − 10) / 26 = 1.73, floored
                // to row 1. Clicks in the 10 px inset above the first row give a negative index
                // and are ignored.
                var rowIndex = (int)MathF.Floor((input.MouseY - listBounds.Y + (int)_recipeScroll.ScrollOffset - ListPadding) / (float)ListRowHeight);
                if (rowIndex >= 0 && rowIndex < _recipes.Count)
                {
                    _selectedIndex = rowIndex;
                }
            }

            var detailBounds = GetDetailBounds(content);
            var queueBounds = GetQueueBounds(detailBounds);
            // The 22 px fuel row when fuel is shown, one row for the queue label, one per entry,
            // and 8 px of slack. Three entries without fuel give 24 + 72 + 8 = 104.
            var queueContentHeight = (UsesFuel ? 22 : 0) + QueueRowHeight + (_currentQueue?.Entries.Count ?? 0) * QueueRowHeight + 8;
            _queueScroll.ContentHeight = queueContentHeight;
            _queueScroll.ViewportHeight = queueBounds.Height;
            // Same shape as GetListScrollbarBounds, but aligned to the queue panel.
            var queueScroll = new Rectangle(queueBounds.Right - ScrollbarWidth, queueBounds.Y + 2, ListPadding, queueBounds.Height - 4);
            _queueScroll.Update(input, queueBounds, queueScroll);

            // The button rectangles are refreshed here, but each button's own Bounds is only
            // assigned in DrawFooter. The Update calls below therefore hit-test against what the
            // last draw assigned.
            UpdateFooterLayout(content);

            if (_enqueueButton.Update(input))
            {
                TryEnqueue();
            }

            if (_grabAllButton.Update(input))
            {
                TryGrabAll();
            }

            _upgradeButton.Update(input);

            if (_destroyButton.Update(input))
            {
                TryDestroyStation();
            }

            // Uses a release rather than a press because fuel is dropped by dragging an item held
            // by the inventory popup and letting go over the fuel row.
            if (input.IsLeftMouseReleased() && UsesFuel && _fuelBarBounds.Contains(input.MousePosition))
            {
                TryDropFuel();
            }

            if (input.IsLeftMousePressed() && _currentQueue != null && queueBounds.Contains(input.MousePosition))
            {
                // Clicks on the fuel row are left to the fuel handler and never picked as a queue
                // entry.
                if (!_fuelBarBounds.Contains(input.MousePosition))
                {
                    var fuelExtra = UsesFuel ? 22 : 0;
                    // Undoes the drawing offsets in DrawQueueEntries: the 4 px top inset, the
                    // scroll, the 22 px fuel row and the 20 px queue label. Without fuel, with the
                    // queue top at 300 and a click at Y 350: (350 − 300 − 4 + 0 − 0 − 20) / 24 =
                    // 1.08, giving entry 1. TryGrabCompleted ignores rows that are not completed.
                    var rowIndex = (int)MathF.Floor((input.MouseY - queueBounds.Y - 4 + (int)_queueScroll.ScrollOffset - fuelExtra - 20) / (float)QueueRowHeight);
                    if (rowIndex >= 0 && rowIndex < _currentQueue.Entries.Count)
                    {
                        TryGrabCompleted(rowIndex);
                    }
                }
            }

            // Recomputes the queue content height with the fuel row included, now that an entry
            // may have been queued or grabbed above.
            if (UsesFuel)
            {
                var fuelExtra = 22;
                _queueScroll.ContentHeight = fuelExtra + QueueRowHeight + (_currentQueue?.Entries.Count ?? 0) * QueueRowHeight + 8;
            }
        }

        /// <summary>
        /// Runs every frame the popup is updated, whether or not there is input.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);

            if (_messageTimer > 0f)
            {
                // Clamped at zero so the footer's message check sees an exact expiry.
                _messageTimer = Math.Max(0f, _messageTimer - (float)gameTime.ElapsedGameTime.TotalSeconds);
            }

            if (_currentQueue != null)
            {
                var dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
                // Advances the open station's queue by the frame time while the window is up.
                _queueManager?.UpdateLive(_currentQueue, dt);
            }
        }

        /// <summary>
        /// Draws the recipe list, then the detail and queue panels, then the footer on top. Each
        /// region is recomputed from contentBounds every frame.
        /// </summary>
        protected override void DrawContent(SpriteBatch spriteBatch, GameTime gameTime, Rectangle contentBounds, float alpha)
        {
            var listBounds = GetListBounds(contentBounds);
            var detailBounds = GetDetailBounds(contentBounds);

            DrawRecipeList(spriteBatch, listBounds, alpha);
            DrawDetails(spriteBatch, detailBounds, alpha);

            DrawFooter(spriteBatch, contentBounds, alpha);
        }

        private void DrawRecipeList(SpriteBatch spriteBatch, Rectangle bounds, float alpha)
        {
            DrawRectangle(spriteBatch, bounds, new Color(35, 35, 35) * alpha);
            DrawBorder(spriteBatch, bounds, new Color(90, 90, 90) * alpha);

            if (_recipes.Count == 0)
            {
                Font.DrawString(spriteBatch, "No recipes", new Vector2(bounds.X + ScrollbarWidth, bounds.Y + ScrollbarWidth), Color.Gray * alpha);
                return;
            }

            // Rows start 10 px below the list top and move up by the scroll offset.
            var offsetY = bounds.Y + ListPadding - (int)_recipeScroll.ScrollOffset;
            for (var i = 0; i < _recipes.Count; i++)
            {
                var rowY = offsetY + i * ListRowHeight;
                var rowBounds = new Rectangle(bounds.X + 4, rowY, bounds.Width - 8 - ScrollbarWidth, QueueRowHeight);
                // Rows lying wholly outside the list are skipped; rows only partly outside are
                // still drawn.
                if (rowBounds.Bottom < bounds.Top || rowBounds.Top > bounds.Bottom)
                {
                    continue;
                }

                // The selected row is highlighted with a lighter fill.
                var rowColor = i == _selectedIndex ? new Color(70, 70, 70) * alpha : new Color(45, 45, 45) * alpha;
                spriteBatch.Draw(PixelTexture, rowBounds, rowColor);

                var recipe = _recipes[i];
                var label = $"{ItemRegistry.GetDefinition(recipe.OutputItemId).Name} x{recipe.OutputCount}";
                Font.DrawString(spriteBatch, label, new Vector2(rowBounds.X + 6, rowBounds.Y + 4), Color.White * alpha);
            }

            _recipeScroll.Draw(spriteBatch, PixelTexture, GetListScrollbarBounds(bounds), alpha);
        }

        /// <summary>
        /// The detail area splits into a recipe panel over the upper 55% and the queue panel below
        /// it, both computed from the same 0.55 split.
        /// </summary>
        private void DrawDetails(SpriteBatch spriteBatch, Rectangle bounds, float alpha)
        {
            var recipeBounds = GetRecipeDetailBounds(bounds);
            DrawRectangle(spriteBatch, recipeBounds, new Color(40, 40, 40) * alpha);
            DrawBorder(spriteBatch, recipeBounds, new Color(90, 90, 90) * alpha);

            if (CurrentRecipe == null)
            {
                Font.DrawString(spriteBatch, "Select a recipe", new Vector2(recipeBounds.X + ScrollbarWidth, recipeBounds.Y + ScrollbarWidth), Color.Gray * alpha);
            }
            else
            {
                DrawRecipeDetails(spriteBatch, recipeBounds, alpha);
            }

            var queueBounds = GetQueueBounds(bounds);
            DrawRectangle(spriteBatch, queueBounds, new Color(30, 30, 30) * alpha);
            DrawBorder(spriteBatch, queueBounds, new Color(90, 90, 90) * alpha);

            DrawQueueEntries(spriteBatch, queueBounds, alpha);
        }

        /// <summary>
        /// Only called when CurrentRecipe is non-null. It reads the inventory, which OnEnter sets.
        /// </summary>
        private void DrawRecipeDetails(SpriteBatch spriteBatch, Rectangle bounds, float alpha)
        {
            var recipe = CurrentRecipe!;
            var x = bounds.X + ScrollbarWidth;
            var y = bounds.Y + ScrollbarWidth;

            var output = $"{ItemRegistry.GetDefinition(recipe.OutputItemId).Name} x{recipe.OutputCount}";
            Font.DrawString(spriteBatch, output, new Vector2(x, y), Color.White * alpha);
            y += QueueRowHeight;

            Font.DrawString(spriteBatch, "Requires:", new Vector2(x, y), new Color(200, 200, 200) * alpha);
            y += 20;
            // One line per input. A material group shows its display name and the total count
            // across the group; a single item shows its name and count.
            foreach (var input in recipe.Inputs)
            {
                string reqName;
                int haveCount;
                if (input.IsGroup)
                {
                    reqName = input.GroupDisplayName;
                    haveCount = MaterialGroupRegistry.CountGroup(input.GroupId, _inventory!);
                }
                else
                {
                    reqName = ItemRegistry.GetDefinition(input.ItemId).Name;
                    haveCount = _inventory!.CountItem(input.ItemId);
                }
                // A requirement turns orange-red when the inventory holds fewer than needed,
                // matching the test CanEnqueue uses to enable crafting.
                var color = haveCount >= input.Count ? Color.White : Color.OrangeRed;
                var line = $"{reqName} x{input.Count} (Have {haveCount})";
                Font.DrawString(spriteBatch, line, new Vector2(x, y), color * alpha);
                y += 18;
            }

            y += 4;
            Font.DrawString(spriteBatch, $"Time: {recipe.TimeSeconds:0.0}s", new Vector2(x, y), new Color(200, 200, 200) * alpha);

            if (UsesFuel)
            {
                y += 20;
                var fuelLevel = _currentQueue?.FuelLevel ?? 0f;
                // Fuel cost is measured in seconds and equals the recipe time. The line is white
                // only when the tank holds at least that much, mirroring the fuel check in
                // CanEnqueue.
                var fuelColor = fuelLevel >= recipe.TimeSeconds ? Color.White * alpha : Color.OrangeRed * alpha;
                Font.DrawString(spriteBatch, $"Fuel cost: {recipe.TimeSeconds:0.0}s  (tank: {fuelLevel:0}/{StationQueueManager.MaxFuel:0})", new Vector2(x, y), fuelColor);
            }
        }

        /// <summary>
        /// Draws with a top-down cursor y that starts 4 px below the panel top, shifted by the
        /// scroll. The layout is an optional 22 px fuel row, a 20 px queue label, then one 24 px
        /// row per entry. HandlePopupInput relies on these same offsets.
        /// </summary>
        private void DrawQueueEntries(SpriteBatch spriteBatch, Rectangle bounds, float alpha)
        {
            var x = bounds.X + 8;
            var y = bounds.Y + 4 - (int)_queueScroll.ScrollOffset;

            if (UsesFuel)
            {
                var fuelLevel = _currentQueue?.FuelLevel ?? 0f;
                // The tank fill as a fraction of MaxFuel, clamped to 0..1 so an over-full or
                // negative level still fits the bar.
                var fuelPct = Math.Clamp(fuelLevel / StationQueueManager.MaxFuel, 0f, 1f);
                Font.DrawString(spriteBatch, "Fuel:", new Vector2(x, y), new Color(180, 180, 180) * alpha);
                var fuelBarX = x + 44;
                // Leaves 44 px for the "Fuel:" label, the scrollbar width, and 70 px for the
                // numeric readout. A 370 px panel gives 370 − 44 − 12 − 70 = 244 px.
                var fuelBarW = bounds.Width - 44 - ScrollbarWidth - 70;
                var fuelBarH = ScrollbarWidth;
                var fuelTrack = new Rectangle(fuelBarX, y + 2, fuelBarW, fuelBarH);
                DrawRectangle(spriteBatch, fuelTrack, new Color(25, 25, 25) * alpha);
                DrawBorder(spriteBatch, fuelTrack, new Color(60, 60, 60) * alpha, 1);
                if (fuelPct > 0)
                {
                    // Any positive fuel shows at least 1 px of fill.
                    var fillW = Math.Max(1, (int)(fuelBarW * fuelPct));
                    // Green above half full, amber above 20%, red otherwise. At exactly 0.5 the
                    // bar is amber.
                    var fillColor = fuelPct > 0.5f
                        ? new Color(50, 180, 50)
                        : fuelPct > 0.2f
                            ? new Color(200, 160, 40)
                            : new Color(200, 60, 60);
                    spriteBatch.Draw(PixelTexture, new Rectangle(fuelTrack.X, fuelTrack.Y, fillW, fuelBarH), fillColor * alpha);
                }
                Font.DrawString(spriteBatch, $"{fuelLevel:0}/{StationQueueManager.MaxFuel:0}", new Vector2(fuelTrack.Right + 4, y), Color.White * alpha);
                // The clickable fuel area spans the whole row, including the label and readout,
                // not just the track.
                _fuelBarBounds = new Rectangle(x, y - 2, bounds.Width - ScrollbarWidth - 8, 18);
                y += 22;
            }

            var maxSlots = _currentQueue?.MaxSlots ?? 3;
            var queueLabel = _currentQueue != null
                ? $"Queue: {_currentQueue.Entries.Count}/{maxSlots}"
                : "Queue: 0/0";
            Font.DrawString(spriteBatch, queueLabel, new Vector2(x, y), new Color(180, 180, 180) * alpha);
            y += 20;

            // A missing queue and an empty queue both show "Empty", and the scrollbar is still
            // drawn.
            if (_currentQueue == null || _currentQueue.Entries.Count == 0)
            {
                Font.DrawString(spriteBatch, "Empty", new Vector2(x + 4, y), Color.Gray * alpha);
                var emptyScrollbar = new Rectangle(bounds.Right - ScrollbarWidth, bounds.Y + 2, ListPadding, bounds.Height - 4);
                _queueScroll.Draw(spriteBatch, PixelTexture, emptyScrollbar, alpha);
                return;
            }

            // The first entry that is not completed is the one in progress; later uncompleted
            // entries are shown as queued.
            var activeFound = false;
            for (var i = 0; i < _currentQueue.Entries.Count; i++)
            {
                var entry = _currentQueue.Entries[i];
                var rowBounds = new Rectangle(x, y, bounds.Width - 16 - ScrollbarWidth, QueueRowHeight - 2);
                if (rowBounds.Bottom < bounds.Top || rowBounds.Top > bounds.Bottom)
                {
                    y += QueueRowHeight;
                    // Off-screen rows still advance the cursor and still claim the active slot.
                    // Otherwise, an active entry scrolled out of view would let a queued entry
                    // below it be drawn as active.
                    if (!entry.Completed && !activeFound)
                    {
                        activeFound = true;
                    }
                    continue;
                }

                var name = ItemRegistry.GetDefinition(entry.OutputItemId)?.Name ?? entry.OutputItemId;

                if (entry.Completed)
                {
                    spriteBatch.Draw(PixelTexture, rowBounds, new Color(30, 60, 30) * alpha);
                    var label = $"{name} x{entry.OutputCount} [Done]";
                    Font.DrawString(spriteBatch, label, new Vector2(x + 4, y + 3), new Color(100, 255, 100) * alpha);
                    y += QueueRowHeight;
                }
                else if (!activeFound)
                {
                    activeFound = true;
                    // Progress comes from the queue's ActiveProgressSeconds, not from the entry.
                    // With a 10 s entry and 4 s of progress, pct is 0.4; on a 342 px row the bar
                    // is 136 px wide and the label shows 6.0s left. A zero duration gives 0
                    // instead of dividing by zero.
                    var pct = entry.DurationSeconds > 0f ? _currentQueue.ActiveProgressSeconds / entry.DurationSeconds : 0f;
                    pct = Math.Clamp(pct, 0f, 1f);

                    spriteBatch.Draw(PixelTexture, rowBounds, new Color(40, 40, 60) * alpha);
                    var pw = (int)(rowBounds.Width * pct);
                    if (pw > 0)
                    {
                        var prog = new Rectangle(rowBounds.X, rowBounds.Y, pw, rowBounds.Height);
                        spriteBatch.Draw(PixelTexture, prog, new Color(50, 80, 120) * alpha);
                    }

                    var remaining = entry.DurationSeconds - _currentQueue.ActiveProgressSeconds;
                    var label = $"{name} x{entry.OutputCount} ({remaining:0.0}s)";
                    Font.DrawString(spriteBatch, label, new Vector2(x + 4, y + 3), Color.White * alpha);
                    y += QueueRowHeight;
                }
                else
                {
                    spriteBatch.Draw(PixelTexture, rowBounds, new Color(35, 35, 35) * alpha);
                    var label = $"{name} x{entry.OutputCount} [Queued]";
                    Font.DrawString(spriteBatch, label, new Vector2(x + 4, y + 3), Color.Gray * alpha);
                    y += QueueRowHeight;
                }
            }

            var queueScrollbar = new Rectangle(bounds.Right - ScrollbarWidth, bounds.Y + 2, ListPadding, bounds.Height - 4);
            _queueScroll.Draw(spriteBatch, PixelTexture, queueScrollbar, alpha);
        }

        /// <summary>
        /// Button enablement is re-evaluated every frame from the current state.
        /// </summary>
        private void DrawFooter(SpriteBatch spriteBatch, Rectangle contentBounds, float alpha)
        {
            UpdateFooterLayout(contentBounds);

            _enqueueButton.Bounds = _enqueueButtonBounds;
            _enqueueButton.Text = "Craft Item";
            // Craft is enabled only when CanEnqueue passes.
            _enqueueButton.Enabled = CanEnqueue();
            _enqueueButton.Draw(spriteBatch, PixelTexture, Font, alpha);

            _grabAllButton.Bounds = _grabAllBounds;
            _grabAllButton.Text = "Grab All";
            // Grab All is enabled while at least one entry is completed.
            _grabAllButton.Enabled = HasCompletedEntries();
            _grabAllButton.Draw(spriteBatch, PixelTexture, Font, alpha);

            _upgradeButton.Bounds = _upgradeBounds;
            _upgradeButton.Text = "Upgrade";
            _upgradeButton.Enabled = false;
            _upgradeButton.Draw(spriteBatch, PixelTexture, Font, alpha);

            _destroyButton.Bounds = _destroyBounds;
            _destroyButton.Text = "Destroy";
            // Destroy is enabled only while the queue has no entries at all, finished or not.
            _destroyButton.Enabled = !HasActiveQueueEntries();
            _destroyButton.Draw(spriteBatch, PixelTexture, Font, alpha);

            // Shown to the right of the Destroy button until the 2 s timer runs out.
            if (_messageTimer > 0f && !string.IsNullOrWhiteSpace(_message))
            {
                Font.DrawString(spriteBatch, _message, new Vector2(_destroyBounds.Right + ListPadding, _destroyBounds.Y + 4), Color.Orange * alpha);
            }
        }

        /// <summary>
        /// Lays out four 28 px buttons in one row, 8 px below the footer top and 15 px from the
        /// left. Their widths are 120, 100, 100 and 100 at offsets 0, 135, 250 and 365, leaving 15
        /// px between them.
        /// </summary>
        private void UpdateFooterLayout(Rectangle contentBounds)
        {
            var footerY = contentBounds.Bottom - FooterHeight + 8;
            var barX = contentBounds.X + 15;

            _enqueueButtonBounds = new Rectangle(barX, footerY, 120, 28);
            _grabAllBounds = new Rectangle(barX + 135, footerY, 100, 28);
            _upgradeBounds = new Rectangle(barX + 250, footerY, 100, 28);
            _destroyBounds = new Rectangle(barX + 365, footerY, 100, 28);
        }

        /// <summary>
        /// The recipe list is 240 px wide, inset 10 px, and ends 20 px above the footer. If the
        /// content area is 640 by 495 (a 520 px popup less the 25 px title bar), the list is 495 −
        /// 50 − 20 = 425 px tall.
        /// </summary>
        private Rectangle GetListBounds(Rectangle content)
        {
            var x = content.X + ListPadding;
            var y = content.Y + ListPadding;
            var height = content.Height - FooterHeight - 20;
            return new Rectangle(x, y, 240, height);
        }

        private Rectangle GetListScrollbarBounds(Rectangle listBounds)
        {
            return new Rectangle(listBounds.Right - ScrollbarWidth, listBounds.Y + 2, ListPadding, listBounds.Height - 4);
        }

        /// <summary>
        /// Covers everything right of the list: it starts 260 px in, keeps 10 px of right margin
        /// and has the same height as the list. A 640 px wide content area gives 370 px.
        /// </summary>
        private Rectangle GetDetailBounds(Rectangle content)
        {
            var x = content.X + 260;
            var y = content.Y + ListPadding;
            var width = content.Width - 270;
            var height = content.Height - FooterHeight - 20;
            return new Rectangle(x, y, width, height);
        }

        private Rectangle GetRecipeDetailBounds(Rectangle detailBounds)
        {
            // With a 425 px detail area, (int)(425 × 0.55) = 233 px goes to the recipe panel.
            var height = (int)(detailBounds.Height * 0.55f);
            return new Rectangle(detailBounds.X, detailBounds.Y, detailBounds.Width, height);
        }

        private Rectangle GetQueueBounds(Rectangle detailBounds)
        {
            // Repeats the 0.55 split from GetRecipeDetailBounds and leaves a 12 px gap. With a 425
            // px detail area, the queue starts 245 px down and is 180 px tall.
            var recipeHeight = (int)(detailBounds.Height * 0.55f);
            var y = detailBounds.Y + recipeHeight + ScrollbarWidth;
            var height = detailBounds.Bottom - y;
            return new Rectangle(detailBounds.X, y, detailBounds.Width, height);
        }

        private StationRecipe? CurrentRecipe
        {
            get
            {
                if (_selectedIndex < 0 || _selectedIndex >= _recipes.Count)
                {
                    return null;
                }

                return _recipes[_selectedIndex];
            }
        }

        /// <summary>
        /// The content area is the popup rectangle below the title bar.
        /// </summary>
        private Rectangle GetContentBounds()
        {
            var popup = GetPopupBounds();
            return new Rectangle(popup.X, popup.Y + TitleBarHeight, popup.Width, popup.Height - TitleBarHeight);
        }

        /// <summary>
        /// Checks run in order: the required state is present, a queue slot is free, every input is
        /// covered by the inventory, and, for stations that need it, there is enough fuel.
        /// </summary>
        private bool CanEnqueue()
        {
            if (_inventory == null || CurrentRecipe == null || _queueManager == null || _currentQueue == null)
            {
                return false;
            }

            if (_currentQueue.Entries.Count >= _currentQueue.MaxSlots)
            {
                return false;
            }

            foreach (var input in CurrentRecipe.Inputs)
            {
                int have = input.IsGroup
                    ? MaterialGroupRegistry.CountGroup(input.GroupId, _inventory)
                    : _inventory.CountItem(input.ItemId);
                if (have < input.Count)
                {
                    return false;
                }
            }

            if (UsesFuel)
            {
                if (_currentQueue == null || _currentQueue.FuelLevel < CurrentRecipe.TimeSeconds)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// When crafting is not possible, the message picks the first matching reason: a full
        /// queue, then too little fuel, otherwise "Missing ingredients", which also covers a
        /// missing recipe, inventory or queue.
        /// </summary>
        private void TryEnqueue()
        {
            if (!CanEnqueue())
            {
                if (_currentQueue != null && _currentQueue.Entries.Count >= _currentQueue.MaxSlots)
                {
                    _message = "Queue full!";
                }
                else if (UsesFuel && _currentQueue != null && _currentQueue.FuelLevel < (CurrentRecipe?.TimeSeconds ?? 0f))
                {
                    _message = $"Need {(CurrentRecipe!.TimeSeconds):0}s fuel ({_currentQueue.FuelLevel:0}/{StationQueueManager.MaxFuel:0})";
                }
                else
                {
                    _message = "Missing ingredients";
                }
                _messageTimer = 2f;
                return;
            }

            // consume ingredients
            foreach (var input in CurrentRecipe!.Inputs)
            {
                if (input.IsGroup)
                {
                    MaterialGroupRegistry.ConsumeGroup(input.GroupId, input.Count, _inventory!);
                }
                else
                {
                    _inventory!.ConsumeItem(input.ItemId, input.Count);
                }
            }

            // The recipe goes to the queue manager only after its ingredients have left the
            // inventory.
            _queueManager!.TryEnqueue(_stationX, _stationY, CurrentRecipe);
        }

        /// <summary>
        /// Raises OnDestroyStation so listeners can remove the station, then closes this popup by
        /// its Id.
        /// </summary>
        private void TryDestroyStation()
        {
            OnDestroyStation?.Invoke(_stationX, _stationY, _stationType);
            ScreenManager?.ClosePopup(Id);
        }

        /// <summary>
        /// True whenever the queue holds any entry, including completed ones waiting to be grabbed.
        /// </summary>
        private bool HasActiveQueueEntries()
        {
            if (_currentQueue == null)
            {
                return false;
            }
            return _currentQueue.Entries.Count > 0;
        }

        /// <summary>
        /// Only completed entries can be grabbed. Invalid indices, unfinished entries and missing
        /// state are ignored quietly.
        /// </summary>
        private void TryGrabCompleted(int index)
        {
            if (_currentQueue == null || _queueManager == null)
            {
                return;
            }

            if (index < 0 || index >= _currentQueue.Entries.Count)
            {
                return;
            }

            if (!_currentQueue.Entries[index].Completed)
            {
                return;
            }

            var item = _queueManager.GrabCompleted(_stationX, _stationY, index);
            if (item != null)
            {
                // When the inventory refuses the item, a completed entry with zero duration is
                // inserted back at the same index so the output stays claimable from the queue.
                if (!_inventory!.AddItem(item))
                {
                    _message = "Inventory full!";
                    _messageTimer = 2f;
                    var entry = new QueueEntry
                    {
                        OutputItemId = item.ItemId,
                        OutputCount = item.StackSize,
                        DurationSeconds = 0f,
                        Completed = true
                    };
                    _currentQueue.Entries.Insert(index, entry);
                }
            }
        }

        /// <summary>
        /// Grabs every completed entry, walking from the end so that changes at index i leave the
        /// lower indices still to visit where they were.
        /// </summary>
        private void TryGrabAll()
        {
            if (_currentQueue == null || _queueManager == null)
            {
                return;
            }

            for (var i = _currentQueue.Entries.Count - 1; i >= 0; i--)
            {
                if (_currentQueue.Entries[i].Completed)
                {
                    var item = _queueManager.GrabCompleted(_stationX, _stationY, i);
                    if (item != null && !_inventory!.AddItem(item))
                    {
                        _message = "Inventory full!";
                        _messageTimer = 2f;
                        var entry = new QueueEntry
                        {
                            OutputItemId = item.ItemId,
                            OutputCount = item.StackSize,
                            DurationSeconds = 0f,
                            Completed = true
                        };
                        _currentQueue.Entries.Insert(i, entry);
                        // Stops at the first output the inventory refuses, after putting it back;
                        // any remaining completed entries stay in the queue.
                        break;
                    }
                }
            }
        }

        private bool HasCompletedEntries()
        {
            if (_currentQueue == null)
            {
                return false;
            }
            foreach (var entry in _currentQueue.Entries)
            {
                if (entry.Completed)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Decided by the station type through StationQueueManager.NeedsFuel, so it stays the same
        /// for as long as the popup shows one station.
        /// </summary>
        private bool UsesFuel => StationQueueManager.NeedsFuel(_stationType);

        /// <summary>
        /// Called on mouse release over the fuel row, using the item held by the inventory popup.
        /// It reports a message and stops when nothing is held, the tank is full or the item is not
        /// fuel; otherwise it takes one unit from the held stack and adds its fuel value to this
        /// station.
        /// </summary>
        private void TryDropFuel()
        {
            if (_currentQueue == null || _queueManager == null)
            {
                return;
            }

            var invPopup = ScreenManager?.GetScreen<InventoryPopup>("InventoryPopup");
            var held = invPopup?.HeldItem;
            if (held == null)
            {
                _message = "Drag a fuel item onto the fuel bar";
                _messageTimer = 2f;
                return;
            }

            if (_currentQueue.FuelLevel >= StationQueueManager.MaxFuel)
            {
                _message = "Fuel tank is full!";
                _messageTimer = 2f;
                return;
            }

            var fuelValue = GetFuelValue(held);
            if (fuelValue <= 0f)
            {
                _message = $"{held.Name} cannot be used as fuel";
                _messageTimer = 2f;
                return;
            }

            invPopup!.ConsumeOneFromHeld();
            _queueManager.AddFuel(_stationX, _stationY, fuelValue);
            _message = $"+{fuelValue:0} fuel";
            _messageTimer = 2f;
        }

        /// <summary>
        /// A value of zero or less means the item is not fuel.
        /// </summary>
        private static float GetFuelValue(Item item)
        {
            return ItemRegistry.GetFuelValue(item.ItemId);
        }

        /// <summary>
        /// The icon dictionaries returned by IconCache are shared with other screens, so they and
        /// their textures are left to the cache.
        /// </summary>
        public override void Unload()
        {
            base.Unload();
        }
    }
}
