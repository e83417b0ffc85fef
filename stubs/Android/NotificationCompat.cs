// Stand-in for AndroidX.Core.App.NotificationCompat (Xamarin.AndroidX.Core): no notification is shown here.
namespace AndroidX.Core.App;

public class NotificationCompat
{
    public const int PriorityHigh = 1;

    /// <summary>
    /// Setters keep nothing and just return this; AndroidX's builder stores each value.
    /// </summary>
    public class Builder
    {
        public Builder SetContentTitle(string title) => this;

        public Builder SetContentText(string text) => this;

        public Builder SetOngoing(bool ongoing) => this;

        public Builder SetSmallIcon(int icon) => this;

        public Builder SetPriority(int priority) => this;
    }
}
