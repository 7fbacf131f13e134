/*
 * Base view model that inherits property change notification from ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PicSmaller.ViewModels;

public class ViewModelBase : ObservableObject
{
}
