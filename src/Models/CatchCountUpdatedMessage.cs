using CommunityToolkit.Mvvm.Messaging.Messages;

namespace BrideZa.Models
{
    /// <summary>
    /// Sends a catch whose count was changed on the counter page
    /// </summary>
    public class CatchCountUpdatedMessage(Catch value) : ValueChangedMessage<Catch>(value)
    {
    }
}
