/*
 * Empty view model with only a parameterless constructor and no state.
 */
namespace Obtalia.Map2Plan.FileUploader.ViewModels;

public class MainWindowViewModel
{
    public MainWindowViewModel()
    {

    }
}
