// Stand-in for BoneLib's notifications (a mod library that cannot be had here): a notification sent
// is shown as one line on standard output, with its type, title and message.
using System;

namespace BoneLib.Notifications
{
    public enum NotificationType
    {
        Information,
        Warning
    }

    public class NotificationText
    {
        public NotificationText(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }

    public class Notification
    {
        public NotificationText Title { get; set; }

        public NotificationText Message { get; set; }

        public bool ShowTitleOnPopup { get; set; }

        public float PopupLength { get; set; }

        public NotificationType Type { get; set; }
    }

    public static class Notifier
    {
        public static void Send(Notification notification)
        {
            Console.WriteLine("[Notification] " + notification.Type + ": " + notification.Title?.Text + " - " + notification.Message?.Text);
        }
    }
}
