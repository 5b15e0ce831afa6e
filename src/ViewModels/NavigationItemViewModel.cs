/*
 * Pairs a navigation label with the view model type it stands for.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace NovaLauncher.App.ViewModels;

public sealed record NavigationItemViewModel(string Label, Type ViewModelType);
