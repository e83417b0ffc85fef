// Stand-in for Syncfusion.Maui.Chat: the chat view keeps its messages, user and settings (no
// drawing); the message types keep author, time and text.
using System.Windows.Input;

namespace Syncfusion.Maui.Chat;

public class SfChat : View
{
    public static readonly BindableProperty MessagesProperty = BindableProperty.Create(
        nameof(Messages), typeof(IList<object>), typeof(SfChat));

    public static readonly BindableProperty CurrentUserProperty = BindableProperty.Create(
        nameof(CurrentUser), typeof(Author), typeof(SfChat));

    public static readonly BindableProperty LoadMoreCommandProperty = BindableProperty.Create(
        nameof(LoadMoreCommand), typeof(ICommand), typeof(SfChat));

    public IList<object> Messages
    {
        get => (IList<object>)GetValue(MessagesProperty);
        set => SetValue(MessagesProperty, value);
    }

    public Author CurrentUser
    {
        get => (Author)GetValue(CurrentUserProperty);
        set => SetValue(CurrentUserProperty, value);
    }

    public ICommand LoadMoreCommand
    {
        get => (ICommand)GetValue(LoadMoreCommandProperty);
        set => SetValue(LoadMoreCommandProperty, value);
    }

    public LoadMoreOption LoadMoreBehavior { get; set; }

    public bool ShowTimeBreak { get; set; }

    public bool ShowIncomingMessageTimestamp { get; set; }

    public bool ShowOutgoingMessageTimestamp { get; set; }

    public bool ShowIncomingMessageAuthorName { get; set; }

    public bool ShowIncomingMessageAvatar { get; set; }

    public bool ShowOutgoingMessageAvatar { get; set; }

    public string IncomingMessageTimestampFormat { get; set; }

    public string OutgoingMessageTimestampFormat { get; set; }

    /// <summary>
    /// Nothing in this stub raises SendMessage; Syncfusion's SfChat raises it when the user sends a
    /// message from its input box.
    /// </summary>
    public event EventHandler<SendMessageEventArgs> SendMessage;

    /// <summary>
    /// The body is empty here, whereas Syncfusion's SfChat scrolls its view to the given message.
    /// </summary>
    public void ScrollToMessage(object message)
    {
    }
}

public enum LoadMoreOption
{
    Manual
}

public class Author
{
    public string Name { get; set; }
}

public class MessageBase
{
    public Author Author { get; set; }

    public DateTime DateTime { get; set; }
}

public class TextMessage : MessageBase
{
    public string Text { get; set; }
}

public class SendMessageEventArgs : EventArgs
{
    public TextMessage Message { get; set; }
}
