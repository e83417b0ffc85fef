/*
 * Hosts a Syncfusion chat page bound to a view model it creates itself. On each appearance it
 * scrolls to the newest message, and it hands sent messages to the view model.
 */
using Syncfusion.Maui.Chat;
using Syncfusion.Maui.ListView;
using BrideZa.ViewModels.ModalViewModels.ChatViewModels;
using System.Threading.Tasks;

namespace BrideZa.Views.Modals.Chat;

public partial class ChatWindow : ContentPage
{
    ChatWindowViewModel vm;
    public ChatWindow()
    {
        InitializeComponent();

        this.BindingContext = vm = new();

    }

   

    protected override void OnAppearing()
    {
        base.OnAppearing();
        InitiateScroll();
    }

    private async void InitiateScroll()
    {
        try 
        {
            await Task.Delay(200);
            
                // Last() throws on an empty message list; the catch swallows it, so an empty chat
                // simply isn't scrolled.
                sfChat.ScrollToMessage(vm.Messages.Last());
            
            
        } 
        catch (Exception e) 
        {
            //No chat to show
        }

    }



    private void sfChat_SendMessage(object sender, SendMessageEventArgs sendMessageEventArgs)
    {
        vm.SendMessage(sendMessageEventArgs);
    }
}
