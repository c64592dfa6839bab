/*
 * Holds the per-desktop permission flags and the inactivity timeout. The default constructor
 * allows everything with a timeout of 0, and the other constructor copies its values from a
 * DesktopDataResponse. addRestrictions folds in another set so the result is never more permissive
 * than either.
 */
namespace monoRensaRiaClient
{
    public class DesktopSecurityConfiguration 
    {
        public uint inactivity_timeout = 0;
        public bool enable_usb_redir = true;
        public bool enable_copy_paste_h2g = true;
        public bool enable_copy_paste_g2h = true;
        public bool enable_power_actions = true;
        public bool enable_printing = true;
        public bool enable_audio_playback = true;
        public bool enable_audio_record = true;
        public bool enable_video_streaming = true;

        public DesktopSecurityConfiguration()
        {
        }
        
        public DesktopSecurityConfiguration(DesktopDataResponse r) 
        {
			enable_usb_redir = r.enable_usb_redir;
			enable_copy_paste_h2g = r.enable_copy_paste_h2g;
			enable_copy_paste_g2h = r.enable_copy_paste_g2h;
			enable_power_actions = r.enable_power_actions;
			enable_printing = r.enable_printing;
			enable_audio_playback = r.enable_audio_playback;
			enable_audio_record = r.enable_audio_record;
			enable_video_streaming = r.enable_video_streaming;
			inactivity_timeout = r.inactivity_timeout;
        }

        /// <summary>
        /// Each flag stays true only if both sides allow it. A timeout of 0 counts as unset: 0 and
        /// 300 give 300, 300 and 120 give 120, and 0 and 0 stay 0.
        /// </summary>
        public void addRestrictions(DesktopSecurityConfiguration sc)
        {
			enable_usb_redir &= sc.enable_usb_redir;
			enable_copy_paste_h2g &= sc.enable_copy_paste_h2g;
			enable_copy_paste_g2h &= sc.enable_copy_paste_g2h;
			enable_power_actions &= sc.enable_power_actions;
			enable_printing &= sc.enable_printing;
			enable_audio_playback &= sc.enable_audio_playback;
			enable_audio_record &= sc.enable_audio_record;
			enable_video_streaming &= sc.enable_video_streaming;
			if (inactivity_timeout == 0)
				inactivity_timeout = sc.inactivity_timeout;
			else if (sc.inactivity_timeout != 0)
			    inactivity_timeout = System.Math.Min(inactivity_timeout, sc.inactivity_timeout);
        }
    }
}
