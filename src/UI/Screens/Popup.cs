using Buildaria.UI.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Buildaria.UI.Screens;

/// <summary>
/// Base class for popup screens (dialogs, menus, etc.)
/// </summary>
public abstract class Popup : Screen
{
	private const int CloseButtonWidth = 72;
	private const int CloseButtonHeight = 20;
	private const int CloseButtonPadding = 6;

	private bool _isDragging;
	private Point _dragOffset;

	/// <summary>
	/// Gets whether this popup blocks input to lower screens.
	/// </summary>
	protected bool IsModal { get; set; } = true;

	/// <summary>
	/// Gets whether this popup can be dragged by the user.
	/// </summary>
	protected bool IsDraggable { get; set; } = true;

	/// <summary>
	/// Gets the popup's width in pixels.
	/// </summary>
	protected int PopupWidth { get; set; } = 400;

	/// <summary>
	/// Gets the popup's height in pixels.
	/// </summary>
	protected int PopupHeight { get; set; } = 300;

	/// <summary>
	/// Gets the popup's background color.
	/// </summary>
	protected Color PopupBackground { get; set; } = new Color(50, 50, 50, 240);

	/// <summary>
	/// Gets the popup's border color.
	/// </summary>
	protected Color PopupBorder { get; set; } = new Color(100, 100, 100);

	/// <summary>
	/// Gets the title bar background color.
	/// </summary>
	protected Color TitleBarColor { get; set; } = new Color(70, 70, 70);

	/// <summary>
	/// Gets the title bar height in pixels.
	/// </summary>
	protected int TitleBarHeight { get; set; } = 30;

	/// <summary>
	/// Gets the popup title text.
	/// </summary>
	protected string Title { get; set; } = "Popup";

	/// <summary>
	/// Gets the popup's current position.
	/// </summary>
	protected Vector2 Position { get; set; }

	/// <summary>
	/// Gets whether the close button should be shown.
	/// </summary>
	protected bool ShowCloseButton { get; set; } = true;

	public override ScreenType Type => ScreenType.Popup;
	public override bool AllowsGameUpdate => true;
	public override bool BlocksInput => IsModal;

	public override void OnEnter(ScreenTransitionArgs args)
	{
		base.OnEnter(args);
		// Center popup on screen
		Position = new Vector2(
			(ScreenWidth - PopupWidth) / 2f,
			(ScreenHeight - PopupHeight) / 2f
		);
	}

	protected Rectangle GetPopupBounds()
	{
		// Apply transition scale
		var alpha = GetTransitionAlpha();
		// Scale runs from 0.8 at alpha 0 to 1.0 at alpha 1, so the popup grows as it fades in and
		// shrinks as it fades out.
		float scale = 0.8f + (0.2f * alpha);

		var scaledWidth = (int)(PopupWidth * scale);
		var scaledHeight = (int)(PopupHeight * scale);
		// Offsets keep the scaled box centred on the unscaled one; with width 400 at alpha 0, the
		// scaled width is 320 and the box shifts right by 40.
		var offsetX = ((int)Position.X) + ((PopupWidth - scaledWidth) / 2);
		var offsetY = ((int)Position.Y) + ((PopupHeight - scaledHeight) / 2);

		return new Rectangle(offsetX, offsetY, scaledWidth, scaledHeight);
	}

	protected Rectangle GetTitleBarBounds()
	{
		var popup = GetPopupBounds();
		return new Rectangle(
			popup.X,
			popup.Y,
			popup.Width,
			TitleBarHeight
		);
	}

	protected Rectangle GetCloseButtonBounds()
	{
		var titleBar = GetTitleBarBounds();
		// The button is pinned to the scaled right edge but its size stays fixed; at the default
		// sizes its top sits 5 pixels below the title bar top.
		return new Rectangle(
			titleBar.Right - CloseButtonWidth - CloseButtonPadding,
			titleBar.Y + ((TitleBarHeight - CloseButtonHeight) / 2),
			CloseButtonWidth,
			CloseButtonHeight
		);
	}

	public override bool HandleInput(InputState input, GameTime gameTime)
	{
		var popupBounds = GetPopupBounds();
		var titleBar = GetTitleBarBounds();
		// An empty rectangle contains no point, so the drag test below needs no separate
		// ShowCloseButton check.
		var closeButton = ShowCloseButton ? GetCloseButtonBounds() : Rectangle.Empty;

		// Handle close button
		if (ShowCloseButton && input.IsLeftMousePressed() && closeButton.Contains(input.MousePosition))
		{
			// The click is consumed before closing so screens underneath do not also act on it.
			input.ConsumeLeftMouse();
			ScreenManager?.ClosePopup(Id);
			return true;
		}

		// Handle dragging
		if (IsDraggable)
		{
			// A press on the close button never starts a drag, even when the button lies inside
			// the title bar.
			if (input.IsLeftMousePressed() && titleBar.Contains(input.MousePosition) && !closeButton.Contains(input.MousePosition))
			{
				_isDragging = true;
				// The offset is the cursor's distance from the unscaled Position, so the popup
				// does not jump when a drag begins.
				_dragOffset = new Point(input.MouseX - (int)Position.X, input.MouseY - (int)Position.Y);
				ScreenManager?.BringPopupToFront(Id); // Bring to front when dragging
			}

			if (_isDragging)
			{
				// Releasing the button ends the drag, and input arriving while the button is up
				// also clears it.
				if (input.IsLeftMouseDown())
				{
					// Update position while dragging
					Position = new Vector2(input.MouseX - _dragOffset.X, input.MouseY - _dragOffset.Y);

					// Clamp to screen bounds
					Position = new Vector2(
						MathHelper.Clamp(Position.X, 0, ScreenWidth - PopupWidth),
						MathHelper.Clamp(Position.Y, 0, ScreenHeight - PopupHeight)
					);
				}
				else
				{
					_isDragging = false;
				}
			}
		}

		// Handle popup-specific input if mouse is over popup
		if (popupBounds.Contains(input.MousePosition))
		{
			HandlePopupInput(input, gameTime);
			return true;
		}

		// A click outside a modal popup is still reported as handled, so lower screens never see
		// it.
		return IsModal;
	}

	/// <summary>
	/// Handles popup-specific input (override for custom popup behavior).
	/// </summary>
	protected virtual void HandlePopupInput(InputState input, GameTime gameTime)
	{
	}

	public override void Draw(SpriteBatch spriteBatch, GameTime gameTime)
	{
		var alpha = GetTransitionAlpha();

		// Draw modal overlay
		if (IsModal)
		{
			var overlayBounds = new Rectangle(0, 0, ScreenWidth, ScreenHeight);
			// The overlay darkens to about 39% black at full alpha and fades in with the popup.
			var overlayColor = Color.Black * (alpha * 0.39f);
			DrawRectangle(spriteBatch, overlayBounds, overlayColor);
		}

		// Draw popup background
		var popup = GetPopupBounds();
		var bgColor = PopupBackground * alpha;
		var borderColor = PopupBorder * alpha;
		DrawRectangle(spriteBatch, popup, bgColor);
		DrawBorder(spriteBatch, popup, borderColor, 2);

		// Draw title bar
		var titleBar = GetTitleBarBounds();
		var titleBarColor = TitleBarColor * alpha;
		DrawRectangle(spriteBatch, titleBar, titleBarColor);

		// Draw title text
		var titleSize = Font.MeasureString(Title);
		var titlePos = new Vector2(
			titleBar.X + ((titleBar.Width - titleSize.X) / 2),
			titleBar.Y + ((titleBar.Height - titleSize.Y) / 2)
		);
		Font.DrawString(spriteBatch, Title, titlePos, Color.White * alpha);

		// Draw close button
		if (ShowCloseButton)
		{
			var closeButton = GetCloseButtonBounds();
			// Hover is read straight from the mouse device, not from InputState, so it follows the
			// raw cursor position.
			var closeBtnColor = closeButton.Contains(Mouse.GetState().Position)
				? new Color(120, 60, 60)
				: new Color(90, 50, 50);
			DrawRectangle(spriteBatch, closeButton, closeBtnColor * alpha);
			// borderColor already carries the transition alpha, so it is not multiplied again
			// here.
			DrawBorder(spriteBatch, closeButton, borderColor, 1);
			DrawCenteredText(spriteBatch, "Close", new Vector2(closeButton.Center.X, closeButton.Center.Y), Color.White * alpha, 0.8f);
		}

		// Draw popup content
		var contentBounds = new Rectangle(
			popup.X,
			popup.Y + TitleBarHeight,
			popup.Width,
			popup.Height - TitleBarHeight
		);
		// Content receives alpha so derived popups can fade together with the frame.
		DrawContent(spriteBatch, gameTime, contentBounds, alpha);
	}

	/// <summary>
	/// Draws popup-specific content (override in derived classes).
	/// </summary>
	protected abstract void DrawContent(SpriteBatch spriteBatch, GameTime gameTime, Rectangle contentBounds, float alpha);
}
