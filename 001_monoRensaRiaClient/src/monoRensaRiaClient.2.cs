/*
 * Declares four enums in the client's root namespace: a two-way status result, an authentication
 * kind, a desktop-selection status and the mode the program runs in.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using monoRensaRiaClient.Screens;
using Newtonsoft.Json;
using System.Timers;
using monoRensaRiaClient.gui;
using System.Collections.Concurrent;

namespace monoRensaRiaClient
{
    public enum statusType
    {
        OK,
        Error
    }
    public enum authenticationType
    {
        none,
        active_directory
    }
    public enum desktopsStatusType
    {
        SelectDesktop,
        Error
    }
    public enum ProgramModeType
    {
        spiceClient,
        rensaRiaClient,
        config
    }
}
