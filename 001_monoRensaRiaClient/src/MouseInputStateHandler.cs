/*
 * Turns polled XNA mouse snapshots into Spice glue events by comparing each snapshot with the one
 * before. Each call to handle maps the window position into guest coordinates and builds a button
 * mask. It then sends a motion event, a scroll event and press or release events, each only when
 * that part of the state changed. Finally it stores the snapshot as the new previous state.
 * Because that state lives in two fields, one instance must receive every snapshot in order, or
 * transitions between skipped snapshots are lost.
 */
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;

namespace monoRensaRiaClient
{
    class MouseInputStateHandler
    {
        /// <summary>
        /// Starts at (0,0), so the first call sends a motion event unless the pointer is exactly at
        /// the guest origin.
        /// </summary>
        Vector2 guestMousePositionPrevious;

        /// <summary>
        /// Holds the previous mouse state
        /// </summary>
        MouseState mouseStatePrevious;

        /// <summary>
        /// Constant corresponding to mouse left button
        /// </summary>
        const int MOUSE_BUTTON_LEFT = 0x01;

        /// <summary>
        /// Constant corresponding to mouse middle button
        /// </summary>
        const int MOUSE_BUTTON_MIDDLE = 0x02;

        /// <summary>
        /// Constant corresponding to mouse right button
        /// </summary>
        const int MOUSE_BUTTON_RIGHT = 0x03;

        /// <summary>
        /// Constant corresponding to mouse scroll wheel up direction
        /// </summary>
        const int MOUSE_BUTTON_UP = 0x04;

        /// <summary>
        /// Constant corresponding to mouse scroll wheel down direction
        /// </summary>
        const int MOUSE_BUTTON_DOWN = 0x05;

        /// <summary>
        /// Constant corresponding to mouse left button mask
        /// </summary>
        const int MOUSE_BUTTON_MASK_LEFT = 0x1;

        /// <summary>
        /// Constant corresponding to mouse middle button mask
        /// </summary>
        const int MOUSE_BUTTON_MASK_MIDDLE = 0x02;

        /// <summary>
        /// Constant corresponding to mouse right button mask
        /// </summary>
        const int MOUSE_BUTTON_MASK_RIGHT = 0x4;

        /// <summary>
        /// Both fields keep their default values until the first call to handle.
        /// </summary>
        public MouseInputStateHandler()
        {
        }

        /// <summary>
        /// Sets bit 1 for left, 2 for middle and 4 for right, so left and right held together give
        /// 5. These mask bits differ from the button ids, where right is 3.
        /// </summary>
        short mouseStateToGlueMask(MouseState mouseState)
        {
            short mask = 0;

            if (mouseState.LeftButton == ButtonState.Pressed)
            {
                mask = (short)(mask | MOUSE_BUTTON_MASK_LEFT);
            }

            if (mouseState.MiddleButton == ButtonState.Pressed)
            {
                mask = (short)(mask | MOUSE_BUTTON_MASK_MIDDLE);
            }

            if (mouseState.RightButton == ButtonState.Pressed)
            {
                mask = (short)(mask | MOUSE_BUTTON_MASK_RIGHT);
            }

            return mask;
        }

        public void handle(MouseState mouseStateCurrent,
                   Vector2 guestDisplayOffset)
        {
            // Subtracts the guest display offset to get guest-relative coordinates, with the
            // offset truncated by the int cast. For example, mouse X 500 with offset 120.7 gives
            // 380. The result is not clamped, so it can be negative outside the guest area.
            Point guestMousePosition =
                new Point(mouseStateCurrent.X - (int)guestDisplayOffset.X,
                          mouseStateCurrent.Y - (int)guestDisplayOffset.Y);

            // Computed from the current snapshot, so on a release the mask already lacks the
            // released button.
            short thisMask = mouseStateToGlueMask(mouseStateCurrent);

            // Test if the mouse has moved
            if (guestMousePosition.X != guestMousePositionPrevious.X ||
                guestMousePosition.Y != guestMousePositionPrevious.Y)
            {
                // Sent before any button event, so the guest sees the pointer at the click
                // position first.
                SpiceGlue.SpiceMotionEvent(guestMousePosition.X,
                    guestMousePosition.Y, thisMask);
            }

            // Test if the scroll wheel value has changed
            if (mouseStateCurrent.ScrollWheelValue !=
                mouseStatePrevious.ScrollWheelValue)
            {
                // 0 when the wheel value rose and 1 when it fell. Equality cannot occur inside
                // this branch. The size of the change is dropped, so several notches in one poll
                // yield a single event.
                short direction =
                    mouseStateCurrent.ScrollWheelValue >=
                        mouseStatePrevious.ScrollWheelValue ?
                            (short)0 : (short)1;

                // Carries only the mask and direction, not the pointer position.
                SpiceGlue.SpiceScrollEvent(thisMask, direction);
            }

            // Test for mouse buttons

            // Left button
            if (mouseStateCurrent.LeftButton == ButtonState.Pressed &&
                mouseStatePrevious.LeftButton == ButtonState.Released)
            {
                // The left-button press is the only transition that is logged.
                Program.log.DebugFormat("MouseLClick(x{0}, y:{1}, button: {2}, 0, 1)",
                                        guestMousePosition.X, guestMousePosition.Y,
                                        MOUSE_BUTTON_LEFT,thisMask,
                                            1);

                // Press edge: released last poll and pressed now. The final argument is 1 for
                // press and 0 for release.
                SpiceGlue.SpiceButtonEvent(
                        guestMousePosition.X, guestMousePosition.Y,
                        MOUSE_BUTTON_LEFT,
                        thisMask, 1
                );
            }
            // Release edge, the mirror of the press test above.
            if (mouseStateCurrent.LeftButton == ButtonState.Released &&
                mouseStatePrevious.LeftButton == ButtonState.Pressed)
            {
                SpiceGlue.SpiceButtonEvent(
                        guestMousePosition.X, guestMousePosition.Y,
                        MOUSE_BUTTON_LEFT,
                        thisMask, 0
                );
            }

            // Middle button
            if (mouseStateCurrent.MiddleButton == ButtonState.Pressed &&
                mouseStatePrevious.MiddleButton == ButtonState.Released)
            {
                // The middle button follows the same edge logic as the left button, with id 2.
                SpiceGlue.SpiceButtonEvent(
                        guestMousePosition.X, guestMousePosition.Y,
                        MOUSE_BUTTON_MIDDLE,
                        thisMask, 1
                );
            }
            if (mouseStateCurrent.MiddleButton == ButtonState.Released &&
                mouseStatePrevious.MiddleButton == ButtonState.Pressed)
            {
                SpiceGlue.SpiceButtonEvent(
                        guestMousePosition.X, guestMousePosition.Y,
                        MOUSE_BUTTON_MIDDLE,
                        thisMask, 0
                );
            }
            // Right button
            if (mouseStateCurrent.RightButton == ButtonState.Pressed &&
                mouseStatePrevious.RightButton == ButtonState.Released)
            {
                // The right button uses id 3, while its mask bit is 4.
                SpiceGlue.SpiceButtonEvent(
                        guestMousePosition.X, guestMousePosition.Y,
                        MOUSE_BUTTON_RIGHT,
                        thisMask, 1
                );
            }

            if (mouseStateCurrent.RightButton == ButtonState.Released &&
                mouseStatePrevious.RightButton == ButtonState.Pressed)
            {
                SpiceGlue.SpiceButtonEvent(
                        guestMousePosition.X, guestMousePosition.Y,
                        MOUSE_BUTTON_RIGHT,
                        thisMask, 0
                );
            }


            // Update the mouse position
            mouseStatePrevious = mouseStateCurrent;
            // Stored only after all events are sent, so the next call compares against this poll's
            // position.
            guestMousePositionPrevious.X = guestMousePosition.X;
            guestMousePositionPrevious.Y = guestMousePosition.Y;
        }
    }
}
