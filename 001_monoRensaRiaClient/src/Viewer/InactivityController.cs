using System;
using System.Linq;
using monoRensaRiaClient.Screens;
using Microsoft.Xna.Framework;
using monoRensaRiaClient.Resources;

namespace monoRensaRiaClient.Viewer
{
    //Static: only one instance since there is only one viewer because of native code.
    static class InactivityController
    {
        /// <summary>
        /// Set from input handlers and cleared in Update, so any activity between two frames counts
        /// once.
        /// </summary>
        static bool userActivity = false;
        static ViewerScreen theScreen;
        static TimeSpan lastActivityTime;
        /// <summary>
        /// Zero turns the check off, and it is set back to zero once the limit is hit so the check
        /// fires only once.
        /// </summary>
        public static uint maxIdleSeconds = 0;
        public static uint WarningPeriod = 30; // Show notification X seconds before session shutdown
        static bool showingNotification = false;


        /// <summary>
        /// Stimulated, when any input device interrupt received - mouse or keyboard.
        /// </summary>
        public static void receiveEvent()
        {
            //Defining activity only with mouse and keyboard, not seamless coordinates.
            userActivity = true; 
        }

        public static void start(ViewerScreen screen, GameTime now)
        {
            theScreen = screen;
            lastActivityTime = now.TotalGameTime;
            Program.log.Debug("IC: starting.");
        }
        
        


        /// <summary>
        /// Does nothing until start has set the screen, unless maxIdleSeconds stays 0.
        /// </summary>
        public static void Update(GameTime now, out bool inactivityDetected)
        {
            inactivityDetected = false;
            if (maxIdleSeconds == 0)
            {
                return;
            }

            if (userActivity)
            {
                lastActivityTime = now.TotalGameTime;
                userActivity = false;
                if (showingNotification)
                {
                    // The notification must be hidden because of renewed user activity
                    theScreen.notificationController.SetShutdownNotification(null);
                    showingNotification = false;
                }
            }
            else // Count the intervals from now - lastactivity
            {
                double elapsedSeconds = now.TotalGameTime.Subtract(lastActivityTime).TotalSeconds;
                // The seconds are cut to an int, for example 300 - 280.6 = 19.4 gives 19, so the
                // warning shows whole seconds.
                int remainingSeconds = (int)(maxIdleSeconds - elapsedSeconds);
                // The notification text is set again on every idle frame so the countdown keeps
                // updating.
                if (remainingSeconds < WarningPeriod)
                {
                    // Create notification text with corresponding remaining time
                    theScreen.notificationController.SetShutdownNotification(string.Format(Strings.notif_connection_close_inactivity, remainingSeconds));
                    showingNotification = true;
                }
                // Closing waits until the count is below zero, so the session stays open about one
                // second past the limit.
                if(remainingSeconds < 0)
                {
                    //Session should close now
                    maxIdleSeconds = 0;
                    Program.log.Warn("User inactivity threshold reached.");
                    inactivityDetected = true;
                }
            }
        }
    }
}
