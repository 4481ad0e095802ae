// Stand-in for BoneLib.Notifications: each notice is printed as "[notice] Title: Message" and kept in Notifier.Sent.
using System;
using System.Collections.Generic;

namespace BoneLib.Notifications
{
    public enum NotificationType { Information, Warning, Error, Success }

    public class NotificationText
    {
        public NotificationText(string text) { Text = text; }

        public string Text { get; set; }
        public override string ToString() => Text;
    }

    public class Notification
    {
        public NotificationText Title { get; set; }
        public NotificationText Message { get; set; }
        public bool ShowTitleOnPopup { get; set; }
        public float PopupLength { get; set; } = 2f;
        public NotificationType Type { get; set; }
    }

    public static class Notifier
    {
        private static readonly List<Notification> _sent = new();

        public static List<Notification> Sent { get { lock (_sent) return new List<Notification>(_sent); } }

        public static void Send(Notification notification)
        {
            if (notification == null) return;
            lock (_sent) _sent.Add(notification);
            MelonLoader.MelonLogger.Print("notice", null, notification.Title + ": " + notification.Message);
        }

        public static void Clear() { lock (_sent) _sent.Clear(); }
    }
}
