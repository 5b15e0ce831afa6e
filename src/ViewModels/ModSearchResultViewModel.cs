/*
 * Wraps one community mod search result for display: fixed project data plus a mutable install
 * state. That state is an installed flag, an installing flag and a trimmed error message, and
 * outside code changes it only through SetInstalled, BeginInstall, EndInstall and SetInstallError.
 * Whenever a value really changes, NotifyInstallStateChanged raises notifications for every
 * derived display property, so bound buttons and status text refresh together. Two static From
 * overloads map summary models into instances and cap the category text at four entries.
 */
using System;
using System.Linq;

namespace NovaLauncher.App.ViewModels;

public sealed class ModSearchResultViewModel : ViewModelBase
{
    private bool _isInstalled;
    private bool _isInstalling;
    private string? _installError;

    public ModSearchResultViewModel(
        string projectId,
        string slug,
        string title,
        string description,
        string author,
        int downloads,
        string categorySummary,
        string? iconUrl,
        NovaLauncher.Application.Models.CommunityProjectSource source = NovaLauncher.Application.Models.CommunityProjectSource.Modrinth,
        string? websiteUrl = null,
        bool isInstalled = false)
    {
        ProjectId = projectId;
        Slug = slug;
        Title = title;
        Description = description;
        Author = author;
        Downloads = downloads;
        CategorySummary = categorySummary;
        IconUrl = iconUrl;
        Source = source;
        WebsiteUrl = websiteUrl;
        _isInstalled = isInstalled;
    }

    public string ProjectId { get; }
    public string Slug { get; }
    public string Title { get; }
    public string Description { get; }
    public string Author { get; }
    public int Downloads { get; }
    public string CategorySummary { get; }
    public string? IconUrl { get; }
    public NovaLauncher.Application.Models.CommunityProjectSource Source { get; }
    /// <summary>
    /// Every source other than CurseForge is labelled "Modrinth".
    /// </summary>
    public string SourceLabel => Source == NovaLauncher.Application.Models.CommunityProjectSource.CurseForge
        ? "CurseForge"
        : "Modrinth";
    public string? WebsiteUrl { get; }
    public bool IsInstallSupported => Source is NovaLauncher.Application.Models.CommunityProjectSource.Modrinth
        or NovaLauncher.Application.Models.CommunityProjectSource.CurseForge;
    /// <summary>
    /// Installing is offered only when the project is not installed, no install is running and the
    /// source is supported.
    /// </summary>
    public bool CanInstall => !IsInstalled && !IsInstalling && IsInstallSupported;

    public bool IsInstalling
    {
        get => _isInstalling;
        private set
        {
            if (SetProperty(ref _isInstalling, value))
            {
                NotifyInstallStateChanged();
            }
        }
    }

    public bool IsInstalled
    {
        get => _isInstalled;
        private set
        {
            if (SetProperty(ref _isInstalled, value))
            {
                // Becoming installed clears any earlier error. The field is written directly here,
                // so HasInstallError must be raised by hand; the InstallStatus refresh comes from
                // NotifyInstallStateChanged below.
                if (value && _installError is not null)
                {
                    _installError = null;
                    OnPropertyChanged(nameof(HasInstallError));
                }

                NotifyInstallStateChanged();
            }
        }
    }

    public bool HasInstallError => !string.IsNullOrWhiteSpace(_installError);
    public bool IsInstallVisible => CanInstall || IsInstalling;
    public bool IsInstallButtonEnabled => CanInstall;
    public bool IsInstallStatusVisible => IsInstalled || HasInstallError;
    public string InstallButtonText => IsInstalling ? Localize("Installing...", "Đang cài...") : Localize("Install", "Cài đặt");
    /// <summary>
    /// The order of checks sets precedence: installed first, then an error message, then "Ready"
    /// for supported sources, otherwise the source label.
    /// </summary>
    public string InstallStatus => IsInstalled
        ? Localize("Installed", "Đã cài")
        : HasInstallError
            ? _installError!
            : IsInstallSupported ? Localize("Ready", "Sẵn sàng") : SourceLabel;
    /// <summary>
    /// N0 adds group separators for the current culture, so 1234567 shows as "1,234,567" under
    /// en-US.
    /// </summary>
    public string Detail => $"{SourceLabel} - {Author} - {Downloads:N0} downloads - {CategorySummary}";
    public string DownloadsDisplay => $"{Downloads:N0} downloads";

    public void SetInstalled(bool isInstalled)
    {
        IsInstalled = isInstalled;
    }

    public void BeginInstall()
    {
        // The previous error is cleared before the installing flag is set, so an earlier failure
        // message does not linger during a new attempt.
        SetInstallError(null);
        IsInstalling = true;
    }

    public void EndInstall()
    {
        IsInstalling = false;
    }

    public void SetInstallError(string? message)
    {
        // Null or whitespace-only messages become null, so HasInstallError turns false. Other
        // messages are trimmed, so "  timeout " is stored as "timeout".
        var normalized = string.IsNullOrWhiteSpace(message) ? null : message.Trim();
        // The field has no property of its own, so HasInstallError is the name passed for the
        // change notification.
        if (SetProperty(ref _installError, normalized, nameof(HasInstallError)))
        {
            NotifyInstallStateChanged();
        }
    }

    private void NotifyInstallStateChanged()
    {
        OnPropertyChanged(nameof(CanInstall));
        OnPropertyChanged(nameof(IsInstallVisible));
        OnPropertyChanged(nameof(IsInstallButtonEnabled));
        OnPropertyChanged(nameof(IsInstallStatusVisible));
        OnPropertyChanged(nameof(InstallButtonText));
        OnPropertyChanged(nameof(InstallStatus));
    }

    public static ModSearchResultViewModel From(NovaLauncher.Application.Models.ModrinthProjectSummary project)
    {
        // An empty list gives "uncategorized". With five categories, only the first four are
        // joined with ", ".
        var categories = project.Categories.Count == 0
            ? "uncategorized"
            : string.Join(", ", project.Categories.Take(4));

        // Modrinth summaries carry no website URL here, and every result starts as not installed
        // until a caller uses SetInstalled.
        return new ModSearchResultViewModel(
            project.ProjectId,
            project.Slug,
            project.Title,
            project.Description,
            project.Author,
            project.Downloads,
            categories,
            project.IconUrl,
            NovaLauncher.Application.Models.CommunityProjectSource.Modrinth);
    }

    public static ModSearchResultViewModel From(NovaLauncher.Application.Models.CommunityProjectSummary project)
    {
        var categories = project.Categories.Count == 0
            ? "uncategorized"
            : string.Join(", ", project.Categories.Take(4));

        // The source and website URL come from the summary, so CurseForge results keep their own
        // label and link.
        return new ModSearchResultViewModel(
            project.ProjectId,
            project.Slug,
            project.Title,
            project.Description,
            project.Author,
            project.Downloads,
            categories,
            project.IconUrl,
            project.Source,
            project.WebsiteUrl);
    }
}
