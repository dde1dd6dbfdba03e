using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Buildaria.UI.Input;

/// <summary>
/// Captures keyboard and mouse state for a single frame.
/// </summary>
public class InputState
{
    /// <summary>Current keyboard state.</summary>
    public KeyboardState CurrentKeyboard { get; private set; }

    /// <summary>Previous frame keyboard state.</summary>
    public KeyboardState PreviousKeyboard { get; private set; }

    /// <summary>Current mouse state.</summary>
    public MouseState CurrentMouse { get; private set; }

    /// <summary>Previous frame mouse state.</summary>
    public MouseState PreviousMouse { get; private set; }

    /// <summary>Mouse X position.</summary>
    public int MouseX => CurrentMouse.X;

    /// <summary>Mouse Y position.</summary>
    public int MouseY => CurrentMouse.Y;

    /// <summary>Mouse position as Point.</summary>
    public Point MousePosition => new(CurrentMouse.X, CurrentMouse.Y);

    /// <summary>Scroll wheel delta this frame.</summary>
    public int ScrollWheelDelta => CurrentMouse.ScrollWheelValue - PreviousMouse.ScrollWheelValue;

    // Tracks whether the left mouse has been claimed by a button this press cycle
    private bool _leftMouseConsumed;

    /// <summary>
    /// Marks the current left-mouse press as consumed.
    /// IsLeftMousePressed() and IsLeftMouseDown() will return false until the left button is released.
    /// </summary>
    public void ConsumeLeftMouse() => _leftMouseConsumed = true;

    /// <summary>
    /// Updates input state by capturing current device states.
    /// </summary>
    public void Update()
    {
        // Previous state must be copied before the devices are read again. In the reverse order
        // both states would match and every pressed/released check would return false.
        PreviousKeyboard = CurrentKeyboard;
        PreviousMouse = CurrentMouse;
        CurrentKeyboard = Keyboard.GetState();
        // The consume flag clears only on a frame where the left button is up. A consumed press
        // therefore stays blocked for the whole hold, however many frames it lasts.
        CurrentMouse = Mouse.GetState();

        // Release the consume flag once the left button is up
        if (CurrentMouse.LeftButton == ButtonState.Released)
            _leftMouseConsumed = false;
    }

    /// <summary>Returns true if key was just pressed this frame.</summary>
    public bool IsKeyPressed(Keys key) =>
        CurrentKeyboard.IsKeyDown(key) && !PreviousKeyboard.IsKeyDown(key);

    /// <summary>Returns true if key was just released this frame.</summary>
    public bool IsKeyReleased(Keys key) =>
        !CurrentKeyboard.IsKeyDown(key) && PreviousKeyboard.IsKeyDown(key);

    /// <summary>Returns true if key is currently held down.</summary>
    public bool IsKeyDown(Keys key) => CurrentKeyboard.IsKeyDown(key);

    /// <summary>Returns true if left mouse button was just pressed this frame (and not yet consumed).</summary>
    public bool IsLeftMousePressed() =>
        !_leftMouseConsumed &&
        CurrentMouse.LeftButton == ButtonState.Pressed &&
        PreviousMouse.LeftButton == ButtonState.Released;

    /// <summary>Returns true if left mouse button was just released this frame.</summary>
    public bool IsLeftMouseReleased() =>
        CurrentMouse.LeftButton == ButtonState.Released &&
        PreviousMouse.LeftButton == ButtonState.Pressed;

    /// <summary>Returns true if left mouse button is currently held down (and not consumed).</summary>
    public bool IsLeftMouseDown() => !_leftMouseConsumed && CurrentMouse.LeftButton == ButtonState.Pressed;

    /// <summary>Returns true if right mouse button was just pressed this frame.</summary>
    public bool IsRightMousePressed() =>
        CurrentMouse.RightButton == ButtonState.Pressed &&
        PreviousMouse.RightButton == ButtonState.Released;

    /// <summary>Returns true if right mouse button was just released this frame.</summary>
    public bool IsRightMouseReleased() =>
        CurrentMouse.RightButton == ButtonState.Released &&
        PreviousMouse.RightButton == ButtonState.Pressed;

    /// <summary>Returns true if right mouse button is currently held down.</summary>
    public bool IsRightMouseDown() => CurrentMouse.RightButton == ButtonState.Pressed;

    /// <summary>
    /// Returns true if the mouse cursor is within the given bounds.
    /// </summary>
    public bool IsMouseOver(Rectangle bounds) => bounds.Contains(MousePosition);
}
