using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace monoRensaRiaClient.Viewer
{
    /// <summary>
    /// Capture mouse input state and inject to spice client.
    /// Receives from XNA framework complete object state (all buttons and all relative displacements such as scroll wheel and arbitrary axis).
    /// The device driver (such as libXi for a tablet) inject only state change messages: position and button up/down.
    /// It is XNA aka monogame's fault framework.
    /// 
    /// I avoided complex logic and frameworks such as Spring.NET to keep the code simple.
    /// </summary>

    class MouseInputStateHandler
    {
        //Convention for mouse state message:
        const int MOUSE_BUTTON_LEFT = 1;
        /// <summary>
        /// Button numbers name which button changed in a button event, while the MASK constants
        /// below are bit flags for every button held at once; the two sets must not be swapped.
        /// </summary>
        const int MOUSE_BUTTON_MIDDLE = 2;
        const int MOUSE_BUTTON_RIGHT = 3;
        /// <summary>
        /// Wheel turns use their own numbers above the three real buttons.
        /// </summary>
        const int MOUSE_BUTTON_UP = 4;
        const int MOUSE_BUTTON_DOWN = 5;
        const int MOUSE_BUTTON_MASK_LEFT = 1;
        const int MOUSE_BUTTON_MASK_MIDDLE = 2;
        const int MOUSE_BUTTON_MASK_RIGHT = 4;


        /// <summary>
        /// Folds the three button states into one bit mask, for example left and right held gives 1
        /// | 4 = 5, and nothing held gives 0.
        /// </summary>
        short mouseStateToGlueMask(MouseState mouseState)
        {
            short buttonMask = 0; //Free all buttons to begin with.
            if (mouseState.LeftButton == ButtonState.Pressed)
            {
                buttonMask = (short)(buttonMask | MOUSE_BUTTON_MASK_LEFT);
            }
            if (mouseState.MiddleButton == ButtonState.Pressed)
            {
                buttonMask = (short)(buttonMask | MOUSE_BUTTON_MASK_MIDDLE);
            }
            if (mouseState.RightButton == ButtonState.Pressed)
            {
                buttonMask = (short)(buttonMask | MOUSE_BUTTON_MASK_RIGHT);
            }
            return buttonMask;
        }

        public void handle(MouseState mouseStateCurrent, Vector2 guestDisplayOffset, Vector2 scale)
        {
            

            // Window pixels are divided by the display scale and then shifted by the guest offset.
            // With scale 2, offset 10 and window X 300, the guest X is 150 - 10 = 140. Each part
            // is cut to an int before subtracting, so fractions are dropped.
            Point guestMousePositionCurrent = new Point((int)(mouseStateCurrent.X / scale.X) - (int)guestDisplayOffset.X, 
                                                        (int)(mouseStateCurrent.Y / scale.Y) - (int)guestDisplayOffset.Y);

            

            //Accommodate all buttons that may be still pressed now to keep them so but add the new state (up or down)
            short buttonMaskCurrent = mouseStateToGlueMask(mouseStateCurrent);

            // Comparing against the last position sent means that standing still sends no motion
            // at all, even while buttons are held.
            if (guestMousePositionCurrent.X != guestMousePositionPrevious.X
                || guestMousePositionCurrent.Y != guestMousePositionPrevious.Y)
            {
                //Only send events about actual change of position.
                SpiceGlue.SpiceMotionEvent(
                        guestMousePositionCurrent.X,
                        guestMousePositionCurrent.Y,
                        buttonMaskCurrent
                        );
            }

            if (mouseStateCurrent.ScrollWheelValue != mouseStatePrevious.ScrollWheelValue)
            {
                // A falling wheel value gives direction 1 and a rising one gives 0. Several
                // notches between updates still send one event.
                short direction = mouseStateCurrent.ScrollWheelValue < mouseStatePrevious.ScrollWheelValue ? (short)1 : (short)0;
                SpiceGlue.SpiceScrollEvent(buttonMaskCurrent, direction);
            }

            //These checks are not so precise as they may lose a click if it happens in an interval from last update to this update but dont worry..
            if (mouseStateCurrent.LeftButton == ButtonState.Pressed
                && mouseStatePrevious.LeftButton == ButtonState.Released)
            {
                // The log line lists button and mask with fixed text, so it does not show the mask
                // value actually sent.
                Program.log.DebugFormat("MouseLClick(x{0}, y:{1}, button: {2}, 0, 1)", guestMousePositionCurrent.X, guestMousePositionCurrent.Y, MOUSE_BUTTON_LEFT, buttonMaskCurrent, 1);
                //Někdy chce mouse state: 0x1, jindy 0x5, což je nejspíš driverům jedno
                SpiceGlue.SpiceButtonEvent(guestMousePositionCurrent.X, guestMousePositionCurrent.Y, MOUSE_BUTTON_LEFT, buttonMaskCurrent, 1);
            }
            // A press and a release that both land between two updates leave no state change, so
            // that click is never sent.
            if (mouseStateCurrent.LeftButton == ButtonState.Released
                && mouseStatePrevious.LeftButton == ButtonState.Pressed)
            {
                SpiceGlue.SpiceButtonEvent(guestMousePositionCurrent.X, guestMousePositionCurrent.Y, MOUSE_BUTTON_LEFT, buttonMaskCurrent, 0);
            }

            if (mouseStateCurrent.MiddleButton == ButtonState.Pressed
                && mouseStatePrevious.MiddleButton == ButtonState.Released)
            {
                SpiceGlue.SpiceButtonEvent(guestMousePositionCurrent.X, guestMousePositionCurrent.Y, MOUSE_BUTTON_MIDDLE, buttonMaskCurrent, 1);
            }
            if (mouseStateCurrent.MiddleButton == ButtonState.Released
                && mouseStatePrevious.MiddleButton == ButtonState.Pressed)
            {
                SpiceGlue.SpiceButtonEvent(guestMousePositionCurrent.X, guestMousePositionCurrent.Y, MOUSE_BUTTON_MIDDLE, buttonMaskCurrent, 0);
            }

            if (mouseStateCurrent.RightButton == ButtonState.Pressed
                && mouseStatePrevious.RightButton == ButtonState.Released)
            {
                SpiceGlue.SpiceButtonEvent(guestMousePositionCurrent.X, guestMousePositionCurrent.Y, MOUSE_BUTTON_RIGHT, buttonMaskCurrent, 1);
            }
            if (mouseStateCurrent.RightButton == ButtonState.Released
                && mouseStatePrevious.RightButton == ButtonState.Pressed)
            {
                SpiceGlue.SpiceButtonEvent(guestMousePositionCurrent.X, guestMousePositionCurrent.Y, MOUSE_BUTTON_RIGHT, buttonMaskCurrent, 0);
            }

            // Every event in this call compares against these values, so they may be updated only
            // after all events have been sent.
            mouseStatePrevious = mouseStateCurrent;
            guestMousePositionPrevious.X = guestMousePositionCurrent.X;
            guestMousePositionPrevious.Y = guestMousePositionCurrent.Y;
        }

        //Remember state between messages received.
        //These members could be in another class between others that we might want to remember - keep them here for now.
        Vector2 guestMousePositionPrevious = new Vector2();
        /// <summary>
        /// A default MouseState has no buttons pressed, so a button already held on the first call
        /// counts as a fresh press.
        /// </summary>
        MouseState mouseStatePrevious = new MouseState();
       
    }
}
