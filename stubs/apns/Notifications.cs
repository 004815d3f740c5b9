// Stand-in for the APNS library (outside code; Apple's gateway can't be reached here): the members
// rentaRa calls. QueueNotification writes each accepted notification as one line, the device
// token and the payload JSON, to apnsNotifications.txt in the current folder, in place of the
// gateway.
namespace JdSoft.Apple.Apns.Notifications
{
    using System;
    using System.IO;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Web;

    public class NotificationService
    {
        public const string OutputFile = "apnsNotifications.txt";

        public int SendRetries { get; set; }
        public int ReconnectDelay { get; set; }

        public NotificationService(bool sandbox, string p12File, string p12FilePassword, int connections)
        {
        }

        /// <summary>
        /// Refuses a token that is not 64 hex digits and a payload over 256 bytes.
        /// </summary>
        public bool QueueNotification(Notification notification)
        {
            string sPayload = notification.Payload.ToJson();
            if (notification.DeviceToken == null || !Regex.IsMatch(notification.DeviceToken, "^[0-9a-fA-F]{64}$") || Encoding.UTF8.GetByteCount(sPayload) > 256)
                return false;
            File.AppendAllText(OutputFile, notification.DeviceToken + " " + sPayload + "\n");
            return true;
        }
    }

    public class Notification
    {
        public string DeviceToken { get; set; }
        public NotificationPayload Payload { get; set; }

        public Notification(string deviceToken)
        {
            DeviceToken = deviceToken;
            Payload = new NotificationPayload();
        }
    }

    public class NotificationPayload
    {
        public NotificationAlert Alert { get; set; }
        public int? Badge { get; set; }
        public string Sound { get; set; }

        public NotificationPayload()
        {
            Alert = new NotificationAlert();
        }

        public string ToJson()
        {
            StringBuilder oJson = new StringBuilder();
            if (Alert.Body != null)
                oJson.Append(",\"alert\":" + HttpUtility.JavaScriptStringEncode(Alert.Body, true));
            if (Badge.HasValue)
                oJson.Append(",\"badge\":" + Badge.Value);
            if (Sound != null)
                oJson.Append(",\"sound\":" + HttpUtility.JavaScriptStringEncode(Sound, true));
            return "{\"aps\":{" + oJson.ToString().TrimStart(',') + "}}";
        }
    }

    public class NotificationAlert
    {
        public string Body { get; set; }
    }

    public class BadDeviceTokenException : Exception
    {
    }

    public class NotificationLengthException : Exception
    {
    }
}
