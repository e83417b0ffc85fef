/*
 * An empty view model whose only member is a constructor that does nothing.
 */
namespace BrideZa.ViewModels
{
    public class NewBoundaryViewModel
    {
        public NewBoundaryViewModel() { 
        
        }
    }
}
