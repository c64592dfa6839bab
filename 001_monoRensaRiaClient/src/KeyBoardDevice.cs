namespace monoRensaRiaClient
{
    /// <summary>
    /// Static helper that sends fixed scancode sequences to the guest. The arrays below are shared
    /// and readonly only as references, so their contents must not be changed by callers.
    /// </summary>
    static class KeyBoardDevice
    {
        /// <summary>
        /// Sends a key presses to the guest system
        /// </summary>
        /// <param name="hwcodes">
        /// The hardware keyboard scancodes that should be sent
        /// </param>
        public static void sendKeyPresses(int[] hwcodes)
        {
            // Every key goes down in array order before any is released, so modifiers listed first
            // are held while the later key is pressed. An empty array sends nothing.
            for (int i = 0; i < hwcodes.Length; i++)
            {
                SpiceGlue.SpiceKeyEvent(1, hwcodes[i]);
            }

            // Releases go in the same order as the presses, not reversed.
            for (int i = 0; i < hwcodes.Length; i++)
            {
                SpiceGlue.SpiceKeyEvent(0, hwcodes[i]);
            }
        }

        public static readonly int[] CTRL_ALT_DEL = { 29, 56, 339 };

        public static readonly int[] CTRL_ALT_BACK = { 29, 56, 14 };

        public static readonly int[] CTRL_ALT_F1 = { 29, 56, 59 };

        public static readonly int[] CTRL_ALT_F2 = { 29, 56, 60 };

        public static readonly int[] CTRL_ALT_F3 = { 29, 56, 61 };

        public static readonly int[] CTRL_ALT_F4 = { 29, 56, 62 };

        public static readonly int[] CTRL_ALT_F5 = { 29, 56, 63 };

        public static readonly int[] CTRL_ALT_F6 = { 29, 56, 64 };

        public static readonly int[] CTRL_ALT_F7 = { 29, 56, 65 };

        public static readonly int[] CTRL_ALT_F8 = { 29, 56, 66 };

        public static readonly int[] CTRL_ALT_F9 = { 29, 56, 67 };

        public static readonly int[] CTRL_ALT_F10 = { 29, 56, 68 };

        public static readonly int[] CTRL_ALT_F11 = { 29, 56, 87 };

        public static readonly int[] CTRL_ALT_F12 = { 29, 56, 88 };

        /// <summary>
        /// Indexed from zero, so entry n holds the combination for F(n+1). The order must match the
        /// F-key numbering.
        /// </summary>
        public static readonly int[][] CTRL_ALT_F = {
            CTRL_ALT_F1, CTRL_ALT_F2, CTRL_ALT_F3, CTRL_ALT_F4,
            CTRL_ALT_F5, CTRL_ALT_F6, CTRL_ALT_F7, CTRL_ALT_F8,
            CTRL_ALT_F9, CTRL_ALT_F10, CTRL_ALT_F11, CTRL_ALT_F12
        };

        public static readonly int[] PRINT_SCR = { 311 };

        public static readonly int[] ESC = { 1 };

        public static readonly int[] Q = { 16 };
        public static readonly int[] TAB = { 15 };

        // VK_F11
        /// <summary>
        /// The hwcode for the F11 key used to toggle full-screen mode
        /// </summary>
        public static readonly int[] F11 = { 87 };

        // VK_F12
        /// <summary>
        /// The hwcode for the F12 key used to toggle the guest cursor capture
        /// mode
        /// </summary>
        public static readonly int[] F12 = { 88 };
    }
}
