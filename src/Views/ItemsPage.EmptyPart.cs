namespace BrideZa.Views;

public partial class ItemsPage : ContentPage
{
}
