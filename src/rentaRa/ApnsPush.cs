using System;
using System.IO;
using JdSoft.Apple.Apns.Notifications;
namespace rentaRa
{
    class apnsPush
    {
        public string sDeviceToken { get; set; }
        string p12File = "apnsProduction.p12";
        /// <summary>
        /// The certificate file is resolved against the service's base directory, not the working
        /// directory.
        /// </summary>
        string p12FilePassword = "<p12-password>";
        /// <summary>
        /// Never assigned, so it is false and the production gateway is used.
        /// </summary>
        private bool bSandbox;
        NotificationService service;
        Notification notificationKept;
        public apnsPush()
        {
            this.init();
        }
        private void init()
        {
            var p12Path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, this.p12File);
            // One connection to the gateway; failed sends retry up to five times with a 5000 ms
            // reconnect delay.
            service = new NotificationService(bSandbox, p12Path, p12FilePassword, 1);
            service.SendRetries = 5;
            service.ReconnectDelay = 5000;
        }
        public string sendNotice(string token, string sMsg, int iBadge)
        {
            Notification notification = new Notification(token);
            notification.Payload.Alert.Body = sMsg;
            notification.Payload.Sound = "default";
            notification.Payload.Badge = iBadge;
            // A true result only means the notification was queued, not that it was delivered.
            if (service.QueueNotification(notification))
            {
                return "succeeded";
            }
            else return "failed";
        }
        /// <summary>
        /// Builds a notification that only sets the badge, for token or, when token is null, for
        /// sDeviceToken; keeps it for sendNotif and returns its payload. iIdentifier is the
        /// caller's number for the notification and is not sent.
        /// </summary>
        public string generatePushBadgeNotification(int iBadge, string token, int iIdentifier)
        {
            notificationKept = new Notification(token ?? sDeviceToken);
            notificationKept.Payload.Badge = iBadge;
            return notificationKept.Payload.ToJson();
        }
        /// <summary>
        /// Queues the notification that generatePushBadgeNotification kept; false when it has no
        /// device token or is refused.
        /// </summary>
        public bool sendNotif()
        {
            return notificationKept.DeviceToken != null && service.QueueNotification(notificationKept);
        }
        #region
        /// <summary>
        /// These handlers are never attached to the service's events, so they never run.
        /// </summary>
        static void service_BadDeviceToken(object sender, BadDeviceTokenException ex)
        {
        }

        static void service_Disconnected(object sender)
        {
        }

        static void service_Connected(object sender)
        {
        }

        static void service_Connecting(object sender) { }

        static void service_NotificationTooLong(object sender, NotificationLengthException ex)
        {

        }

        static void service_NotificationSuccess(object sender, Notification notification)
        {
        }

        static void service_NotificationFailed(object sender, Notification notification)
        {
        }

        static void service_Error(object sender, Exception ex)
        {
        }
        #endregion
    }
}
