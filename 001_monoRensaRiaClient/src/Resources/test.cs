#pragma warning disable 1591

namespace monoRensaRiaClient.Resources {
    /// <summary>
    /// Spanish counterpart of Strings. Each property looks up the key of the same name in the
    /// "monoRensaRiaClient.Resources.Strings.es" resource. Strings also has msg_confirm_shutdown
    /// and this class does not, so the two key lists are not the same.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Strings_es {
        
        /// <summary>
        /// Cache for the manager built by the ResourceManager getter. It stays null until the first
        /// property read in this class, and nothing in the class resets it afterwards, so one
        /// instance then serves every later read for the life of the process.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;
        
        /// <summary>
        /// Culture passed to every GetString call in this class. It starts null, and
        /// ResourceManager treats a null culture as the calling thread's CurrentUICulture at the
        /// moment of each call. Until something assigns Culture, two threads with different UI
        /// cultures can get different text from the same property.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        /// <summary>
        /// The constructor has no body and every member is static, so an instance gives access to
        /// nothing the type name does not already reach. The attribute only quiets an analyzer rule
        /// about code nobody calls.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Strings_es() {
        }
        
        /// <summary>
        /// EditorBrowsable(Advanced) only hides the member from some editor completion lists; it
        /// places no limit on callers inside the assembly.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                // The first read finds resourceMan null and builds the manager; every later read
                // skips the branch and returns the cached object. For example, the first access to
                // Strings_es.Password runs this branch, and a second access to Strings_es.User
                // reuses the same manager.
                if (object.ReferenceEquals(resourceMan, null)) {
                    // The base name ends in ".es", so this manager reads the resource of exactly
                    // that name from this class's assembly. It is a different manager from the one
                    // in Strings, which reads the base name without ".es".
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("monoRensaRiaClient.Resources.Strings.es", typeof(Strings_es).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                // The new value applies to every property read after this point, but only in
                // Strings_es; Strings keeps its own field. Assigning null sends lookups back to
                // the thread's current UI culture.
                resourceCulture = value;
            }
        }

        /// <summary>
        /// Every string property here follows one pattern: the literal passed to GetString is the
        /// property's own name. Renaming one side without the other breaks the match, and since
        /// ResourceManager compares keys case-sensitively by default, "Password" and "password"
        /// would be different keys.
        /// </summary>
        internal static string Password {
            get {
                // If the key is missing for the chosen culture, ResourceManager falls back through
                // the parent cultures to the neutral resource. If no level has the key, GetString
                // returns null, so a caller gets null instead of an exception. If the neutral
                // resource under this base name cannot be found at all,
                // MissingManifestResourceException is thrown.
                return ResourceManager.GetString("Password", resourceCulture);
            }
        }
        
        internal static string User {
            get {
                return ResourceManager.GetString("User", resourceCulture);
            }
        }
        
        /// <summary>
        /// Both the property and its key start in lowercase here, unlike most of their neighbours.
        /// The literal has to stay lowercase to keep finding its entry.
        /// </summary>
        internal static string connect {
            get {
                return ResourceManager.GetString("connect", resourceCulture);
            }
        }
        
        /// <summary>
        /// Each read does a full lookup and caches nothing. Changing Culture between two reads of
        /// the same property can therefore return different text.
        /// </summary>
        internal static string Full_screen {
            get {
                return ResourceManager.GetString("Full_screen", resourceCulture);
            }
        }
        
        internal static string version {
            get {
                return ResourceManager.GetString("version", resourceCulture);
            }
        }
        
        internal static string Error {
            get {
                return ResourceManager.GetString("Error", resourceCulture);
            }
        }
        
        internal static string Error_connecting_server {
            get {
                return ResourceManager.GetString("Error_connecting_server", resourceCulture);
            }
        }
        
        internal static string Connecting_server {
            get {
                return ResourceManager.GetString("Connecting_server", resourceCulture);
            }
        }
        
        internal static string ID {
            get {
                return ResourceManager.GetString("ID", resourceCulture);
            }
        }
        
        /// <summary>
        /// Name_or_IP, Port and Proxy_name are plain label lookups. No property validates or
        /// combines values; it only returns the stored text.
        /// </summary>
        internal static string Name_or_IP {
            get {
                return ResourceManager.GetString("Name_or_IP", resourceCulture);
            }
        }
        
        internal static string Port {
            get {
                return ResourceManager.GetString("Port", resourceCulture);
            }
        }
        
        internal static string Proxy_name {
            get {
                return ResourceManager.GetString("Proxy_name", resourceCulture);
            }
        }
        
        /// <summary>
        /// Server is declared after Proxy_name here but before Name_or_IP in Strings. Declaration
        /// order has no effect, because each property resolves its own key string on its own.
        /// </summary>
        internal static string Server {
            get {
                return ResourceManager.GetString("Server", resourceCulture);
            }
        }
        
        internal static string proxy_user {
            get {
                return ResourceManager.GetString("proxy_user", resourceCulture);
            }
        }
        
        internal static string proxy_password {
            get {
                return ResourceManager.GetString("proxy_password", resourceCulture);
            }
        }
        
        /// <summary>
        /// The err_ prefix is part of the key text, not a category the code looks at. A key in the
        /// resource without the prefix would not be found by this property.
        /// </summary>
        internal static string err_Server_name {
            get {
                return ResourceManager.GetString("err_Server_name", resourceCulture);
            }
        }
        
        internal static string err_Port_value {
            get {
                return ResourceManager.GetString("err_Port_value", resourceCulture);
            }
        }
        
        internal static string err_Proxy_name {
            get {
                return ResourceManager.GetString("err_Proxy_name", resourceCulture);
            }
        }
        
        internal static string err_Proxy_port {
            get {
                return ResourceManager.GetString("err_Proxy_port", resourceCulture);
            }
        }
        
        internal static string WebSockets {
            get {
                return ResourceManager.GetString("WebSockets", resourceCulture);
            }
        }
        
        internal static string msg_connecting_desktop {
            get {
                return ResourceManager.GetString("msg_connecting_desktop", resourceCulture);
            }
        }
        
        internal static string msg_Requesting_desktop_list {
            get {
                return ResourceManager.GetString("msg_Requesting_desktop_list", resourceCulture);
            }
        }
        
        /// <summary>
        /// msg_config_save_disabled is declared earlier here than in Strings, where it follows
        /// WebProxy. Lookups are by key, so matching entries between the two classes is done by
        /// name, not position.
        /// </summary>
        internal static string msg_config_save_disabled {
            get {
                return ResourceManager.GetString("msg_config_save_disabled", resourceCulture);
            }
        }
        
        internal static string err_requesting_manager {
            get {
                return ResourceManager.GetString("err_requesting_manager", resourceCulture);
            }
        }
        
        internal static string WebProxy {
            get {
                return ResourceManager.GetString("WebProxy", resourceCulture);
            }
        }
        
        internal static string err_requesting_desktop_list_unauth {
            get {
                return ResourceManager.GetString("err_requesting_desktop_list_unauth", resourceCulture);
            }
        }
        
        internal static string msg_connecting_server {
            get {
                return ResourceManager.GetString("msg_connecting_server", resourceCulture);
            }
        }
        
        internal static string msg_getting_desktop_data {
            get {
                return ResourceManager.GetString("msg_getting_desktop_data", resourceCulture);
            }
        }
        
        /// <summary>
        /// err_unknown_desktop_protocol returns the stored text unchanged. No property in either
        /// class formats, trims or substitutes anything in its result.
        /// </summary>
        internal static string err_unknown_desktop_protocol {
            get {
                return ResourceManager.GetString("err_unknown_desktop_protocol", resourceCulture);
            }
        }
        
        internal static string ChooseDesktop {
            get {
                return ResourceManager.GetString("ChooseDesktop", resourceCulture);
            }
        }
        
        internal static string err_Zero_desktops_terminal {
            get {
                return ResourceManager.GetString("err_Zero_desktops_terminal", resourceCulture);
            }
        }
        
        internal static string msg_contact_admin {
            get {
                return ResourceManager.GetString("msg_contact_admin", resourceCulture);
            }
        }
        
        internal static string err_Program_closed_inactivity {
            get {
                return ResourceManager.GetString("err_Program_closed_inactivity", resourceCulture);
            }
        }
        
        internal static string err_Connection_lost {
            get {
                return ResourceManager.GetString("err_Connection_lost", resourceCulture);
            }
        }
        
        /// <summary>
        /// Prefixes such as notif_, uihelp_, msg_ and help_ appear only inside the key literals; no
        /// code here filters or groups properties by prefix.
        /// </summary>
        internal static string notif_shiftF9_show_menu {
            get {
                return ResourceManager.GetString("notif_shiftF9_show_menu", resourceCulture);
            }
        }

        internal static string uihelp_return_to_desktop {
            get {
                return ResourceManager.GetString("uihelp_return_to_desktop", resourceCulture);
            }
        }
        
        /// <summary>
        /// uihelp_ShiftF8, uihelp_ShiftF9 and uihelp_ShiftF10 are three separate keys. No code here
        /// builds a key from a number, so each variant needs its own property and resource entry.
        /// </summary>
        internal static string uihelp_ShiftF8 {
            get {
                return ResourceManager.GetString("uihelp_ShiftF8", resourceCulture);
            }
        }
        
        internal static string uihelp_ShiftF9 {
            get {
                return ResourceManager.GetString("uihelp_ShiftF9", resourceCulture);
            }
        }
        
        internal static string uihelp_ShiftF10 {
            get {
                return ResourceManager.GetString("uihelp_ShiftF10", resourceCulture);
            }
        }
        
        internal static string msg_No_printer {
            get {
                return ResourceManager.GetString("msg_No_printer", resourceCulture);
            }
        }
        
        internal static string msg_No_USB_Device {
            get {
                return ResourceManager.GetString("msg_No_USB_Device", resourceCulture);
            }
        }
        
        internal static string uihelp_KeyPresses {
            get {
                return ResourceManager.GetString("uihelp_KeyPresses", resourceCulture);
            }
        }
        
        internal static string notif_connection_close_inactivity {
            get {
                return ResourceManager.GetString("notif_connection_close_inactivity", resourceCulture);
            }
        }
        
        internal static string err_NO_connection_to_file_upload_service {
            get {
                return ResourceManager.GetString("err_NO_connection_to_file_upload_service", resourceCulture);
            }
        }
        
        internal static string msg_FMP_is_disabled {
            get {
                return ResourceManager.GetString("msg_FMP_is_disabled", resourceCulture);
            }
        }
        
        /// <summary>
        /// msg_desktop_is_booting, like every property, returns null rather than throwing when
        /// neither the chosen culture nor the neutral .es resource has the key.
        /// </summary>
        internal static string msg_desktop_is_booting {
            get {
                return ResourceManager.GetString("msg_desktop_is_booting", resourceCulture);
            }
        }
        
        internal static string err_enter_valid_config {
            get {
                return ResourceManager.GetString("err_enter_valid_config", resourceCulture);
            }
        }
        
        internal static string help_configure_incompatible {
            get {
                return ResourceManager.GetString("help_configure_incompatible", resourceCulture);
            }
        }
        
        /// <summary>
        /// help_header1 through help_header7 sit together here, while help_header8 appears further
        /// down after param_disable_USB. Each is reached only by its own property; a ninth header
        /// would need a new property and a new key.
        /// </summary>
        internal static string help_header1 {
            get {
                return ResourceManager.GetString("help_header1", resourceCulture);
            }
        }
        
        internal static string help_header2 {
            get {
                return ResourceManager.GetString("help_header2", resourceCulture);
            }
        }
        
        internal static string help_header3 {
            get {
                return ResourceManager.GetString("help_header3", resourceCulture);
            }
        }
        
        internal static string help_header4 {
            get {
                return ResourceManager.GetString("help_header4", resourceCulture);
            }
        }
        
        internal static string help_header5 {
            get {
                return ResourceManager.GetString("help_header5", resourceCulture);
            }
        }
        
        internal static string help_header6 {
            get {
                return ResourceManager.GetString("help_header6", resourceCulture);
            }
        }
        
        internal static string help_header7 {
            get {
                return ResourceManager.GetString("help_header7", resourceCulture);
            }
        }
        
        /// <summary>
        /// The param_ group is read by name like every other key. The class attaches no extra
        /// meaning to parameter keys beyond returning their stored text.
        /// </summary>
        internal static string param_flexUser {
            get {
                return ResourceManager.GetString("param_flexUser", resourceCulture);
            }
        }
        
        internal static string param_flexPassword {
            get {
                return ResourceManager.GetString("param_flexPassword", resourceCulture);
            }
        }
        
        internal static string param_flexManager {
            get {
                return ResourceManager.GetString("param_flexManager", resourceCulture);
            }
        }
        
        internal static string param_flexManagerPort {
            get {
                return ResourceManager.GetString("param_flexManagerPort", resourceCulture);
            }
        }
        
        internal static string param_flexWebSocket {
            get {
                return ResourceManager.GetString("param_flexWebSocket", resourceCulture);
            }
        }
        
        internal static string param_host {
            get {
                return ResourceManager.GetString("param_host", resourceCulture);
            }
        }
        
        internal static string param_port {
            get {
                return ResourceManager.GetString("param_port", resourceCulture);
            }
        }
        
        internal static string param_password {
            get {
                return ResourceManager.GetString("param_password", resourceCulture);
            }
        }
        
        internal static string param_full_screen {
            get {
                return ResourceManager.GetString("param_full_screen", resourceCulture);
            }
        }
        
        internal static string param_configure {
            get {
                return ResourceManager.GetString("param_configure", resourceCulture);
            }
        }
        
        internal static string param_disable_FMP {
            get {
                return ResourceManager.GetString("param_disable_FMP", resourceCulture);
            }
        }
        
        internal static string param_maxIdleSeconds {
            get {
                return ResourceManager.GetString("param_maxIdleSeconds", resourceCulture);
            }
        }
        
        internal static string param_ignore_unknown_param {
            get {
                return ResourceManager.GetString("param_ignore_unknown_param", resourceCulture);
            }
        }
        
        internal static string param_help {
            get {
                return ResourceManager.GetString("param_help", resourceCulture);
            }
        }
        
        internal static string param_disable_USB {
            get {
                return ResourceManager.GetString("param_disable_USB", resourceCulture);
            }
        }
        
        /// <summary>
        /// help_header8 is declared apart from the other headers but resolves exactly like them,
        /// through the shared manager and resourceCulture.
        /// </summary>
        internal static string help_header8 {
            get {
                return ResourceManager.GetString("help_header8", resourceCulture);
            }
        }

        internal static string help_incompatible_params {
            get {
                return ResourceManager.GetString("help_incompatible_params", resourceCulture);
            }
        }
        
        internal static string help_invalid_idleFaded {
            get {
                return ResourceManager.GetString("help_invalid_idleFaded", resourceCulture);
            }
        }
        
        internal static string help_invalid_idleFully {
            get {
                return ResourceManager.GetString("help_invalid_idleFully", resourceCulture);
            }
        }
        
        internal static string help_invalid_maxIdle {
            get {
                return ResourceManager.GetString("help_invalid_maxIdle", resourceCulture);
            }
        }
        
        internal static string help_invalid_port {
            get {
                return ResourceManager.GetString("help_invalid_port", resourceCulture);
            }
        }
        
        internal static string help_Program_will_exit {
            get {
                return ResourceManager.GetString("help_Program_will_exit", resourceCulture);
            }
        }
        
        internal static string help_spice_port_unspecified {
            get {
                return ResourceManager.GetString("help_spice_port_unspecified", resourceCulture);
            }
        }
        
        internal static string help_spice_server_unspecified {
            get {
                return ResourceManager.GetString("help_spice_server_unspecified", resourceCulture);
            }
        }
        
        internal static string help_Try_help {
            get {
                return ResourceManager.GetString("help_Try_help", resourceCulture);
            }
        }
        
        internal static string help_unrecognized {
            get {
                return ResourceManager.GetString("help_unrecognized", resourceCulture);
            }
        }
        
        internal static string param_show_fps {
            get {
                return ResourceManager.GetString("param_show_fps", resourceCulture);
            }
        }
        
        /// <summary>
        /// param_ShowIdleMessageFadedSeconds and param_ShowIdleMessageFullySeconds differ only in
        /// the middle of the key. A typo in either literal would make that property return null
        /// while the other keeps working.
        /// </summary>
        internal static string param_ShowIdleMessageFadedSeconds {
            get {
                return ResourceManager.GetString("param_ShowIdleMessageFadedSeconds", resourceCulture);
            }
        }
        
        internal static string param_ShowIdleMessageFullySeconds {
            get {
                return ResourceManager.GetString("param_ShowIdleMessageFullySeconds", resourceCulture);
            }
        }
        
        internal static string param_websocket_port {
            get {
                return ResourceManager.GetString("param_websocket_port", resourceCulture);
            }
        }
        
        internal static string param_verbose {
            get {
                return ResourceManager.GetString("param_verbose", resourceCulture);
            }
        }
        
        internal static string param_title {
            get {
                return ResourceManager.GetString("param_title", resourceCulture);
            }
        }
        
        internal static string discard_changes {
            get {
                return ResourceManager.GetString("discard_changes", resourceCulture);
            }
        }
        
        internal static string save_changes {
            get {
                return ResourceManager.GetString("save_changes", resourceCulture);
            }
        }
        
        /// <summary>
        /// login is another lowercase key, like connect and version. Its case has to match the
        /// resource entry exactly.
        /// </summary>
        internal static string login {
            get {
                return ResourceManager.GetString("login", resourceCulture);
            }
        }

        internal static string print_screen {
            get {
                return ResourceManager.GetString("print_screen", resourceCulture);
            }
        }
        
        internal static string Upload_file {
            get {
                return ResourceManager.GetString("Upload_file", resourceCulture);
            }
        }
        
        internal static string btn_Reset {
            get {
                return ResourceManager.GetString("btn_Reset", resourceCulture);
            }
        }
        
        /// <summary>
        /// btn_Shutdown exists here, but the matching confirmation text msg_confirm_shutdown does
        /// not. Only msg_confirm_powerdown and msg_confirm_reset have confirmation properties in
        /// this class.
        /// </summary>
        internal static string btn_Shutdown {
            get {
                return ResourceManager.GetString("btn_Shutdown", resourceCulture);
            }
        }
        
        internal static string btn_Unplug_power {
            get {
                return ResourceManager.GetString("btn_Unplug_power", resourceCulture);
            }
        }
        
        internal static string param_disable_PowerEvents {
            get {
                return ResourceManager.GetString("param_disable_PowerEvents", resourceCulture);
            }
        }
        
        /// <summary>
        /// msg_confirm_powerdown and msg_confirm_reset read the .es resource like the rest. A
        /// caller wanting the shutdown confirmation from this class has to call
        /// ResourceManager.GetString("msg_confirm_shutdown", Culture) directly, which returns null
        /// if the key is absent.
        /// </summary>
        internal static string msg_confirm_powerdown {
            get {
                return ResourceManager.GetString("msg_confirm_powerdown", resourceCulture);
            }
        }
        
        internal static string msg_confirm_reset {
            get {
                return ResourceManager.GetString("msg_confirm_reset", resourceCulture);
            }
        }
        
        internal static string msg_please_confirm {
            get {
                return ResourceManager.GetString("msg_please_confirm", resourceCulture);
            }
        }
        
        internal static string err_Save_config {
            get {
                return ResourceManager.GetString("err_Save_config", resourceCulture);
            }
        }
        
        internal static string param_disable_ClipboardToGuest {
            get {
                return ResourceManager.GetString("param_disable_ClipboardToGuest", resourceCulture);
            }
        }
        
        /// <summary>
        /// err_Connection_closed is the last key in this class and also appears last in Strings, so
        /// the two lists end on the same entry even though their middles differ.
        /// </summary>
        internal static string err_Connection_closed {
            get {
                return ResourceManager.GetString("err_Connection_closed", resourceCulture);
            }
        }
    }
}


namespace monoRensaRiaClient.Resources {
    /// <summary>
    /// Default string lookups. Each property reads the key with the same name from the
    /// "monoRensaRiaClient.Resources.Strings" resource through the shared culture field.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Strings {
        
        /// <summary>
        /// Separate from Strings_es.resourceMan. The two classes never share a manager, even though
        /// both managers read resources from the same assembly.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;
        
        /// <summary>
        /// Independent of Strings_es.resourceCulture. Setting Strings.Culture leaves Strings_es on
        /// its own value, which is null unless assigned.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Strings() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                // Same lazy pattern as Strings_es, but with the base name without ".es". For
                // example, the first read of Strings.Password builds this manager and calls
                // GetString("Password", null). That uses the thread's UI culture: if a matching
                // culture resource exists the text comes from it, otherwise from the neutral
                // resource.
                if (object.ReferenceEquals(resourceMan, null)) {
                    // Because this is the base name, a resource for a specific culture is chosen
                    // through Culture or the thread's UI culture. Strings_es instead names its
                    // resource directly in the base name.
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("monoRensaRiaClient.Resources.Strings", typeof(Strings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                // Affects every property of Strings read afterwards. Assigning null returns to the
                // current UI culture, for example the culture of whichever thread reads the
                // property next.
                resourceCulture = value;
            }
        }

        /// <summary>
        /// The key literal equals the property name, as in every property of this class. The same
        /// literal in Strings_es reads a different resource because the two managers have different
        /// base names.
        /// </summary>
        internal static string Password {
            get {
                return ResourceManager.GetString("Password", resourceCulture);
            }
        }
        
        internal static string User {
            get {
                return ResourceManager.GetString("User", resourceCulture);
            }
        }
        
        internal static string connect {
            get {
                return ResourceManager.GetString("connect", resourceCulture);
            }
        }
        
        internal static string Full_screen {
            get {
                return ResourceManager.GetString("Full_screen", resourceCulture);
            }
        }
        
        internal static string version {
            get {
                return ResourceManager.GetString("version", resourceCulture);
            }
        }
        
        internal static string Error {
            get {
                return ResourceManager.GetString("Error", resourceCulture);
            }
        }
        
        internal static string Error_connecting_server {
            get {
                return ResourceManager.GetString("Error_connecting_server", resourceCulture);
            }
        }
        
        internal static string Connecting_server {
            get {
                return ResourceManager.GetString("Connecting_server", resourceCulture);
            }
        }
        
        internal static string ID {
            get {
                return ResourceManager.GetString("ID", resourceCulture);
            }
        }
        
        /// <summary>
        /// Server comes before Name_or_IP here, while Strings_es declares it after Proxy_name.
        /// Order does not matter; each property is matched to its resource entry only by its key
        /// string.
        /// </summary>
        internal static string Server {
            get {
                return ResourceManager.GetString("Server", resourceCulture);
            }
        }
        
        internal static string Name_or_IP {
            get {
                return ResourceManager.GetString("Name_or_IP", resourceCulture);
            }
        }
        
        internal static string Port {
            get {
                return ResourceManager.GetString("Port", resourceCulture);
            }
        }
        
        internal static string Proxy_name {
            get {
                return ResourceManager.GetString("Proxy_name", resourceCulture);
            }
        }
        
        internal static string proxy_user {
            get {
                return ResourceManager.GetString("proxy_user", resourceCulture);
            }
        }
        
        internal static string proxy_password {
            get {
                return ResourceManager.GetString("proxy_password", resourceCulture);
            }
        }
        
        /// <summary>
        /// err_Port_value and its neighbours return null, not an exception, when the key is absent
        /// at every fallback level of this base name.
        /// </summary>
        internal static string err_Port_value {
            get {
                return ResourceManager.GetString("err_Port_value", resourceCulture);
            }
        }
        
        internal static string err_Proxy_name {
            get {
                return ResourceManager.GetString("err_Proxy_name", resourceCulture);
            }
        }
        
        internal static string err_Proxy_port {
            get {
                return ResourceManager.GetString("err_Proxy_port", resourceCulture);
            }
        }
        
        internal static string WebSockets {
            get {
                return ResourceManager.GetString("WebSockets", resourceCulture);
            }
        }
        
        internal static string WebProxy {
            get {
                return ResourceManager.GetString("WebProxy", resourceCulture);
            }
        }
        
        internal static string msg_config_save_disabled {
            get {
                return ResourceManager.GetString("msg_config_save_disabled", resourceCulture);
            }
        }
        
        /// <summary>
        /// msg_connecting_desktop reads the resource anew on each access. A caller that stores the
        /// result keeps the old text even if Culture changes later.
        /// </summary>
        internal static string msg_connecting_desktop {
            get {
                return ResourceManager.GetString("msg_connecting_desktop", resourceCulture);
            }
        }
        
        internal static string msg_Requesting_desktop_list {
            get {
                return ResourceManager.GetString("msg_Requesting_desktop_list", resourceCulture);
            }
        }
        
        internal static string err_requesting_manager {
            get {
                return ResourceManager.GetString("err_requesting_manager", resourceCulture);
            }
        }
        
        internal static string msg_connecting_server {
            get {
                return ResourceManager.GetString("msg_connecting_server", resourceCulture);
            }
        }
        
        internal static string err_requesting_desktop_list_unauth {
            get {
                return ResourceManager.GetString("err_requesting_desktop_list_unauth", resourceCulture);
            }
        }
        
        internal static string msg_getting_desktop_data {
            get {
                return ResourceManager.GetString("msg_getting_desktop_data", resourceCulture);
            }
        }
        
        internal static string err_unknown_desktop_protocol {
            get {
                return ResourceManager.GetString("err_unknown_desktop_protocol", resourceCulture);
            }
        }
        
        internal static string ChooseDesktop {
            get {
                return ResourceManager.GetString("ChooseDesktop", resourceCulture);
            }
        }
        
        internal static string err_Zero_desktops_terminal {
            get {
                return ResourceManager.GetString("err_Zero_desktops_terminal", resourceCulture);
            }
        }
        
        internal static string msg_contact_admin {
            get {
                return ResourceManager.GetString("msg_contact_admin", resourceCulture);
            }
        }
        
        internal static string err_Program_closed_inactivity {
            get {
                return ResourceManager.GetString("err_Program_closed_inactivity", resourceCulture);
            }
        }
        
        internal static string err_Connection_lost {
            get {
                return ResourceManager.GetString("err_Connection_lost", resourceCulture);
            }
        }
        
        internal static string notif_shiftF9_show_menu {
            get {
                return ResourceManager.GetString("notif_shiftF9_show_menu", resourceCulture);
            }
        }
        
        /// <summary>
        /// msg_No_USB_Device comes before the uihelp_ entries here but after msg_No_printer in
        /// Strings_es. Lookups are by name only, so this difference changes nothing.
        /// </summary>
        internal static string msg_No_USB_Device {
            get {
                return ResourceManager.GetString("msg_No_USB_Device", resourceCulture);
            }
        }
        
        internal static string uihelp_return_to_desktop {
            get {
                return ResourceManager.GetString("uihelp_return_to_desktop", resourceCulture);
            }
        }
        
        internal static string uihelp_KeyPresses {
            get {
                return ResourceManager.GetString("uihelp_KeyPresses", resourceCulture);
            }
        }
        
        internal static string err_NO_connection_to_file_upload_service {
            get {
                return ResourceManager.GetString("err_NO_connection_to_file_upload_service", resourceCulture);
            }
        }
        
        internal static string uihelp_ShiftF8 {
            get {
                return ResourceManager.GetString("uihelp_ShiftF8", resourceCulture);
            }
        }
        
        internal static string uihelp_ShiftF9 {
            get {
                return ResourceManager.GetString("uihelp_ShiftF9", resourceCulture);
            }
        }
        
        internal static string uihelp_ShiftF10 {
            get {
                return ResourceManager.GetString("uihelp_ShiftF10", resourceCulture);
            }
        }
        
        internal static string msg_No_printer {
            get {
                return ResourceManager.GetString("msg_No_printer", resourceCulture);
            }
        }
        
        internal static string msg_FMP_is_disabled {
            get {
                return ResourceManager.GetString("msg_FMP_is_disabled", resourceCulture);
            }
        }
        
        internal static string notif_connection_close_inactivity {
            get {
                return ResourceManager.GetString("notif_connection_close_inactivity", resourceCulture);
            }
        }
        
        internal static string msg_desktop_is_booting {
            get {
                return ResourceManager.GetString("msg_desktop_is_booting", resourceCulture);
            }
        }
        
        internal static string err_enter_valid_config {
            get {
                return ResourceManager.GetString("err_enter_valid_config", resourceCulture);
            }
        }
        
        /// <summary>
        /// The param_ keys are read the same way as the others. What a caller does with the
        /// returned text is outside this class.
        /// </summary>
        internal static string param_flexUser {
            get {
                return ResourceManager.GetString("param_flexUser", resourceCulture);
            }
        }
        
        internal static string param_flexPassword {
            get {
                return ResourceManager.GetString("param_flexPassword", resourceCulture);
            }
        }
        
        internal static string param_flexManager {
            get {
                return ResourceManager.GetString("param_flexManager", resourceCulture);
            }
        }
        
        internal static string param_flexManagerPort {
            get {
                return ResourceManager.GetString("param_flexManagerPort", resourceCulture);
            }
        }
        
        internal static string param_flexWebSocket {
            get {
                return ResourceManager.GetString("param_flexWebSocket", resourceCulture);
            }
        }
        
        internal static string param_host {
            get {
                return ResourceManager.GetString("param_host", resourceCulture);
            }
        }
        
        /// <summary>
        /// param_websocket_port sits next to param_host here but near the end of the param_ group
        /// in Strings_es. Both classes still expose the same key name.
        /// </summary>
        internal static string param_websocket_port {
            get {
                return ResourceManager.GetString("param_websocket_port", resourceCulture);
            }
        }
        
        internal static string param_port {
            get {
                return ResourceManager.GetString("param_port", resourceCulture);
            }
        }
        
        internal static string param_password {
            get {
                return ResourceManager.GetString("param_password", resourceCulture);
            }
        }
        
        internal static string param_full_screen {
            get {
                return ResourceManager.GetString("param_full_screen", resourceCulture);
            }
        }
        
        internal static string param_show_fps {
            get {
                return ResourceManager.GetString("param_show_fps", resourceCulture);
            }
        }
        
        internal static string param_verbose {
            get {
                return ResourceManager.GetString("param_verbose", resourceCulture);
            }
        }
        
        internal static string param_configure {
            get {
                return ResourceManager.GetString("param_configure", resourceCulture);
            }
        }
        
        internal static string param_title {
            get {
                return ResourceManager.GetString("param_title", resourceCulture);
            }
        }
        
        internal static string param_disable_FMP {
            get {
                return ResourceManager.GetString("param_disable_FMP", resourceCulture);
            }
        }
        
        internal static string param_maxIdleSeconds {
            get {
                return ResourceManager.GetString("param_maxIdleSeconds", resourceCulture);
            }
        }
        
        internal static string param_ShowIdleMessageFadedSeconds {
            get {
                return ResourceManager.GetString("param_ShowIdleMessageFadedSeconds", resourceCulture);
            }
        }
        
        internal static string param_ShowIdleMessageFullySeconds {
            get {
                return ResourceManager.GetString("param_ShowIdleMessageFullySeconds", resourceCulture);
            }
        }
        
        internal static string param_ignore_unknown_param {
            get {
                return ResourceManager.GetString("param_ignore_unknown_param", resourceCulture);
            }
        }
        
        internal static string param_help {
            get {
                return ResourceManager.GetString("param_help", resourceCulture);
            }
        }
        
        internal static string param_disable_USB {
            get {
                return ResourceManager.GetString("param_disable_USB", resourceCulture);
            }
        }
        
        /// <summary>
        /// err_Server_name appears among the parameter keys here, but right after proxy_password in
        /// Strings_es. Only the name ties the two together.
        /// </summary>
        internal static string err_Server_name {
            get {
                return ResourceManager.GetString("err_Server_name", resourceCulture);
            }
        }
        
        internal static string help_configure_incompatible {
            get {
                return ResourceManager.GetString("help_configure_incompatible", resourceCulture);
            }
        }
        
        internal static string help_header1 {
            get {
                return ResourceManager.GetString("help_header1", resourceCulture);
            }
        }
        
        internal static string help_header2 {
            get {
                return ResourceManager.GetString("help_header2", resourceCulture);
            }
        }
        
        internal static string help_header3 {
            get {
                return ResourceManager.GetString("help_header3", resourceCulture);
            }
        }
        
        internal static string help_header4 {
            get {
                return ResourceManager.GetString("help_header4", resourceCulture);
            }
        }
        
        internal static string help_header5 {
            get {
                return ResourceManager.GetString("help_header5", resourceCulture);
            }
        }
        
        internal static string help_header6 {
            get {
                return ResourceManager.GetString("help_header6", resourceCulture);
            }
        }
        
        internal static string help_header7 {
            get {
                return ResourceManager.GetString("help_header7", resourceCulture);
            }
        }
        
        /// <summary>
        /// help_header8 follows help_header7 directly here; in Strings_es it is separated from the
        /// other headers. Each still resolves only its own key.
        /// </summary>
        internal static string help_header8 {
            get {
                return ResourceManager.GetString("help_header8", resourceCulture);
            }
        }
        
        internal static string help_incompatible_params {
            get {
                return ResourceManager.GetString("help_incompatible_params", resourceCulture);
            }
        }
        
        internal static string help_invalid_idleFaded {
            get {
                return ResourceManager.GetString("help_invalid_idleFaded", resourceCulture);
            }
        }
        
        internal static string help_invalid_idleFully {
            get {
                return ResourceManager.GetString("help_invalid_idleFully", resourceCulture);
            }
        }
        
        internal static string help_invalid_maxIdle {
            get {
                return ResourceManager.GetString("help_invalid_maxIdle", resourceCulture);
            }
        }
        
        internal static string help_invalid_port {
            get {
                return ResourceManager.GetString("help_invalid_port", resourceCulture);
            }
        }
        
        internal static string help_Program_will_exit {
            get {
                return ResourceManager.GetString("help_Program_will_exit", resourceCulture);
            }
        }
        
        internal static string help_spice_port_unspecified {
            get {
                return ResourceManager.GetString("help_spice_port_unspecified", resourceCulture);
            }
        }
        
        internal static string help_spice_server_unspecified {
            get {
                return ResourceManager.GetString("help_spice_server_unspecified", resourceCulture);
            }
        }
        
        internal static string help_Try_help {
            get {
                return ResourceManager.GetString("help_Try_help", resourceCulture);
            }
        }
        
        internal static string help_unrecognized {
            get {
                return ResourceManager.GetString("help_unrecognized", resourceCulture);
            }
        }
        
        internal static string discard_changes {
            get {
                return ResourceManager.GetString("discard_changes", resourceCulture);
            }
        }
        
        internal static string save_changes {
            get {
                return ResourceManager.GetString("save_changes", resourceCulture);
            }
        }
        
        internal static string login {
            get {
                return ResourceManager.GetString("login", resourceCulture);
            }
        }
        
        internal static string print_screen {
            get {
                return ResourceManager.GetString("print_screen", resourceCulture);
            }
        }
        
        /// <summary>
        /// Upload_file keeps its capital U in both the property name and the key literal; a
        /// lowercase literal would be a different key under the default case-sensitive lookup.
        /// </summary>
        internal static string Upload_file {
            get {
                return ResourceManager.GetString("Upload_file", resourceCulture);
            }
        }
        
        internal static string btn_Reset {
            get {
                return ResourceManager.GetString("btn_Reset", resourceCulture);
            }
        }
        
        internal static string btn_Shutdown {
            get {
                return ResourceManager.GetString("btn_Shutdown", resourceCulture);
            }
        }
        
        internal static string btn_Unplug_power {
            get {
                return ResourceManager.GetString("btn_Unplug_power", resourceCulture);
            }
        }
        
        internal static string msg_confirm_powerdown {
            get {
                return ResourceManager.GetString("msg_confirm_powerdown", resourceCulture);
            }
        }
        
        internal static string msg_confirm_reset {
            get {
                return ResourceManager.GetString("msg_confirm_reset", resourceCulture);
            }
        }
        
        /// <summary>
        /// This is the only key present here and absent from Strings_es. A call to
        /// Strings.msg_confirm_shutdown with Culture set to a Spanish culture still reads through
        /// this class's base name, not through the .es resource that Strings_es uses.
        /// </summary>
        internal static string msg_confirm_shutdown {
            get {
                return ResourceManager.GetString("msg_confirm_shutdown", resourceCulture);
            }
        }
        
        internal static string msg_please_confirm {
            get {
                return ResourceManager.GetString("msg_please_confirm", resourceCulture);
            }
        }
        
        internal static string param_disable_PowerEvents {
            get {
                return ResourceManager.GetString("param_disable_PowerEvents", resourceCulture);
            }
        }
        
        internal static string err_Save_config {
            get {
                return ResourceManager.GetString("err_Save_config", resourceCulture);
            }
        }
        
        internal static string param_disable_ClipboardToGuest {
            get {
                return ResourceManager.GetString("param_disable_ClipboardToGuest", resourceCulture);
            }
        }
        
        /// <summary>
        /// Last key of this class. Adding a key means adding a property whose name matches the new
        /// resource entry exactly, and a matching one in Strings_es if that table should expose it
        /// too.
        /// </summary>
        internal static string err_Connection_closed {
            get {
                return ResourceManager.GetString("err_Connection_closed", resourceCulture);
            }
        }
    }
}

namespace monoRensaRiaClient.Viewer {
    /// <summary>
    /// Holds fixed integer code sequences and one method that sends any of them. Each field is an
    /// array so that single codes and combinations go through the same sendKeyPresses call.
    /// </summary>
    internal static class KeyBoardDevice {
        /// <summary>
        /// A plain int, not an array, used as the first element of WIN_CTRL_RIGHT, WIN_CTRL_LEFT
        /// and LEFT_SUPER_L. Static initializers run in declaration order, so it must stay above
        /// those arrays; if it were moved below them, each would capture 0 instead of 347.
        /// </summary>
        public static readonly int LEFT_SUPER = 347;
        /// <summary>
        /// Sent through sendKeyPresses, this gives the calls (1,29), (1,56), (1,339), then (0,29),
        /// (0,56), (0,339). readonly fixes only the array reference, so a write to an element would
        /// change what every later send of CTRL_ALT_DEL produces.
        /// </summary>
        public static readonly int[] CTRL_ALT_DEL = new int[] { 29, 56, 339 };
        /// <summary>
        /// Shares the first two codes, 29 and 56, with CTRL_ALT_DEL and with all twelve CTRL_ALT_F
        /// arrays; only the last element differs.
        /// </summary>
        public static readonly int[] CTRL_ALT_BACK = new int[] { 29, 56, 14 };
        /// <summary>
        /// From CTRL_ALT_F1 to CTRL_ALT_F10 the last code goes up by one each step, from 59 to 68.
        /// So for n from 1 to 10 it equals 58 + n, for example 58 + 4 = 62 for F4.
        /// </summary>
        public static readonly int[] CTRL_ALT_F1 = new int[] { 29, 56, 59 };
        public static readonly int[] CTRL_ALT_F2 = new int[] { 29, 56, 60 };
        public static readonly int[] CTRL_ALT_F3 = new int[] { 29, 56, 61 };
        public static readonly int[] CTRL_ALT_F4 = new int[] { 29, 56, 62 };
        public static readonly int[] CTRL_ALT_F5 = new int[] { 29, 56, 63 };
        public static readonly int[] CTRL_ALT_F6 = new int[] { 29, 56, 64 };
        public static readonly int[] CTRL_ALT_F7 = new int[] { 29, 56, 65 };
        public static readonly int[] CTRL_ALT_F8 = new int[] { 29, 56, 66 };
        public static readonly int[] CTRL_ALT_F9 = new int[] { 29, 56, 67 };
        public static readonly int[] CTRL_ALT_F10 = new int[] { 29, 56, 68 };
        /// <summary>
        /// The sequence breaks here: CTRL_ALT_F11 ends in 87, not 69, and CTRL_ALT_F12 in 88. A
        /// formula like 58 + n only holds up to n = 10.
        /// </summary>
        public static readonly int[] CTRL_ALT_F11 = new int[] { 29, 56, 87 };
        public static readonly int[] CTRL_ALT_F12 = new int[] { 29, 56, 88 };
        /// <summary>
        /// Indexed from 0, so CTRL_ALT_F[n - 1] is the array for Fn. For example, CTRL_ALT_F[10] is
        /// CTRL_ALT_F11, ending in 87. It must stay below the twelve arrays it lists; if moved
        /// above them, initialization order would fill it with nulls. Its elements are the same
        /// array objects as those fields, not copies.
        /// </summary>
        public static readonly int[][] CTRL_ALT_F = new int[][]{CTRL_ALT_F1, CTRL_ALT_F2, CTRL_ALT_F3, CTRL_ALT_F4, CTRL_ALT_F5, CTRL_ALT_F6, CTRL_ALT_F7, CTRL_ALT_F8, CTRL_ALT_F9, CTRL_ALT_F10, CTRL_ALT_F11, CTRL_ALT_F12};
        /// <summary>
        /// A single-code sequence: sendKeyPresses makes one call with 1 and then one call with 0
        /// for code 311.
        /// </summary>
        public static readonly int[] PRINT_SCR = new int[] { 311 };
        /// <summary>
        /// WIN_CTRL_RIGHT and WIN_CTRL_LEFT differ only in the last code, 333 against 331. Both
        /// begin with LEFT_SUPER's value 347 followed by 29.
        /// </summary>
        public static readonly int[] WIN_CTRL_RIGHT = new int[] { LEFT_SUPER, 29, 333 };
        public static readonly int[] WIN_CTRL_LEFT = new int[] { LEFT_SUPER, 29, 331 };
        /// <summary>
        /// Two codes, so the calls are (1,347), (1,38), (0,347), (0,38).
        /// </summary>
        public static readonly int[] LEFT_SUPER_L = new int[] { LEFT_SUPER, 38 };
        /// <summary>
        /// ESC, Q, TAB and the F9 to F12 arrays each hold one code. They are still arrays so that
        /// they fit the sendKeyPresses parameter.
        /// </summary>
        public static readonly int[] ESC = new int[] { 1 };
        public static readonly int[] Q = new int[] { 16 };
        public static readonly int[] TAB = new int[] { 15 };
        /// <summary>
        /// The codes here match the last element of the corresponding CTRL_ALT_F array: 67, 68, 87
        /// and 88 for F9, F10, F11 and F12.
        /// </summary>
        public static readonly int[] F9 = new int[] { 67 };
        public static readonly int[] F10 = new int[] { 68 };
        public static readonly int[] F11 = new int[] { 87 };
        public static readonly int[] F12 = new int[] { 88 };

        /// <summary>
        /// Sends one sequence in two loops over the same array, so every code has its call with 1
        /// before any code gets its call with 0. An empty array makes no calls. A null array throws
        /// NullReferenceException when Length is read, before any call. If SpiceKeyEvent throws
        /// partway, the rest of the calls are skipped, including every 0 call when the throw
        /// happens in the first loop.
        /// </summary>
        public static void sendKeyPresses(int[] hwcodes) {
            // First pass: calls SpiceKeyEvent(1, code) for each element from index 0 upwards. For
            // CTRL_ALT_F5 that is (1,29), (1,56), (1,63).
            for (int i = 0; (i < hwcodes.Length); i = (i + 1)) {
                SpiceGlue.SpiceKeyEvent(1, hwcodes[i]);
            }
            // Second pass: goes through the array in the same order, not reversed, calling
            // SpiceKeyEvent(0, code). For CTRL_ALT_F5 that is (0,29), (0,56), (0,63), so the first
            // code sent with 1 is also the first sent with 0.
            for (int i = 0; (i < hwcodes.Length); i = (i + 1)) {
                SpiceGlue.SpiceKeyEvent(0, hwcodes[i]);
            }
        }
    }
}
