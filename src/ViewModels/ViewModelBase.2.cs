using CommunityToolkit.Mvvm.ComponentModel;

namespace NovaLauncher.App.ViewModels;

/// <summary>
/// Shared base so every view model raises property change notifications through ObservableObject.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
}
