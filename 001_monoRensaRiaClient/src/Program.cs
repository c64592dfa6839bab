/*
 * Parses the macOS client's command line, checks option combinations and sets logging before
 * starting the AppKit application. Main first sets the GStreamer plugin path and log folder
 * environment variables and gets the logger. It then parses options with Mono.Options into locals
 * whose defaults ("-1", "0", "") mark options that were not given. Parse errors and a clash
 * between manager credentials and direct connection options exit at once; the remaining problems
 * are collected in one StringBuilder, logged through ShowMessage, and end Main. Otherwise the
 * values are copied into Global and the inactivity settings, and the main nib is loaded and run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using AppKit;
using Foundation;
using Mono.Options;
using System.Text;
using System.Resources;
using System.Runtime.ExceptionServices;
using log4net;
using System.Globalization;
using monoRensaRiaClient.Screens;
using monoRensaRiaClient.Viewer;
using R = monoRensaRiaClient.Resources;

namespace monoRensaRiaClient
{
    /// <summary>
    /// Holds the entry point and its helpers; all state is static, and the shared logger is set up
    /// inside Main.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Stays null until Main assigns it after the environment variables are set, so code that
        /// can run earlier must check it first.
        /// </summary>
        public static ILog log;

        /// <summary>
        /// Usage and error text goes only to the log, at warn level, not to a dialog or the
        /// console. Before setLog4NetLoggingLevel runs, whether it appears depends on the
        /// configured log4net threshold.
        /// </summary>
        private static void ShowMessage(StringBuilder s)
        {
            log.WarnFormat("Message: {0}", s.ToString());
        }

        /**
         * This method is called from the BugSplat library to allow us
         * to catch any exceptions that otherwise are captured by BugSplat.
         */
        public static void OnBugSplatEvent(Exception e)
        {
            // This callback can arrive before Main has created the logger, so a null check guards
            // it.
            if (log != null)
            {
                log.Error("Bugsplat captured exception that follows: ", e);
            }
        }

        // Main entry point for rensaRia client
        [STAThread]
        [HandleProcessCorruptedStateExceptions]
        static void Main(string[] args)
        {
            try
            {
                // An existing value is extended rather than replaced; for example "/opt/plugins"
                // becomes "/opt/plugins:gstreamer-1.0". When the variable is unset, only the
                // relative folder "gstreamer-1.0" is used.
                var gstreamerPluginPath = Environment.GetEnvironmentVariable("GST_PLUGIN_PATH_1_0");
                if (!string.IsNullOrEmpty(gstreamerPluginPath))
                {
                    gstreamerPluginPath += ":gstreamer-1.0";
                }
                else
                {
                    gstreamerPluginPath = "gstreamer-1.0";
                }
                Environment.SetEnvironmentVariable("GST_PLUGIN_PATH_1_0", gstreamerPluginPath);
            
                // Resolve log folder for OS-X
                var logFolder = Environment.GetEnvironmentVariable("HOME") + "/Library/Logs/";
                // The folder is created and its path exported before the first log4net call at the
                // next step.
                System.IO.Directory.CreateDirectory(logFolder);
                Environment.SetEnvironmentVariable("RENSARIACLIENT_LOGDIR", logFolder);

                log = LogManager.GetLogger(typeof(Program));
                // Logged at warn level so the startup line appears even when the threshold is
                // later set to WARN.
                log.WarnFormat("rensaRiaClient v{0} is starting", Global.GetProgramVersion());

                // Method variables are declared here to avoid Unverifiable code errors.
                StringBuilder UsageMessage = new StringBuilder();

                // The string values below are sentinels: "-1" for ports and "" for host and
                // password mean "not given", and later checks compare against exactly these
                // strings.
                bool show_help = false;
                String host = "";
                String port = "-1";           // Port 0 is invalid for a VDI ...
                String sport = "-1";
                String ws = "-1";
                String password = "";
                String streaming = null; // Currently not used.
                String camera = null;
                // This value is never set by an option and is passed unchanged to
                // SpiceConnectionParameters.
                int tlsPort = 1;
                int verbositiyLevel = 2;     // Sets how much info will be output:  4 = lots - 0 = nothing 
                bool isFullscreen = false,  
                     isEnabledFMPGUI = true, 
                     isEnabledClipboardToGuest = true, 
                     isEnabledClipboardToClient = true, 
                     isEnabledUSBGUI = true,
                     isEnabledPowerEventsGUI = true,
                     ignoreUnknowParameters = false,
                     showFPS = false;
                bool openConfigureScreen = false;
                String windowTitle = null;

                String flexUser = "";
                String flexPassword = "";
                String flexManager = "";
                // The manager port stays at its default of 443 unless -P supplies a value that
                // parses as uint.
                String flexManagerPortStr = "-1";       // Port of server to contact to fetch Instant Virtual Desktop 
                uint flexManagerPort = 443;
                bool flexWebSocket = false;

                // "0" both means "no idle limit" and skips parsing, so maxIdleTime stays 0 unless
                // -I gives another value.
                string maxIdleTimeStr = "0";           // Number of seconds of inactivity that will cause a vdi-viewer to disconnect
                uint maxIdleTime = 0;

                // The idle warning defaults are 10 seconds faded and 20 seconds fully shown; they
                // are used whenever the options are absent or given an empty value.
                string ShowIdleMessageFadedSecondsStr = "10";
                uint ShowIdleMessageFadedSeconds = 10;

                string ShowIdleMessageFullySecondsStr = "20";
                uint ShowIdleMessageFullySeconds = 20;

                bool flexClientMode = false;

                // Names ending in "=" need a value. Flag options get a non-null value when present
                // and null when written with a trailing minus (such as "-f-"), so the "v != null"
                // tests leave the default in that case. The -v option is converted to int by
                // Mono.Options itself.
                var p = new OptionSet () {
                    { "U|flexUser=",
                            R.Strings.param_flexUser,
                        v => flexUser = v
                            },
                    { "W|flexPassword=",
                            R.Strings.param_flexPassword,
                        v => flexPassword = v },
                    { "H|flexManager=",
                            R.Strings.param_flexManager,
                        v => flexManager = v },
                    { "P|flexManagerPort=",
                            R.Strings.param_flexManagerPort,
                        v => flexManagerPortStr = v },
                    { "S|flexWebSocket",
                            R.Strings.param_flexWebSocket,
                        v => {if (v != null) flexWebSocket = true; } },
                    { "h|host=",
                            R.Strings.param_host,
                        v => host = v },
                    { "p|port=",
                            R.Strings.param_port,
                        v => port = v },
                    { "x|websocket-port=",
                            R.Strings.param_websocket_port,
                        v => ws = v },
                    { "w|password=",
                            R.Strings.param_password,
                        v => password = v },
                    { "f|full-screen",
                           R.Strings.param_full_screen,
                        v => { if (v != null) isFullscreen = true; } },
                    { "s|show-fps",
                           R.Strings.param_show_fps,
                        v => { if (v != null) showFPS = true; } },
                    { "v|verbose=",
                           R.Strings.param_verbose,
                        (int v) => verbositiyLevel = v },
                    { "c|configure",
                           R.Strings.param_configure,
                        v => { if (v != null) openConfigureScreen = true; } },
                    { "t|title=",
                           R.Strings.param_title,
                        v => windowTitle = v },
                    { "R",
                            R.Strings.param_disable_FMP,
                        v => { if (v != null) isEnabledFMPGUI = false; } },
                    { "disableClipboardToGuest",
                            R.Strings.param_disable_ClipboardToGuest,
                        v => { if (v != null) isEnabledClipboardToGuest = false; } },
                    { "disableClipboardToClient",
                            R.Strings.param_disable_ClipboardToGuest,
                        v => { if (v != null) isEnabledClipboardToClient = false; } },
                    { "dP",
                            R.Strings.param_disable_PowerEvents,
                        v => { if (v != null) isEnabledPowerEventsGUI = false; } },
                    { "I|maxIdleSeconds=",
                            R.Strings.param_maxIdleSeconds,
                        v => maxIdleTimeStr = v },
                    { "ShowIdleMessageFadedSeconds=",
                            R.Strings.param_ShowIdleMessageFadedSeconds,
                        v => ShowIdleMessageFadedSecondsStr = v },
                    { "ShowIdleMessageFullySeconds=",
                            R.Strings.param_ShowIdleMessageFullySeconds,
                        v => ShowIdleMessageFullySecondsStr = v },
                    { "i|ignore-unknown-param",
                            R.Strings.param_ignore_unknown_param,
                        v => { if (v != null) ignoreUnknowParameters = true; } },
                    { "?|help", 
                            R.Strings.param_help, 
                        v => show_help = v != null },
                };

                // Logged because the help and error texts below come from localized resources
                // chosen by this culture.
                log.InfoFormat("The current UI culture: {0}", CultureInfo.CurrentUICulture.Name);
                #region 
                List<string> argsWOPSN = new List<string>();
                //sanitizing the CLI for OS-X cuz it ""helps"" ...
                foreach (var arg in args)
                {
                    // The macOS launcher can add a process serial number argument such as
                    // -psn_0_12345 when the app is opened from the Finder, and Mono.Options would
                    // report it as unknown. Only an argument that starts with it is dropped.
                    if (!arg.StartsWith("-psn_"))
                    {
                        argsWOPSN.Add(arg);
                    }
                }
                // The filtered array is also what NSApplication.Main receives later.
                args = argsWOPSN.ToArray();

                List<string> extra;
                try
                {
                    // Parse returns the arguments it did not recognize. It throws OptionException
                    // when a value is missing or when -v is not an integer, and that ends the
                    // program after the usage text is logged.
                    extra = p.Parse(args);
                }
                catch (OptionException ex)
                {
                    UsageMessage.AppendFormat("{0}: \n", AppDomain.CurrentDomain.FriendlyName);
                    UsageMessage.Append(ex.Message + "\n");
                    UsageMessage.AppendFormat(R.Strings.help_Try_help,
                                                        AppDomain.CurrentDomain.FriendlyName);
                    ShowMessage(UsageMessage);
                    return;
                }

                // Process host, port, (s)pice port (up to round 2.46)
                // Process flexUser, flexPassword, flexManager (from round 2.46)
                // Here we assure that parameter combining is properly checked. First we check possible suspicious agregation of parameters  
                if (flexUser != "" | flexPassword != "")
                    if (host != "" | port != "-1" | sport != "-1" | ws != "-1" | password != "")
                    {
                        // Reached when a manager user or password is combined with any direct
                        // connection value, for example "-U alice -h host". The program exits
                        // before help or any other check is looked at.
                        UsageMessage.AppendFormat(R.Strings.help_incompatible_params,
                            AppDomain.CurrentDomain.FriendlyName);
                        ShowMessage(UsageMessage);
                        return;
                    }
                // Now we verify no internal client parameter is provided and flexClientMode mode is entered. 
                // Any way if the parameter --help is provided we show help and quit.  
                if (host == "" & port == "-1" & sport == "-1" & ws == "-1" & password == "" & show_help == false)
                    flexClientMode = true;
                // In case the help is requested, just show help and run
                if (show_help)
                {
                    // Help is tested only after the combination check, so "--help" with
                    // conflicting options still reports the conflict. It is tested before unknown
                    // options, so "--help --foo" shows help and exits.
                    AppendHelp(p, UsageMessage);
                    ShowMessage(UsageMessage);
                    return;
                }
                // From here on, we only patch missing config in these cases <--- [ / ]
                bool exitWithArgumentError = false;
                
                // Unknown arguments are either logged and ignored under -i, or added to the error
                // text without stopping the other checks.
                if (extra.Count > 0)
                {
                    if (ignoreUnknowParameters)
                    {
                        StringBuilder logString = new StringBuilder();
                        logString.Append("Unrecognized parameters found:");
                        extra.ForEach(extraParam => {logString.Append(" " + extraParam); });
                        logString.Append(". ignore-unknown-param used, so ignoring.");
                        log.WarnFormat(logString.ToString());
                    }
                    else
                    {
                        UsageMessage.Append(R.Strings.help_unrecognized + "\n");
                        extra.ForEach(extraParam => {UsageMessage.Append(extraParam + "\n"); });
                        UsageMessage.AppendFormat(R.Strings.help_Try_help,
                                                            AppDomain.CurrentDomain.FriendlyName);
                        exitWithArgumentError = true;
                    }
                }

                // Continue to check unproper config in flexClient method mode
                // Finally if no user has decided to run flexClient mode, then no internal client parameters provided and no user|password provided we decide to add all usual 
                // parametes to the call and therefore we alter the command line for them.

                if (host == "" & !flexClientMode)
                { 
                    // Manager mode is chosen only when no host, port, password, or websocket port
                    // was given and help was not asked for. So "-w secret" alone leaves that mode
                    // off and then fails both this host check and the port check below.
                    UsageMessage.Append(R.Strings.help_spice_server_unspecified + "\n");
                    exitWithArgumentError = true;
                }

                if (port == "-1" & !flexClientMode)
                {
                    UsageMessage.Append(R.Strings.help_spice_port_unspecified + "\n");
                    exitWithArgumentError = true;

                }

                // Final checking about misc. params handling
                if (openConfigureScreen & !flexClientMode)
                {
                    // -c is accepted only in manager mode, so combining it with any direct
                    // connection option is reported as an error.
                    UsageMessage.Append(R.Strings.help_configure_incompatible + "\n");
                    exitWithArgumentError = true;

                }


                // Force Port recoveries for flexManagerPort if any was provided, example: parameter -P 5556
                if (flexManagerPortStr != "-1")
                {
                    try
                    {
                        // Any parse failure is caught here: "abc" throws FormatException and "-5"
                        // or "70000000000" throws OverflowException. Both add the invalid-port
                        // text and set the exit flag.
                        flexManagerPort = uint.Parse(flexManagerPortStr);
                    }
                    catch (Exception)
                    {
                        UsageMessage.AppendFormat(R.Strings.help_invalid_port + "\n", flexManagerPortStr);
                        exitWithArgumentError = true;
                    }
                }

                if (maxIdleTimeStr != "0")
                {
                    try
                    {
                        // Parsed only when the text differs from "0"; a value such as "00" is
                        // parsed and also yields 0.
                        maxIdleTime = uint.Parse(maxIdleTimeStr);
                    }
                    catch (Exception)
                    {
                        UsageMessage.AppendFormat(R.Strings.help_invalid_maxIdle + "\n", maxIdleTimeStr);
                        exitWithArgumentError = true;
                    }
                }

                if (ShowIdleMessageFadedSecondsStr != "")
                {
                    try
                    {
                        // An empty value skips parsing, so the 10-second default stays in place
                        // instead of being reported as invalid.
                        ShowIdleMessageFadedSeconds = uint.Parse(ShowIdleMessageFadedSecondsStr);
                    }
                    catch (Exception)
                    {
                        UsageMessage.AppendFormat(R.Strings.help_invalid_idleFaded + "\n", ShowIdleMessageFadedSecondsStr);
                        exitWithArgumentError = true;
                    }
                }

                if (ShowIdleMessageFullySecondsStr != "")
                {
                    try
                    {
                        ShowIdleMessageFullySeconds = uint.Parse(ShowIdleMessageFullySecondsStr);
                    }
                    catch (Exception)
                    {
                        UsageMessage.AppendFormat(R.Strings.help_invalid_idleFully + "\n", ShowIdleMessageFullySecondsStr);
                        exitWithArgumentError = true;
                    }
                }

                // Every problem found since parsing is reported together in one message before
                // exiting, rather than stopping at the first.
                if (exitWithArgumentError)
                {
                    UsageMessage.Append(R.Strings.help_Program_will_exit);
                    ShowMessage(UsageMessage);
                    return;
                }

                // Patch verbosityLevels  0- OFF 1-WARN 2-INFO 3-DEBUG 4-ALL
                if (verbositiyLevel < 0) verbositiyLevel = 0;
                // Out-of-range values are clamped, so "-v 9" behaves as 4 and "-v -3" as 0.
                if (verbositiyLevel > 4) verbositiyLevel = 4;

                setLog4NetLoggingLevel(verbositiyLevel);

                log.Debug("rensaRia Client starting");
                log.Debug("Gstreamer pluginDir set to " + gstreamerPluginPath);

                // The native glue gets the same clamped 0–4 value used for log4net.
                SpiceGlue.SpiceGlibGlue_InitializeLogging(verbositiyLevel);

                #endregion

                // Host and port values are handed over as the raw option strings, including the
                // "-1" sentinels when in manager mode; no numeric parsing happens here.
                SpiceConnectionParameters connectionConf = 
                    new SpiceConnectionParameters(host, port, sport, ws, password, camera, streaming, tlsPort);

                // Every flag starts enabled and is turned off only by its disable option. USB
                // redirection has no option here, so it always stays enabled.
                DesktopSecurityConfiguration desktopSecurityConfiguration = new DesktopSecurityConfiguration();
                desktopSecurityConfiguration.enable_usb_redir = isEnabledUSBGUI;
                desktopSecurityConfiguration.enable_copy_paste_h2g = isEnabledClipboardToGuest;
                desktopSecurityConfiguration.enable_copy_paste_g2h = isEnabledClipboardToClient;
                desktopSecurityConfiguration.enable_power_actions = isEnabledPowerEventsGUI;
                desktopSecurityConfiguration.enable_printing = isEnabledFMPGUI;
                desktopSecurityConfiguration.inactivity_timeout = maxIdleTime;

                // With no idle limit, InactivityController keeps its own maxIdleSeconds value
                // rather than being set to 0.
                if (maxIdleTime != 0)
                {
                    InactivityController.maxIdleSeconds = maxIdleTime;
                }
                // The warning period is the sum of both phases; with the defaults that is 20 + 10
                // = 30 seconds.
                InactivityController.WarningPeriod = ShowIdleMessageFullySeconds + ShowIdleMessageFadedSeconds;
                gui.NotificationController.setFadeInSecondsForShutdownNotification((int)ShowIdleMessageFadedSeconds);

                #region export parameters to Global Variables
                // All Global fields are assigned before NSApplication.Main starts the run loop, so
                // code reading them after the nib loads sees the parsed values.
                Global.secParams = desktopSecurityConfiguration;
                // Graphic Options
                Global.isFullscreen = isFullscreen;
                Global.showFPS = showFPS;
                // Connection options
                Global.conConfig = connectionConf;
                // Override and/or additional options
                Global.flexUser = flexUser;
                Global.flexPassword = flexPassword;
                Global.flexManager = flexManager;
                Global.flexManagerPort = flexManagerPort;
                Global.flexWebSocket = flexWebSocket;
                Global.maxIdleTime = maxIdleTime;
                Global.flexClientMode = flexClientMode;
                Global.openConfigureScreen = openConfigureScreen;

                //Window options
                Global.windowTitle = windowTitle;
                #endregion

                #region Launch XVM_Nib Window and run it
                // Init has to run before the nib is loaded or the application object is used.
                NSApplication.Init ();
                
                using (var pool = new NSAutoreleasePool ()) {
                    // Loads the MainMenu nib with the shared application as owner.
                    // NSApplication.Main then runs the event loop with the filtered arguments.
                    NSBundle.LoadNib ("MainMenu", NSApplication.SharedApplication);
                    NSApplication.Main(args);
                }
                #endregion
                // Reached only if the run loop returns control to Main.
                log.Debug("Exiting program.");
            }
            catch (Exception ex)
            {

                // Every exception reaching here is logged with its stack before being rethrown, so
                // the process still ends with the failure.
                log.Error("An exception was thrown. Stack Follows:", ex);
                PreserveStackTrace(ex);
                throw; // Rethrow exception to ensure the app exits.
            }
        }

        // PreserveStackTrace is a workaround to allow a method which does not directly throw an exception to also preserver the
        // original stack trace. The default C# exception handling wishes to no wrap and earlier exception; instead it 
        // lets the catcher process do this.
        private static void PreserveStackTrace(Exception exception)
        {
            // Calls the non-public Exception method InternalPreserveStackTrace through reflection
            // on the caught exception. This happens just before the bare throw in Main's catch
            // block.
            typeof(Exception).GetMethod("InternalPreserveStackTrace", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(exception, null);
        }

        private static void setLog4NetLoggingLevel(int verbositiyLevel)
        {
            // WARN is only a fallback for values outside 0–4, which the clamp in Main rules out.
            string levelToSet = "WARN";
            switch (verbositiyLevel)
            {
                // 0- OFF  1 - WARN 2 - INFO 3 - DEBUG 4 - ALL
                case 0:
                    levelToSet = "OFF";
                    break;
                case 1:
                    levelToSet = "WARN";
                    break;
                case 2:
                    levelToSet = "INFO";
                    break;
                // Levels 3 and 4 both select ALL, so there is no separate DEBUG-only setting.
                case 3:
                case 4:
                    levelToSet = "ALL";
                    break;
            }

            // Both the repository threshold and each existing logger's own level are set. Either
            // could otherwise filter messages at a different level.
            foreach (log4net.Repository.ILoggerRepository repository in LogManager.GetAllRepositories())
            {
                repository.Threshold = repository.LevelMap[levelToSet];
                // The cast requires each repository to be a log4net Hierarchy; any other
                // repository type would throw InvalidCastException here.
                log4net.Repository.Hierarchy.Hierarchy hier = (log4net.Repository.Hierarchy.Hierarchy)repository;
                foreach (log4net.Core.ILogger logger in hier.GetCurrentLoggers())
                {
                    ((log4net.Repository.Hierarchy.Logger)logger).Level = hier.LevelMap[levelToSet];
                }
            }
            // Setting the root of the default repository covers loggers created later. Those have
            // no level of their own and inherit it from the root.
            log4net.Repository.Hierarchy.Hierarchy h =
                (log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository();
            h.Root.Level = h.LevelMap[levelToSet];
        }

        /// <summary>
        /// Builds the help text from localized header strings, several of them formatted with the
        /// process's friendly name, followed by the option list.
        /// </summary>
        private static void AppendHelp(OptionSet p, StringBuilder consoleMessage) 
        {
            consoleMessage.Append("\n" + R.Strings.help_header1 + "\n");
            consoleMessage.AppendFormat(R.Strings.help_header2, AppDomain.CurrentDomain.FriendlyName);
            consoleMessage.AppendFormat(" " + R.Strings.help_header3 + "\n", AppDomain.CurrentDomain.FriendlyName);
            consoleMessage.AppendFormat(" " + R.Strings.help_header4 + "\n",
                                        AppDomain.CurrentDomain.FriendlyName);
            consoleMessage.Append("\n" + R.Strings.help_header5 + "\n");
            consoleMessage.Append(R.Strings.help_header6 + "\n");
            consoleMessage.Append(R.Strings.help_header7);

            consoleMessage.Append("\n\n");
            consoleMessage.Append(R.Strings.help_header8 + "\n");
            System.IO.StringWriter sw = new System.IO.StringWriter();
            // Mono.Options writes one entry per option with its description from the resource
            // strings. The StringWriter collects it so it can be appended to the same message.
            p.WriteOptionDescriptions(sw);
            consoleMessage.Append(sw.ToString());
        }
    }
}
