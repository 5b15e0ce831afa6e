/*
 * Shows the details page for one mod library item, starting from the `ModLibraryDetailsRequest`
 * passed at navigation. `OnNavigatedTo` shows the request's summary at once and then starts a
 * background load. The load reads Modrinth or CurseForge when a project id is known, or first runs
 * a community search to find the project from local lookup data. Every async step checks that its
 * request is still `_currentRequest` before it writes `Details` or `StatusMessage`, because
 * navigating again can replace the request while a load is still running. When the UI language
 * starts with "vi", loaded content is translated and both versions are kept so the toggle command
 * can switch between them. The install command runs the request's own install delegate and then
 * marks every kept version as installed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NovaLauncher.App.Localization;
using NovaLauncher.App.Navigation;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Domain.Enums;
using System.IO;
using System.Text.RegularExpressions;
using NovaLauncher.Application.Models;

namespace NovaLauncher.App.ViewModels;

public sealed partial class ModLibraryItemDetailsViewModel : PageViewModelBase, INavigationParameterReceiver
{
    private readonly IModrinthClient _modrinthClient;
    private readonly ICurseForgeClient _curseForgeClient;
    private readonly ICommunityProjectSearchService _communitySearchService;
    private readonly ILocalizationService _localizationService;
    private readonly IContentTranslationService _translationService;
    /// <summary>
    /// The request now on screen. Async loads compare against it to drop results for an item that
    /// is no longer shown. Install and community resolution replace it with updated copies.
    /// </summary>
    private ModLibraryDetailsRequest? _currentRequest;
    /// <summary>
    /// Both fields are set only after a translation succeeds and are cleared together, so the
    /// toggle works only while both are non-null.
    /// </summary>
    private ModLibraryDetailsViewModel? _originalDetails;
    private ModLibraryDetailsViewModel? _translatedDetails;

    [ObservableProperty]
    private ModLibraryDetailsViewModel details = ModLibraryDetailsViewModel.Empty("Select an item");

    [ObservableProperty]
    private string statusMessage = "No item selected.";

    /// <summary>
    /// Changing this runs `OnIsBusyChanged`, which refreshes `CanInstall`, the install command and
    /// the button text.
    /// </summary>
    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private bool isShowingOriginalContent;

    public ModLibraryItemDetailsViewModel(
        IModrinthClient modrinthClient,
        ICurseForgeClient curseForgeClient,
        ICommunityProjectSearchService communitySearchService,
        ILocalizationService localizationService,
        IContentTranslationService translationService)
        : base("Mod Details", "View detailed information for the selected mod library item.")
    {
        _modrinthClient = modrinthClient;
        _curseForgeClient = curseForgeClient;
        _communitySearchService = communitySearchService;
        _localizationService = localizationService;
        _translationService = translationService;
    }

    /// <summary>
    /// False while any load or install is running, when there is no request, or when the request
    /// itself forbids installing.
    /// </summary>
    public bool CanInstall => !IsBusy && _currentRequest?.CanInstall == true;

    public string InstallButtonText => IsBusy ? Text("ModDetailsInstallingButton") : Text("ModDetailsInstallButton");

    public bool CanToggleOriginalContent => _originalDetails is not null && _translatedDetails is not null;

    public string ToggleOriginalContentButtonText => IsShowingOriginalContent
        ? Text("ModDetailsShowTranslatedButton")
        : Text("ModDetailsShowOriginalButton");

    public void OnNavigatedTo(object? parameter)
    {
        // Clearing the busy flag and the kept translations first stops the previous item's toggle
        // state from carrying over to the new one.
        IsBusy = false;
        ResetContentVersions();
        if (parameter is not ModLibraryDetailsRequest request)
        {
            _currentRequest = null;
            Details = ModLibraryDetailsViewModel.Empty("No item selected");
            StatusMessage = "Open an item from Mod Library to view details.";
            NotifyInstallStateChanged();
            return;
        }

        _currentRequest = request;
        // The summary is shown at once so the page has content while the remote load runs.
        Details = LocalizeStatus(request.Summary);
        // Without a project id there is nothing to fetch directly. The item is either matched
        // through a community search or kept as local details.
        if (string.IsNullOrWhiteSpace(request.ProjectId))
        {
            Details = LocalizeStatus(Details);
            if (request.CanResolveCommunityDetails)
            {
                StatusMessage = "Finding community details...";
                NotifyInstallStateChanged();
                // The task is discarded rather than awaited. The method catches its own errors and
                // reports them through `StatusMessage`.
                _ = ResolveCommunityDetailsAsync(request);
                return;
            }

            StatusMessage = "Showing local details.";
            NotifyInstallStateChanged();
            _ = TranslateDetailsIfNeededAsync(request, "Local details loaded.", CancellationToken.None);
            return;
        }

        switch (request.ProjectSource)
        {
            case CommunityProjectSource.Modrinth:
                StatusMessage = "Loading Modrinth details...";
                NotifyInstallStateChanged();
                _ = LoadModrinthDetailsAsync(request);
                break;
            case CommunityProjectSource.CurseForge:
                StatusMessage = "Loading CurseForge details...";
                NotifyInstallStateChanged();
                _ = LoadCurseForgeDetailsAsync(request);
                break;
            // Any other source has no remote client here, so it is treated like a local item.
            default:
                Details = LocalizeStatus(Details);
                StatusMessage = "Showing local details.";
                NotifyInstallStateChanged();
                _ = TranslateDetailsIfNeededAsync(request, "Local details loaded.", CancellationToken.None);
                break;
        }
    }

    [RelayCommand(CanExecute = nameof(CanInstall))]
    private async Task InstallAsync(CancellationToken cancellationToken)
    {
        // Captures the request so the check after the await refers to this install, even if
        // navigation replaces `_currentRequest` in the meantime.
        var request = _currentRequest;
        if (request?.InstallAsync is null)
        {
            return;
        }

        IsBusy = true;
        StatusMessage = "Installing...";
        try
        {
            // `ConfigureAwait(true)` resumes on the captured context, so the property writes below
            // run on the same context as the caller.
            await request.InstallAsync(cancellationToken).ConfigureAwait(true);
            // The page may show another item by the time the install ends; that item is left as
            // it is. A current request for this item is never null here.
            if (!IsCurrentRequest(request))
            {
                return;
            }

            // The copy marks the item installed and drops its install delegate, so `CanInstall`
            // becomes false and the install cannot run a second time.
            _currentRequest = _currentRequest! with
            {
                IsInstalled = true,
                InstallAsync = null
            };
            // The label is written to the shown details and to both kept versions, so toggling
            // between them does not bring back the old label.
            var installedStatus = Text("ModDetailsInstalledStatus");
            Details = Details with { StatusLabel = installedStatus };
            _originalDetails = _originalDetails is null ? null : _originalDetails with { StatusLabel = installedStatus };
            _translatedDetails = _translatedDetails is null ? null : _translatedDetails with { StatusLabel = installedStatus };
            StatusMessage = "Installed.";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Install canceled.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Install failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
            // `_currentRequest` is not an observable property, so `CanInstall` and the command are
            // refreshed here after it may have been replaced.
            NotifyInstallStateChanged();
        }
    }

    /// <summary>
    /// Unlike `IsCurrentRequest`, staleness here is judged by `ProjectId` alone.
    /// </summary>
    private async Task LoadModrinthDetailsAsync(ModLibraryDetailsRequest request)
    {
        IsBusy = true;
        try
        {
            var project = await _modrinthClient
                .GetProjectAsync(request.ProjectId!)
                .ConfigureAwait(true);

            // Starts empty so `FromProject` still gets a list if the version query fails.
            IReadOnlyList<ModrinthProjectVersion> versions = [];
            try
            {
                versions = await _modrinthClient
                    .GetProjectVersionsAsync(project.ProjectId)
                    .ConfigureAwait(true);
            }
            catch
            {
                // Keep the project details visible even if the compatible-version query is unavailable.
            }

            if (_currentRequest?.ProjectId == request.ProjectId)
            {
                // Status label localization is left to `TranslateDetailsIfNeededAsync`, which
                // starts from `LocalizeStatus(Details)`.
                Details = ModLibraryDetailsViewModel.FromProject(project, request.IsInstalled, request.TypeLabel, request.FilePath, versions);
                StatusMessage = "Modrinth details loaded.";
                await TranslateDetailsIfNeededAsync(request, "Modrinth details loaded.", CancellationToken.None).ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            // On failure the summary stays on screen; only the message changes, and only if this
            // item is still shown.
            if (_currentRequest?.ProjectId == request.ProjectId)
            {
                StatusMessage = "Could not load Modrinth details: " + ex.Message;
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// CurseForge ids are numeric. An id such as "abc" fails `TryParse`, so the summary from the
    /// request is kept and only translated.
    /// </summary>
    private async Task LoadCurseForgeDetailsAsync(ModLibraryDetailsRequest request)
    {
        IsBusy = true;
        try
        {
            if (!int.TryParse(request.ProjectId, out var modId))
            {
                StatusMessage = "Showing CurseForge summary.";
                await TranslateDetailsIfNeededAsync(request, "CurseForge summary loaded.", CancellationToken.None).ConfigureAwait(true);
                return;
            }

            var project = await _curseForgeClient
                .GetProjectAsync(modId)
                .ConfigureAwait(true);

            if (_currentRequest?.ProjectId == request.ProjectId)
            {
                // Unlike the Modrinth path, this path does not fetch a list of versions.
                Details = LocalizeStatus(ModLibraryDetailsViewModel.FromCurseForgeProject(project, request.IsInstalled, request.TypeLabel, request.FilePath));
                StatusMessage = "CurseForge details loaded.";
                await TranslateDetailsIfNeededAsync(request, "CurseForge details loaded.", CancellationToken.None).ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            if (_currentRequest?.ProjectId == request.ProjectId)
            {
                Details = LocalizeStatus(Details);
                StatusMessage = "Could not load CurseForge details: " + ex.Message;
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Matches a local item to a community project. If a match is found, it replaces the current
    /// request and continues with the matching source's full load.
    /// </summary>
    private async Task ResolveCommunityDetailsAsync(ModLibraryDetailsRequest request)
    {
        IsBusy = true;
        try
        {
            var project = await FindBestCommunityProjectAsync(request, CancellationToken.None).ConfigureAwait(true);
            // Staleness here uses `Equals` on the whole request, which is stricter than
            // `IsCurrentRequest`.
            if (!Equals(_currentRequest, request))
            {
                return;
            }

            if (project is null)
            {
                Details = LocalizeStatus(Details);
                StatusMessage = "Showing local details.";
                await TranslateDetailsIfNeededAsync(request, "Local details loaded.", CancellationToken.None).ConfigureAwait(true);
                return;
            }

            // Builds the details from the matched search hit but keeps the local file path, so the
            // page still refers to the file on disk.
            var resolvedDetails = ModLibraryDetailsViewModel
                .FromSummary(ModSearchResultViewModel.From(project), request.TypeLabel)
                with { FilePath = request.FilePath };
            var resolvedRequest = request with
            {
                Summary = resolvedDetails,
                ProjectId = project.ProjectId,
                ProjectSource = project.Source
            };
            // Replacing the request before the load lets the `ProjectId` checks in the load
            // methods, and later installs, see the resolved project.
            _currentRequest = resolvedRequest;
            Details = LocalizeStatus(resolvedDetails);

            switch (project.Source)
            {
                case CommunityProjectSource.Modrinth:
                    StatusMessage = "Loading Modrinth details...";
                    await LoadModrinthDetailsAsync(resolvedRequest).ConfigureAwait(true);
                    break;
                case CommunityProjectSource.CurseForge:
                    StatusMessage = "Loading CurseForge details...";
                    await LoadCurseForgeDetailsAsync(resolvedRequest).ConfigureAwait(true);
                    break;
            }
        }
        catch (Exception ex)
        {
            if (Equals(_currentRequest, request))
            {
                Details = LocalizeStatus(Details);
                StatusMessage = "Showing local details. Community lookup failed: " + ex.Message;
                await TranslateDetailsIfNeededAsync(request, "Local details loaded.", CancellationToken.None).ConfigureAwait(true);
            }
        }
        finally
        {
            IsBusy = false;
            // The request may have been replaced above, so the install state is refreshed here.
            NotifyInstallStateChanged();
        }
    }

    /// <summary>
    /// Searches once for each lookup term, in order, and scores every hit against all of the terms,
    /// not only the term that found it. Returns null when there is no project type or no usable
    /// term. Example: a CurseForge hit whose title contains a term and which lists the requested
    /// version scores 60 + 10 + 1 = 71. An exact Modrinth match on that version scores 120 + 10 + 2
    /// = 132.
    /// </summary>
    private async Task<CommunityProjectSummary?> FindBestCommunityProjectAsync(
        ModLibraryDetailsRequest request,
        CancellationToken cancellationToken)
    {
        // A null `LookupProjectType` fails this pattern, so no search is made.
        if (request.LookupProjectType is not ModProjectType projectType)
        {
            return null;
        }

        var terms = BuildLookupTerms(request).ToList();
        if (terms.Count == 0)
        {
            return null;
        }

        CommunityProjectSummary? bestProject = null;
        var bestScore = 12;
        foreach (var term in terms)
        {
            var hits = await SearchLookupProjectsAsync(request, projectType, term, cancellationToken).ConfigureAwait(true);
            foreach (var project in hits)
            {
                var score = ScoreProjectMatch(project, terms, request.LookupMinecraftVersion);
                // A strict comparison keeps the earliest hit on ties. The starting score of 12 is
                // the most a hit that matched no term can score (version and source bonuses), so
                // only a matching hit becomes a candidate.
                if (score > bestScore)
                {
                    bestScore = score;
                    bestProject = project;
                }
            }
        }

        return bestProject;
    }

    private async Task<IReadOnlyList<CommunityProjectSummary>> SearchLookupProjectsAsync(
        ModLibraryDetailsRequest request,
        ModProjectType projectType,
        string term,
        CancellationToken cancellationToken)
    {
        // Modpacks are searched on Modrinth only, with the first page of 8 hits ranked by
        // relevance.
        if (projectType == ModProjectType.Modpack)
        {
            var response = await _modrinthClient.SearchProjectsAsync(
                new ModrinthSearchRequest(
                    term,
                    ModProjectType.Modpack,
                    request.LookupMinecraftVersion,
                    null,
                    "relevance",
                    null,
                    0,
                    8),
                cancellationToken).ConfigureAwait(true);
            // Each Modrinth hit is mapped to a `CommunityProjectSummary` tagged with the Modrinth
            // source, so scoring treats it like a hit from the community service.
            return response.Hits.Select(project => new CommunityProjectSummary(
                project.ProjectId,
                project.Slug,
                project.Title,
                project.Description,
                project.ProjectType,
                project.Author,
                project.Categories,
                project.Versions,
                project.Downloads,
                project.IconUrl,
                CommunityProjectSource.Modrinth)).ToList();
        }

        var communityResponse = await _communitySearchService.SearchAsync(
            new CommunityProjectSearchRequest(
                term,
                projectType,
                request.LookupMinecraftVersion,
                request.LookupLoaderType is LoaderType.Vanilla ? null : request.LookupLoaderType,
                "relevance",
                null,
                0,
                8),
            cancellationToken).ConfigureAwait(true);
        return communityResponse.Hits;
    }

    /// <summary>
    /// Yields the request's own terms first, then a name taken from the file path. Blank terms are
    /// dropped but duplicates are kept, so the same text can be searched twice.
    /// </summary>
    private static IEnumerable<string> BuildLookupTerms(ModLibraryDetailsRequest request)
    {
        foreach (var term in request.LookupTerms ?? [])
        {
            var normalized = NormalizeLookupTerm(term);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                yield return normalized;
            }
        }

        var fromFile = NormalizeLookupTerm(GetLookupNameFromFile(request.FilePath));
        if (!string.IsNullOrWhiteSpace(fromFile))
        {
            yield return fromFile;
        }
    }

    /// <summary>
    /// Only the best term match counts (120 for an exact match, 60 for containment in either
    /// direction), and it is compared on normalized keys. Example: the title "Just Enough Items"
    /// and the term "just-enough-items" both become "justenoughitems", which scores 120. A version
    /// bonus and a source bonus are then added.
    /// </summary>
    private static int ScoreProjectMatch(
        CommunityProjectSummary project,
        IReadOnlyList<string> lookupTerms,
        string? minecraftVersion)
    {
        var title = NormalizeLookupKey(project.Title);
        var slug = NormalizeLookupKey(project.Slug);
        var score = 0;
        foreach (var term in lookupTerms)
        {
            var normalizedTerm = NormalizeLookupKey(term);
            if (string.IsNullOrWhiteSpace(normalizedTerm))
            {
                continue;
            }

            if (title.Equals(normalizedTerm, StringComparison.OrdinalIgnoreCase) ||
                slug.Equals(normalizedTerm, StringComparison.OrdinalIgnoreCase))
            {
                score = Math.Max(score, 120);
            }
            else if (title.Contains(normalizedTerm, StringComparison.OrdinalIgnoreCase) ||
                     slug.Contains(normalizedTerm, StringComparison.OrdinalIgnoreCase) ||
                     normalizedTerm.Contains(title, StringComparison.OrdinalIgnoreCase) ||
                     normalizedTerm.Contains(slug, StringComparison.OrdinalIgnoreCase))
            {
                score = Math.Max(score, 60);
            }
        }

        // The bonus needs the project to list the exact version string; it does not match on a
        // prefix or a range.
        if (!string.IsNullOrWhiteSpace(minecraftVersion) &&
            project.Versions.Any(version => version.Equals(minecraftVersion, StringComparison.OrdinalIgnoreCase)))
        {
            score += 10;
        }

        // This small bonus only breaks ties between otherwise equal hits, and it favours Modrinth.
        score += project.Source == CommunityProjectSource.Modrinth ? 2 : 1;
        return score;
    }

    /// <summary>
    /// Null or blank input returns empty. Otherwise the input is trimmed and each run of whitespace
    /// becomes one space, so "  Sodium   Extra " becomes "Sodium Extra".
    /// </summary>
    private static string NormalizeLookupTerm(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return Regex.Replace(value.Trim(), "\\s+", " ");
    }

    /// <summary>
    /// Keeps only letters and digits, in lower case, so "Sodium-Extra" and "sodium extra" both
    /// become "sodiumextra".
    /// </summary>
    private static string NormalizeLookupKey(string value)
    {
        return new string(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    }

    /// <summary>
    /// Example: "mods/sodium-fabric-0.5.8+mc1.20.1.jar.disabled" loses ".disabled", then ".jar",
    /// giving "sodium-fabric-0.5.8+mc1.20.1". The loader pass turns "-fabric" into a space. The
    /// version pass removes " 0.5.8+mc1.20.1" to the end of the text. The result is "sodium".
    /// </summary>
    private static string GetLookupNameFromFile(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return string.Empty;
        }

        var fileName = Path.GetFileName(filePath);
        if (fileName.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase))
        {
            fileName = fileName[..^".disabled".Length];
        }

        // The leading separator is consumed but the trailing one is only looked ahead at, so the
        // loader word is replaced by a single space between the parts around it.
        var withoutLoader = Regex.Replace(
            Path.GetFileNameWithoutExtension(fileName),
            "(?i)(^|[-_ .])(fabric|forge|neoforge|quilt)(?=$|[-_ .])",
            " ");
        // A version needs at least one dot, so a bare number such as in "mod-2" is not removed.
        // Everything after a matched version is removed too.
        var withoutVersion = Regex.Replace(
            withoutLoader,
            "(?i)[-_ .]?v?\\d+(?:\\.\\d+)+(?:[-+][\\w.]+)?.*$",
            string.Empty);
        return Regex.Replace(Regex.Replace(withoutVersion, "[-_.]+", " ").Trim(), "\\s+", " ");
    }

    /// <summary>
    /// For languages other than "vi", the status-localized details are shown and any kept versions
    /// are cleared. For "vi", the description, body, metadata and every gallery title and
    /// description are translated one after another, and the page switches to the translated copy
    /// if the request is still current. If any translation fails, the untranslated details are
    /// shown instead.
    /// </summary>
    private async Task TranslateDetailsIfNeededAsync(
        ModLibraryDetailsRequest request,
        string loadedStatusMessage,
        CancellationToken cancellationToken)
    {
        // This snapshot of `Details` is both the original version that is kept and the base of the
        // translated copy.
        var localizedDetails = LocalizeStatus(Details);
        var targetLanguage = GetTargetTranslationLanguage();
        if (targetLanguage is null)
        {
            Details = localizedDetails;
            ResetContentVersions();
            StatusMessage = loadedStatusMessage;
            return;
        }

        try
        {
            StatusMessage = "Translating details...";
            var translatedDescription = await TranslateIfNotBlankAsync(localizedDetails.Description, targetLanguage, cancellationToken);
            var translatedBody = await TranslateIfNotBlankAsync(localizedDetails.Body, targetLanguage, cancellationToken);
            var translatedMetadata = await TranslateIfNotBlankAsync(localizedDetails.Metadata, targetLanguage, cancellationToken);
            var translatedGallery = new List<ModLibraryImageViewModel>(localizedDetails.GalleryImages.Count);
            foreach (var image in localizedDetails.GalleryImages)
            {
                var translatedImage = image with
                {
                    Title = await TranslateIfNotBlankAsync(image.Title, targetLanguage, cancellationToken) ?? string.Empty,
                    Description = await TranslateIfNotBlankAsync(image.Description, targetLanguage, cancellationToken) ?? string.Empty
                };
                translatedGallery.Add(translatedImage);
            }

            // Uses `IsCurrentRequest` rather than `Equals`, so a copy of the request that differs
            // only in other fields, such as after an install, still counts.
            if (IsCurrentRequest(request))
            {
                _originalDetails = localizedDetails;
                _translatedDetails = LocalizeStatus(localizedDetails with
                {
                    Description = translatedDescription,
                    Body = translatedBody,
                    Metadata = translatedMetadata,
                    GalleryImages = translatedGallery
                });
                // The translated copy is shown first; the toggle switches to the original.
                IsShowingOriginalContent = false;
                Details = _translatedDetails;
                StatusMessage = loadedStatusMessage + " Translated.";
            }
        }
        catch
        {
            if (IsCurrentRequest(request))
            {
                Details = localizedDetails;
                ResetContentVersions();
                StatusMessage = loadedStatusMessage + " Translation is unavailable.";
            }
        }
        finally
        {
            // Runs on every path, including when the request is stale, so the toggle button always
            // reflects the kept versions.
            NotifyContentToggleStateChanged();
        }
    }

    private async Task<string?> TranslateIfNotBlankAsync(
        string? text,
        string targetLanguage,
        CancellationToken cancellationToken)
    {
        // Blank or null text is returned as it is, without a call to the translation service.
        return string.IsNullOrWhiteSpace(text)
            ? text
            : await _translationService.TranslateAsync(text, targetLanguage, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Only for languages starting with "vi", this maps the English labels "Installed" and
    /// "Available" (in any case) to localized text. Other labels, and all labels in other
    /// languages, are returned unchanged.
    /// </summary>
    private ModLibraryDetailsViewModel LocalizeStatus(ModLibraryDetailsViewModel details)
    {
        if (!_localizationService.CurrentLanguage.StartsWith("vi", StringComparison.OrdinalIgnoreCase))
        {
            return details;
        }

        var statusLabel = details.StatusLabel.Equals("Installed", StringComparison.OrdinalIgnoreCase)
            ? Text("ModDetailsInstalledStatus")
            : details.StatusLabel.Equals("Available", StringComparison.OrdinalIgnoreCase)
                ? Text("ModDetailsAvailableStatus")
                : details.StatusLabel;

        return details with { StatusLabel = statusLabel };
    }

    /// <summary>
    /// Compares only the project id, the source and the file path, with case-insensitive text
    /// comparisons. Two requests that both have no project id match when their source and path
    /// match.
    /// </summary>
    private bool IsCurrentRequest(ModLibraryDetailsRequest request)
    {
        return _currentRequest is not null &&
               string.Equals(_currentRequest.ProjectId, request.ProjectId, StringComparison.OrdinalIgnoreCase) &&
               _currentRequest.ProjectSource == request.ProjectSource &&
               string.Equals(_currentRequest.FilePath, request.FilePath, StringComparison.OrdinalIgnoreCase);
    }

    private string? GetTargetTranslationLanguage()
    {
        // Vietnamese is the only translation target; every other language returns null, which
        // turns translation off.
        return _localizationService.CurrentLanguage.StartsWith("vi", StringComparison.OrdinalIgnoreCase)
            ? "vi"
            : null;
    }

    private void NotifyInstallStateChanged()
    {
        InstallCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanInstall));
        OnPropertyChanged(nameof(InstallButtonText));
    }

    [RelayCommand(CanExecute = nameof(CanToggleOriginalContent))]
    private void ToggleOriginalContent()
    {
        // The guard protects the null-forgiving reads below in case the command runs while a
        // version is missing.
        if (!CanToggleOriginalContent)
        {
            return;
        }

        IsShowingOriginalContent = !IsShowingOriginalContent;
        Details = IsShowingOriginalContent ? _originalDetails! : _translatedDetails!;
        NotifyContentToggleStateChanged();
    }

    private void ResetContentVersions()
    {
        _originalDetails = null;
        _translatedDetails = null;
        IsShowingOriginalContent = false;
        NotifyContentToggleStateChanged();
    }

    private void NotifyContentToggleStateChanged()
    {
        ToggleOriginalContentCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanToggleOriginalContent));
        OnPropertyChanged(nameof(ToggleOriginalContentButtonText));
    }

    /// <summary>
    /// A partial hook generated by the toolkit, called when `IsBusy` changes.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        NotifyInstallStateChanged();
    }

    /// <summary>
    /// Keeps the toggle button's text in step with the version shown.
    /// </summary>
    partial void OnIsShowingOriginalContentChanged(bool value)
    {
        OnPropertyChanged(nameof(ToggleOriginalContentButtonText));
    }

    /// <summary>
    /// Looks up a localized string by resource key through the localization service.
    /// </summary>
    private string Text(string key)
    {
        return _localizationService.GetString(key);
    }
}
