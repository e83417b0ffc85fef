namespace BrideZa.Views.Modals;

/// <summary>
/// Shows one image file full screen. Query: image (the file path), title, and deleteAllowed;
/// unless deleteAllowed is "false" a Delete item removes the file and goes back.
/// </summary>
public partial class ImageViewer : ContentPage, IQueryAttributable
{
    string imagePath;

    public ImageViewer()
    {
        InitializeComponent();
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        if (!query.TryGetValue("image", out var image))
            return;

        // Shell hands the values on as they stand in the query string, so escaped paths are
        // unescaped here.
        imagePath = Uri.UnescapeDataString(image.ToString());
        Title = query.TryGetValue("title", out var title) ? Uri.UnescapeDataString(title.ToString()) : "";
        ViewedImage.Source = ImageSource.FromFile(imagePath);

        if (!(query.TryGetValue("deleteAllowed", out var deleteAllowed) && deleteAllowed.ToString() == "false"))
        {
            ToolbarItems.Add(new ToolbarItem("Delete", null, DeleteImage));
        }
    }

    async void DeleteImage()
    {
        if (await DisplayAlert("Delete", "Delete this image?", "Delete", "Cancel"))
        {
            File.Delete(imagePath);
            await Shell.Current.GoToAsync("..");
        }
    }
}
