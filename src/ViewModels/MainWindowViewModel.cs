using CommunityToolkit.Mvvm.Input;
using NovaLauncher.App.Localization;
using NovaLauncher.App.Services;
using NovaLauncher.Application.Interfaces;

namespace NovaLauncher.App.ViewModels;

/// <summary>
/// Loader filter option displayed in the Library toolbar.
/// </summary>
/// <param name="Name">Display name.</param>
/// <param name="LoaderType">Target loader type or <see langword="null" /> for all.</param>
public sealed record LoaderFilterOption(string Name, Domain.Enums.LoaderType? LoaderType);

/// <summary>
/// Sort option displayed in the Library toolbar.
/// </summary>
/// <param name="Name">Display name.</param>
/// <param name="SortMode">Sort mode implemented by the Library.</param>
public sealed record InstanceSortOption(string Name, InstanceSortMode SortMode);

/// <summary>
/// Java runtime option displayed in the per-instance Java picker.
/// </summary>
/// <param name="RuntimeId">Detected runtime ID, or <see langword="null" /> for automatic selection.</param>
/// <param name="Name">Display name shown in the picker.</param>
/// <param name="Detail">Secondary path/status detail.</param>
public sealed record JavaRuntimeChoice(
    Guid? RuntimeId,
    string Name,
    string Detail);

/// <summary>
/// Loader version option displayed when creating a modded instance.
/// </summary>
/// <param name="Version">Loader version string.</param>
/// <param name="IsStable">Whether the version is considered stable.</param>
public sealed record LoaderVersionOption(string Version, bool IsStable)
{
    /// <summary>
    /// Display text; appends "(unstable)" for non-stable versions.
    /// </summary>
    public string DisplayName => IsStable ? Version : $"{Version} (unstable)";
}

/// <summary>
/// Shell view-model: owns the sidebar items and back/home commands, and mirrors the navigation
/// service's current page. Call InitializeAsync once after construction to apply saved settings and
/// open the first page.
/// </summary>
public sealed class MainWindowViewModel : ViewModelBase
{
    private readonly INavigationService _navigationService;
    private readonly ISettingsService _settingsService;
    private readonly IThemeService _themeService;
    private readonly ILocalizationService _localizationService;
    private object? _currentViewModel;
    private NavigationItemViewModel? _selectedNavigationItem;

    public MainWindowViewModel(
        INavigationService navigationService,
        ISettingsService settingsService,
        IThemeService themeService,
        ILocalizationService localizationService,
        ILauncherTaskService launcherTasks,
        LauncherUpdateStatusService launcherUpdateStatus)
    {
        _navigationService = navigationService;
        _settingsService = settingsService;
        _themeService = themeService;
        _localizationService = localizationService;
        LauncherTasks = launcherTasks;
        LauncherUpdateStatus = launcherUpdateStatus;

        _navigationService.CurrentViewModelChanged += OnCurrentViewModelChanged;

        NavigationItems =
        [
            new NavigationItemViewModel("Home", typeof(HomeViewModel)),
            new NavigationItemViewModel("Library", typeof(LibraryViewModel)),
            new NavigationItemViewModel("Mods", typeof(ModsViewModel)),
            new NavigationItemViewModel("Modpacks", typeof(ModpacksViewModel)),
            new NavigationItemViewModel("Downloads", typeof(DownloadsViewModel)),
            new NavigationItemViewModel("Accounts", typeof(AccountsViewModel)),
            new NavigationItemViewModel("Settings", typeof(SettingsViewModel))
        ];

        NavigateCommand = new RelayCommand<NavigationItemViewModel>(Navigate);
        HomeCommand = new RelayCommand(() => _navigationService.NavigateTo<HomeViewModel>());
        // CanExecute reads CanGoBack live; WPF is told to re-check it via NotifyCanExecuteChanged
        // after navigation.
        GoBackCommand = new RelayCommand(
            () => _navigationService.GoBack(),
            () => _navigationService.CanGoBack);
    }

    /// <summary>
    /// Index 0 (Home) is the page InitializeAsync opens on start, so reordering this list changes
    /// the start page.
    /// </summary>
    public IReadOnlyList<NavigationItemViewModel> NavigationItems { get; }

    public IRelayCommand<NavigationItemViewModel> NavigateCommand { get; }

    public IRelayCommand HomeCommand { get; }

    public IRelayCommand GoBackCommand { get; }


    public ILauncherTaskService LauncherTasks { get; }

    public LauncherUpdateStatusService LauncherUpdateStatus { get; }

    /// <summary>
    /// True when the system has client-area animations enabled.
    /// </summary>
    public bool AnimationsEnabled =>
        System.Windows.SystemParameters.ClientAreaAnimation;

    /// <summary>
    /// Currently displayed page view-model.
    /// </summary>
    public object? CurrentViewModel
    {
        get => _currentViewModel;
        private set
        {
            // IsHeaderVisible is derived from CurrentViewModel, so it is re-raised only when the
            // page actually changes.
            if (SetProperty(ref _currentViewModel, value))
            {
                OnPropertyChanged(nameof(IsHeaderVisible));
            }
        }
    }

    /// <summary>
    /// True when the top header should be shown. Hidden on the Home and mod libraries pages.
    /// </summary>
    public bool IsHeaderVisible =>
        CurrentViewModel is not HomeViewModel and not ModLibrariesViewModel;

    /// <summary>
    /// Currently selected sidebar navigation item.
    /// </summary>
    public NavigationItemViewModel? SelectedNavigationItem
    {
        get => _selectedNavigationItem;
        private set => SetProperty(ref _selectedNavigationItem, value);
    }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // ConfigureAwait(true) keeps each continuation on the UI thread, which the language, theme
        // and navigation calls below need.
        var settings = await _settingsService.GetAsync(cancellationToken).ConfigureAwait(true);
        _localizationService.ApplyLanguage(settings.Language);
        await _themeService.ApplyThemeAsync(settings.ThemeMode, cancellationToken).ConfigureAwait(true);
        await _themeService.ApplyColorSchemeAsync(settings.ColorScheme, cancellationToken).ConfigureAwait(true);
        // Runs only after language, theme and colour scheme are applied, so the first page is
        // built with the saved look and strings. Goes through Navigate rather than NavigateTo so
        // the Home sidebar item is also selected.
        Navigate(NavigationItems[0]);
    }

    private void Navigate(NavigationItemViewModel? item)
    {
        // The sidebar can pass null, for example when its selection is cleared; this is ignored
        // and the current selection is kept.
        if (item is null)
        {
            return;
        }

        // Each page type needs its own generic NavigateTo call. An item whose ViewModelType
        // matches no branch is not navigated to but is still marked selected.
        if (item.ViewModelType == typeof(HomeViewModel))
        {
            _navigationService.NavigateTo<HomeViewModel>();
        }
        else if (item.ViewModelType == typeof(LibraryViewModel))
        {
            _navigationService.NavigateTo<LibraryViewModel>();
        }
        else if (item.ViewModelType == typeof(ModsViewModel))
        {
            _navigationService.NavigateTo<ModsViewModel>();
        }
        else if (item.ViewModelType == typeof(ModpacksViewModel))
        {
            _navigationService.NavigateTo<ModpacksViewModel>();
        }
        else if (item.ViewModelType == typeof(DownloadsViewModel))
        {
            _navigationService.NavigateTo<DownloadsViewModel>();
        }
        else if (item.ViewModelType == typeof(AccountsViewModel))
        {
            _navigationService.NavigateTo<AccountsViewModel>();
        }
        else if (item.ViewModelType == typeof(SettingsViewModel))
        {
            _navigationService.NavigateTo<SettingsViewModel>();
        }

        // Only sidebar navigation updates the selection; GoBack and HomeCommand leave
        // SelectedNavigationItem at the last clicked item.
        SelectedNavigationItem = item;
        GoBackCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Raised by the navigation service for every page change, including GoBack and HomeCommand.
    /// CurrentViewModel is updated only here, never directly by Navigate.
    /// </summary>
    private void OnCurrentViewModelChanged(object? sender, EventArgs e)
    {
        CurrentViewModel = _navigationService.CurrentViewModel;
        // GoBack availability depends on the service's history, so the command is re-queried after
        // every page change, including back navigation itself.
        GoBackCommand.NotifyCanExecuteChanged();
    }
}
