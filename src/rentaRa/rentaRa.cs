/*
 * Two plain data holders, each with an init method that resets fields to fixed starting values.
 */
using System.Web;
using System.Net.Mail;


namespace rentaRa
{
    public class cEmailLastOfUser
    {
        public int iUserSid;
        public int iLastCount;
        public object tLastTime;
        public object sLastMid;
        public void init()
        {
            this.iUserSid = 0;
            // Starts at -1 rather than 0.
            this.iLastCount = -1;
            this.tLastTime = null;
            this.sLastMid = null;
        }
    }

    public class cScriptXTimer
    {
        public string sName;
        public string sTimer;
        public string sLastTimer;
        public int iLastTimerLenth;
        public void init()
        {
            // Only this field is reset; the three string fields keep whatever they held.
            this.iLastTimerLenth = -1;
        }
    }
}
