using System.Linq;

namespace monoRensaRiaClient.Screens
{
    /// <summary>
    /// Data transfer class acording to convention in comments below.
    /// It has to be portable to different frameworks (MVC vs. XNA) so it is kind of serializible - 
    /// (all the fields can be obtained from manager's or Apache's server responses - xml, json etc.)
    /// and has to bu simple (no complex logic unterferes with specifics of different frameworks).
    /// </summary>
    public class SpiceConnectionParameters
    {
        /// <summary>
        /// These are the connection values for one session. Ports are kept as strings, and "-1" is
        /// the default when no port is given.
        /// </summary>
        public string host = "";
        public string port = "-1";
        public string tp = "-1"; /*TlsPort*/
        public string ws = "-1"; /*WebSocketPort*/
        public string pw = "";
        public string cf;
        public string cs;
        public int sound = 1;

        public SpiceConnectionParameters()
        {
        }

        /// <summary>
        /// The arguments map in order to host, port, tp, ws, pw, cf, cs and sound. They are copied
        /// with no checks, so null values are kept as they are.
        /// </summary>
        public SpiceConnectionParameters(string h, string p, string tp, string ws, string pw, string cf, string cs, int sound)
        {
            this.host = h;
            this.port = p;
            this.tp = tp;
            this.ws = ws;
            this.pw = pw;
            this.cf = cf;
            this.cs = cs;
            this.sound = sound;
        }
    }
}
