/*
 * View model for products that exposes one bindable text property, initialised to a product-name
 * label.
 */
using CommunityToolkit.Mvvm.ComponentModel;
namespace PersonalRechnung.ViewModels;

/// <summary>
/// Products ViewModel.
/// </summary>
public partial class ProductsViewModel : ViewModelBase
{
    [ObservableProperty] private string _greetings = "Produktname";
}
