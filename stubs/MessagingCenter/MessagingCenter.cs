// Stand-in for Microsoft.Maui.Controls.MessagingCenter, which MAUI 10 made internal. Subscribers are
// held weakly (a callback that is the subscriber's own method does not keep it alive); Send calls, on
// the sender's thread, every live subscriber's callback for that message name with the same sender
// and argument types.
using System.Reflection;

namespace Microsoft.Maui.Controls;

public static class MessagingCenter
{
    sealed class Subscription
    {
        public WeakReference Subscriber;
        public Type SenderType;
        public Type ArgsType;
        public Delegate Callback;     // a callback on another target (a closure), held strongly
        public MethodInfo Method;     // or the subscriber's own method, called on the live subscriber
    }

    static readonly Dictionary<string, List<Subscription>> subscriptions = new Dictionary<string, List<Subscription>>();

    public static void Subscribe<TSender, TArgs>(object subscriber, string message, Action<TSender, TArgs> callback) where TSender : class
    {
        ArgumentNullException.ThrowIfNull(subscriber);
        ArgumentNullException.ThrowIfNull(callback);
        lock (subscriptions)
        {
            if (!subscriptions.TryGetValue(message, out var list))
                subscriptions[message] = list = new List<Subscription>();
            var own = ReferenceEquals(callback.Target, subscriber);
            list.Add(new Subscription
            {
                Subscriber = new WeakReference(subscriber),
                SenderType = typeof(TSender),
                ArgsType = typeof(TArgs),
                Callback = own ? null : callback,
                Method = own ? callback.Method : null,
            });
        }
    }

    public static void Send<TSender, TArgs>(TSender sender, string message, TArgs args) where TSender : class
    {
        ArgumentNullException.ThrowIfNull(sender);
        List<Subscription> targets;
        lock (subscriptions)
        {
            if (!subscriptions.TryGetValue(message, out var list))
                return;
            list.RemoveAll(s => !s.Subscriber.IsAlive);
            targets = list.Where(s => s.SenderType == typeof(TSender) && s.ArgsType == typeof(TArgs)).ToList();
        }
        foreach (var target in targets)
        {
            var subscriber = target.Subscriber.Target;
            if (subscriber == null)
                continue;
            var callback = target.Callback ?? target.Method.CreateDelegate(typeof(Action<TSender, TArgs>), subscriber);
            ((Action<TSender, TArgs>)callback)(sender, args);
        }
    }
}
