/*
 * Code-behind for a tabbed library page with community and installed lists for modpacks, mods,
 * resource packs and shader packs, plus worlds and servers lists. It forwards search, paging and
 * item clicks to the ModLibrariesViewModel, and saves each community list's scroll offset into
 * that view model. The list selections and offsets are restored after the page loads. Wheel and
 * keyboard input over the lists is turned into eased scrolling, with one timer-driven
 * SmoothScrollState per ScrollViewer. The _isRestoringListState flag links restoring and
 * scrolling: while it is set, the ScrollChanged handlers neither save offsets nor load more
 * results.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NovaLauncher.App.ViewModels;

namespace NovaLauncher.App.Views.Pages;

public partial class ModLibrariesPage : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Distance from the bottom of the extent, in the ScrollViewer's offset units, at which the
    /// next page of results is requested.
    /// </summary>
    private const double LoadMoreThreshold = 48.0;
    /// <summary>
    /// Share of the viewport height that PageUp and PageDown move. GetKeyboardPageScrollFraction
    /// clamps it to [0.2, 1.0].
    /// </summary>
    private const double BaseKeyboardPageScrollFraction = 0.86;
    /// <summary>
    /// Line count used when the DataContext is not a ModLibrariesViewModel, so the user's
    /// configured count is unavailable.
    /// </summary>
    private const int DefaultScrollLineCount = 1;
    /// <summary>
    /// Fraction of the remaining distance covered on each smooth-scroll tick.
    /// </summary>
    private const double SmoothScrollEasing = 0.28;
    /// <summary>
    /// Set only while RestoreCommunityListState runs. The ScrollChanged handlers check it so that
    /// scrolls caused by the restore neither overwrite the saved offsets nor trigger loading.
    /// </summary>
    private bool _isRestoringListState;
    /// <summary>
    /// Cached outer ScrollViewer that contains the whole page; see GetPageScrollViewer.
    /// </summary>
    private ScrollViewer? _pageScrollViewer;
    /// <summary>
    /// Holds the single open tools window, so a repeated click activates it instead of opening a
    /// second one. It is cleared when the window closes.
    /// </summary>
    private InstanceToolsWindow? _instanceToolsWindow;
    /// <summary>
    /// One easing timer and target per ScrollViewer that has been smooth-scrolled. Entries are
    /// created lazily by SmoothScrollTo and are all dropped on Unloaded.
    /// </summary>
    private readonly Dictionary<ScrollViewer, SmoothScrollState> _smoothScrollStates = new();
    /// <summary>
    /// About one tick per frame at 60 Hz.
    /// </summary>
    private static readonly TimeSpan SmoothScrollInterval = TimeSpan.FromMilliseconds(16);

    public ModLibrariesPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Startup order is yield, queue the restore, initialize the active tab's data, then queue
    /// focus. Focus is queued last so it lands on a list of the tab that has just been initialized.
    /// </summary>
    private async void ModLibrariesPage_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ModLibrariesViewModel viewModel)
        {
            return;
        }

        // Awaiting at Background priority lets higher-priority dispatcher work, such as layout and
        // rendering of the new page, run first.
        await Dispatcher.Yield(DispatcherPriority.Background);
        // The restore is queued before initialization starts, so the saved offsets are reapplied
        // at the priorities chosen in QueueRestoreListState.
        QueueRestoreListState(viewModel);
        await viewModel.InitializeActiveCategoryAsync().ConfigureAwait(true);
        QueueFocusKeyboardScrollTarget(viewModel);
    }

    /// <summary>
    /// Stops every running easing timer so none keeps ticking against a ScrollViewer that is no
    /// longer shown. Clearing the map means the next scroll builds fresh states.
    /// </summary>
    private void ModLibrariesPage_Unloaded(object sender, RoutedEventArgs e)
    {
        foreach (SmoothScrollState state in _smoothScrollStates.Values)
        {
            state.Timer.Stop();
        }

        _smoothScrollStates.Clear();
    }

    /// <summary>
    /// Opens a modeless window bound to the same view model, owned by the window that hosts this
    /// page.
    /// </summary>
    private void OnOpenInstanceToolsClick(object sender, RoutedEventArgs e)
    {
        // A window that is still visible is only brought to the front.
        if (_instanceToolsWindow is { IsVisible: true })
        {
            _instanceToolsWindow.Activate();
            return;
        }

        if (DataContext is not ModLibrariesViewModel viewModel)
        {
            return;
        }

        _instanceToolsWindow = new InstanceToolsWindow(viewModel)
        {
            Owner = Window.GetWindow(this)
        };
        // Resetting the field on close lets the next click create a new window rather than reuse a
        // closed one.
        _instanceToolsWindow.Closed += (_, _) => _instanceToolsWindow = null;
        _instanceToolsWindow.Show();
    }

    /// <summary>
    /// Replaces the ListBox's own wheel scrolling with an eased scroll of GetScrollLineCount units
    /// per notch. Lists that cannot scroll are left alone, so the wheel event can reach the outer
    /// page.
    /// </summary>
    private void OnScrollableListPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not ListBox listBox)
        {
            return;
        }

        if (FindDescendant<ScrollViewer>(listBox) is not { ScrollableHeight: > 0 } scrollViewer)
        {
            return;
        }

        // Focusing the wheeled list lets later arrow and page keys scroll that same list.
        listBox.Focus();
        // The event is marked handled before the zero-delta check, so even a zero delta is kept
        // from the default list scrolling.
        e.Handled = true;

        // Wheel up gives a positive Delta, so direction 1 lowers the offset and moves the view up.
        // For example, with 3 lines at offset 40 the target is 37.
        int direction = Math.Sign(e.Delta);
        if (direction == 0)
        {
            return;
        }

        SmoothScrollTo(scrollViewer, scrollViewer.VerticalOffset - direction * GetScrollLineCount());
    }

    /// <summary>
    /// Handles scroll keys inside a scrollable list. Any key that GetKeyboardScrollTarget does not
    /// map is passed on unhandled.
    /// </summary>
    private void OnScrollableListPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not ListBox listBox)
        {
            return;
        }

        if (FindDescendant<ScrollViewer>(listBox) is not { ScrollableHeight: > 0 } scrollViewer)
        {
            return;
        }

        if (GetKeyboardScrollTarget(scrollViewer, e.Key) is not { } targetOffset)
        {
            return;
        }

        e.Handled = true;
        SmoothScrollTo(scrollViewer, targetOffset);
    }

    /// <summary>
    /// Page-wide fallback for scroll keys that no list handled. It finds a list to scroll even when
    /// focus is outside the lists.
    /// </summary>
    private void OnPagePreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys are left alone when they are not scroll keys or when they come from a text box,
        // combo box, slider, scrollbar or menu item, so those controls keep their own arrow and
        // Home/End behavior.
        if (e.Handled || !IsKeyboardScrollKey(e.Key) || ShouldPreserveFocusedControlKeys(e.OriginalSource))
        {
            return;
        }

        // The resolved list also receives focus, inside ResolveKeyboardScrollViewer.
        if (ResolveKeyboardScrollViewer(e.OriginalSource) is not { } scrollViewer ||
            GetKeyboardScrollTarget(scrollViewer, e.Key) is not { } targetOffset)
        {
            return;
        }

        e.Handled = true;
        SmoothScrollTo(scrollViewer, targetOffset);
    }

    /// <summary>
    /// Runs a search when Enter is pressed in a search box. The box's Tag names which section's
    /// SearchCommand runs.
    /// </summary>
    private async void OnSearchTextBoxPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter ||
            DataContext is not ModLibrariesViewModel viewModel ||
            sender is not FrameworkElement element ||
            element.Tag is not string area)
        {
            return;
        }

        // Enter is marked handled even when the Tag matches no case or the command cannot execute.
        e.Handled = true;
        switch (area)
        {
            case "Modpacks":
                if (viewModel.Modpacks.SearchCommand.CanExecute(null))
                {
                    await viewModel.Modpacks.SearchCommand.ExecuteAsync(null).ConfigureAwait(true);
                }

                break;
            case "Mods":
                if (viewModel.Mods.SearchCommand.CanExecute(null))
                {
                    await viewModel.Mods.SearchCommand.ExecuteAsync(null).ConfigureAwait(true);
                }

                break;
            case "ResourcePacks":
                if (viewModel.ResourcePacks.SearchCommand.CanExecute(null))
                {
                    await viewModel.ResourcePacks.SearchCommand.ExecuteAsync(null).ConfigureAwait(true);
                }

                break;
            case "ShaderPacks":
                if (viewModel.ShaderPacks.SearchCommand.CanExecute(null))
                {
                    await viewModel.ShaderPacks.SearchCommand.ExecuteAsync(null).ConfigureAwait(true);
                }

                break;
        }
    }

    /// <summary>
    /// Returns true only when scrolling downward and the viewport's bottom edge is within
    /// LoadMoreThreshold of the extent's end. For example, offset 900 plus viewport 400 gives 1300,
    /// which is at least 1340 − 48 = 1292, so the result is true.
    /// </summary>
    private static bool ShouldLoadMore(ScrollChangedEventArgs e)
    {
        // Upward or zero moves and an unmeasured viewport never request more results.
        if (e.VerticalChange <= 0 || e.ViewportHeight <= 0)
        {
            return false;
        }

        return e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - LoadMoreThreshold;
    }

    /// <summary>
    /// This handler and the three below follow the same pattern. Each records the list's offset in
    /// the view model on every scroll, then asks for the next page when ShouldLoadMore agrees and
    /// the command can run.
    /// </summary>
    private async void OnCommunityModpacksScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (DataContext is not ModLibrariesViewModel viewModel || _isRestoringListState)
        {
            return;
        }

        // Saved on each change, so returning to the page can restore the last position even
        // without an item click.
        viewModel.CommunityModpacksScrollOffset = e.VerticalOffset;

        if (!ShouldLoadMore(e))
        {
            return;
        }

        if (viewModel.Modpacks.LoadMoreResultsCommand.CanExecute(null))
        {
            await viewModel.Modpacks.LoadMoreResultsCommand.ExecuteAsync(null).ConfigureAwait(true);
        }
    }

    private async void OnCommunityModsScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (DataContext is not ModLibrariesViewModel viewModel || _isRestoringListState)
        {
            return;
        }

        viewModel.CommunityModsScrollOffset = e.VerticalOffset;

        if (!ShouldLoadMore(e))
        {
            return;
        }

        if (viewModel.Mods.LoadMoreResultsCommand.CanExecute(null))
        {
            await viewModel.Mods.LoadMoreResultsCommand.ExecuteAsync(null).ConfigureAwait(true);
        }
    }

    private async void OnCommunityResourcePacksScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (DataContext is not ModLibrariesViewModel viewModel || _isRestoringListState)
        {
            return;
        }

        viewModel.CommunityResourcePacksScrollOffset = e.VerticalOffset;

        if (!ShouldLoadMore(e))
        {
            return;
        }

        if (viewModel.ResourcePacks.LoadMoreResultsCommand.CanExecute(null))
        {
            await viewModel.ResourcePacks.LoadMoreResultsCommand.ExecuteAsync(null).ConfigureAwait(true);
        }
    }

    private async void OnCommunityShaderPacksScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (DataContext is not ModLibrariesViewModel viewModel || _isRestoringListState)
        {
            return;
        }

        viewModel.CommunityShaderPacksScrollOffset = e.VerticalOffset;

        if (!ShouldLoadMore(e))
        {
            return;
        }

        if (viewModel.ShaderPacks.LoadMoreResultsCommand.CanExecute(null))
        {
            await viewModel.ShaderPacks.LoadMoreResultsCommand.ExecuteAsync(null).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// This item-click handler and the ones below skip clicks on interactive child controls. Each
    /// saves all scroll offsets first, so the detail view can later return to the same positions.
    /// </summary>
    private void OnInstalledModpackItemMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (ShouldIgnoreItemClick(e.OriginalSource))
        {
            return;
        }

        if (DataContext is not ModLibrariesViewModel viewModel ||
            sender is not FrameworkElement element ||
            element.DataContext is not ModpackSummaryViewModel item)
        {
            return;
        }

        CaptureCommunityScrollOffsets(viewModel);
        viewModel.Modpacks.OpenModpackDetailsCommand.Execute(item);
    }

    private void OnCommunityModpackItemMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (ShouldIgnoreItemClick(e.OriginalSource))
        {
            return;
        }

        if (DataContext is not ModLibrariesViewModel viewModel ||
            sender is not FrameworkElement element ||
            element.DataContext is not ModSearchResultViewModel item)
        {
            return;
        }

        // Selecting the clicked result first lets RestoreListState scroll it back into view on
        // return.
        viewModel.Modpacks.SelectedResult = item;
        CaptureCommunityScrollOffsets(viewModel);
        viewModel.Modpacks.OpenResultDetailsCommand.Execute(item);
    }

    private void OnInstalledModItemMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (ShouldIgnoreItemClick(e.OriginalSource))
        {
            return;
        }

        if (DataContext is not ModLibrariesViewModel viewModel ||
            sender is not FrameworkElement element ||
            element.DataContext is not InstalledModViewModel item)
        {
            return;
        }

        CaptureCommunityScrollOffsets(viewModel);
        viewModel.Mods.OpenInstalledModDetailsCommand.Execute(item);
    }

    /// <summary>
    /// Runs on the preview of a right press, so the item is already the selected installed mod
    /// before the press goes on to later handlers. The same holds for the resource pack and shader
    /// pack versions below.
    /// </summary>
    private void OnInstalledModItemPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not ModLibrariesViewModel viewModel ||
            sender is not FrameworkElement element ||
            element.DataContext is not InstalledModViewModel item)
        {
            return;
        }

        viewModel.Mods.SelectedInstalledMod = item;
    }

    private void OnCommunityModItemMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (ShouldIgnoreItemClick(e.OriginalSource))
        {
            return;
        }

        if (DataContext is not ModLibrariesViewModel viewModel ||
            sender is not FrameworkElement element ||
            element.DataContext is not ModSearchResultViewModel item)
        {
            return;
        }

        viewModel.Mods.SelectedResult = item;
        CaptureCommunityScrollOffsets(viewModel);
        viewModel.Mods.OpenResultDetailsCommand.Execute(item);
    }

    private void OnInstalledResourcePackItemMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (ShouldIgnoreItemClick(e.OriginalSource))
        {
            return;
        }

        if (DataContext is not ModLibrariesViewModel viewModel ||
            sender is not FrameworkElement element ||
            element.DataContext is not InstalledResourcePackViewModel item)
        {
            return;
        }

        CaptureCommunityScrollOffsets(viewModel);
        viewModel.ResourcePacks.OpenInstalledResourcePackDetailsCommand.Execute(item);
    }

    private void OnInstalledResourcePackItemPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not ModLibrariesViewModel viewModel ||
            sender is not FrameworkElement element ||
            element.DataContext is not InstalledResourcePackViewModel item)
        {
            return;
        }

        viewModel.ResourcePacks.SelectedInstalledResourcePack = item;
    }

    private void OnCommunityResourcePackItemMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (ShouldIgnoreItemClick(e.OriginalSource))
        {
            return;
        }

        if (DataContext is not ModLibrariesViewModel viewModel ||
            sender is not FrameworkElement element ||
            element.DataContext is not ModSearchResultViewModel item)
        {
            return;
        }

        viewModel.ResourcePacks.SelectedResult = item;
        CaptureCommunityScrollOffsets(viewModel);
        viewModel.ResourcePacks.OpenResultDetailsCommand.Execute(item);
    }

    private void OnInstalledShaderPackItemMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (ShouldIgnoreItemClick(e.OriginalSource))
        {
            return;
        }

        if (DataContext is not ModLibrariesViewModel viewModel ||
            sender is not FrameworkElement element ||
            element.DataContext is not InstalledShaderPackViewModel item)
        {
            return;
        }

        CaptureCommunityScrollOffsets(viewModel);
        viewModel.ShaderPacks.OpenInstalledShaderPackDetailsCommand.Execute(item);
    }

    private void OnInstalledShaderPackItemPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not ModLibrariesViewModel viewModel ||
            sender is not FrameworkElement element ||
            element.DataContext is not InstalledShaderPackViewModel item)
        {
            return;
        }

        viewModel.ShaderPacks.SelectedInstalledShaderPack = item;
    }

    private void OnCommunityShaderPackItemMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (ShouldIgnoreItemClick(e.OriginalSource))
        {
            return;
        }

        if (DataContext is not ModLibrariesViewModel viewModel ||
            sender is not FrameworkElement element ||
            element.DataContext is not ModSearchResultViewModel item)
        {
            return;
        }

        viewModel.ShaderPacks.SelectedResult = item;
        CaptureCommunityScrollOffsets(viewModel);
        viewModel.ShaderPacks.OpenResultDetailsCommand.Execute(item);
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element. Clicks that land inside a button, text
    /// box, combo box or scrollbar must not also open the row's details.
    /// </summary>
    private static bool ShouldIgnoreItemClick(object originalSource)
    {
        DependencyObject? current = originalSource as DependencyObject;
        while (current is not null)
        {
            if (current is ButtonBase or
                TextBoxBase or
                ComboBox or
                ScrollBar)
            {
                return true;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return false;
    }

    /// <summary>
    /// The same restore is queued three times, at Loaded, ContextIdle and ApplicationIdle priority.
    /// Whichever pass runs after the lists have generated their content and reached their full
    /// height is the one that takes effect.
    /// </summary>
    private void QueueRestoreListState(ModLibrariesViewModel viewModel)
    {
        Dispatcher.BeginInvoke(new Action(() => RestoreCommunityListState(viewModel)), DispatcherPriority.Loaded);
        Dispatcher.BeginInvoke(new Action(() => RestoreCommunityListState(viewModel)), DispatcherPriority.ContextIdle);
        Dispatcher.BeginInvoke(new Action(() => RestoreCommunityListState(viewModel)), DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Runs at Input priority, after the pending layout work. It gives keyboard scrolling a target
    /// without the user having to click first.
    /// </summary>
    private void QueueFocusKeyboardScrollTarget(ModLibrariesViewModel viewModel)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Focus that is already inside the page, such as a search box the user is typing in,
            // is not taken away.
            if (IsKeyboardFocusWithin)
            {
                return;
            }

            // Picks the first default list for the selected tab. When the tab has none, the page
            // itself takes focus.
            ListBox? target = GetDefaultKeyboardScrollList(viewModel);
            if (target is not null)
            {
                target.Focus();
            }
            else
            {
                Focus();
            }
        }), DispatcherPriority.Input);
    }

    /// <summary>
    /// Reapplies each community list's selection and offset, then the outer page offset. This
    /// method can run up to three times per load.
    /// </summary>
    private void RestoreCommunityListState(ModLibrariesViewModel viewModel)
    {
        // try/finally ensures an exception cannot leave the flag set, which would stop all later
        // offset saving and loading.
        _isRestoringListState = true;
        try
        {
            RestoreListState(CommunityModpacksList, viewModel.Modpacks.SelectedResult, viewModel.CommunityModpacksScrollOffset);
            RestoreListState(CommunityModsList, viewModel.Mods.SelectedResult, viewModel.CommunityModsScrollOffset);
            RestoreListState(CommunityResourcePacksList, viewModel.ResourcePacks.SelectedResult, viewModel.CommunityResourcePacksScrollOffset);
            RestoreListState(CommunityShaderPacksList, viewModel.ShaderPacks.SelectedResult, viewModel.CommunityShaderPacksScrollOffset);
            RestorePageOffset(viewModel.PageScrollOffset);
        }
        finally
        {
            _isRestoringListState = false;
        }
    }

    /// <summary>
    /// Copies the current offsets of the four community lists and the outer page into the view
    /// model. A list without a ScrollViewer saves 0.
    /// </summary>
    private void CaptureCommunityScrollOffsets(ModLibrariesViewModel viewModel)
    {
        viewModel.CommunityModpacksScrollOffset = GetVerticalOffset(CommunityModpacksList);
        viewModel.CommunityModsScrollOffset = GetVerticalOffset(CommunityModsList);
        viewModel.CommunityResourcePacksScrollOffset = GetVerticalOffset(CommunityResourcePacksList);
        viewModel.CommunityShaderPacksScrollOffset = GetVerticalOffset(CommunityShaderPacksList);
        // When no page ScrollViewer is found, the previously saved page offset is kept.
        viewModel.PageScrollOffset = GetPageScrollViewer()?.VerticalOffset ?? viewModel.PageScrollOffset;
    }

    /// <summary>
    /// An offset of 0 or less means there is nothing to restore, and the page stays where it is.
    /// </summary>
    private void RestorePageOffset(double offset)
    {
        if (offset <= 0 || GetPageScrollViewer() is not { } scrollViewer)
        {
            return;
        }

        // UpdateLayout refreshes ScrollableHeight before the offset is clamped to it. For example,
        // a saved 900 with a scrollable height of 600 scrolls to 600.
        scrollViewer.UpdateLayout();
        scrollViewer.ScrollToVerticalOffset(Math.Min(offset, scrollViewer.ScrollableHeight));
    }

    /// <summary>
    /// The list scrolls to the selected item first, then to the saved offset if one was saved. The
    /// offset wins when both apply. UpdateLayout forces generated containers and a correct
    /// ScrollableHeight before the offset is clamped to it, and applies the scroll at once, so its
    /// ScrollChanged arrives while the restore flag is still set.
    /// </summary>
    private static void RestoreListState(ListBox listBox, object? selectedItem, double offset)
    {
        listBox.UpdateLayout();
        if (selectedItem is not null)
        {
            listBox.ScrollIntoView(selectedItem);
            listBox.UpdateLayout();
        }

        if (offset <= 0 || FindDescendant<ScrollViewer>(listBox) is not { } scrollViewer)
        {
            return;
        }

        scrollViewer.ScrollToVerticalOffset(Math.Min(offset, scrollViewer.ScrollableHeight));
        scrollViewer.UpdateLayout();
    }

    /// <summary>
    /// Turns a scroll key into an absolute target offset, or null for keys not handled. Relative
    /// targets can fall outside [0, ScrollableHeight]; SmoothScrollTo clamps them.
    /// </summary>
    private double? GetKeyboardScrollTarget(ScrollViewer scrollViewer, Key key)
    {
        double smallScroll = GetKeyboardSmallScrollAmount();
        // A page move is 86% of the viewport but never smaller than a line step. For example, a
        // viewport of 500 with 3 lines gives max(3, 430) = 430.
        double pageScroll = Math.Max(smallScroll, scrollViewer.ViewportHeight * GetKeyboardPageScrollFraction());

        return key switch
        {
            Key.Down => scrollViewer.VerticalOffset + smallScroll,
            Key.Up => scrollViewer.VerticalOffset - smallScroll,
            Key.PageDown => scrollViewer.VerticalOffset + pageScroll,
            Key.PageUp => scrollViewer.VerticalOffset - pageScroll,
            Key.Home => 0,
            Key.End => scrollViewer.ScrollableHeight,
            _ => null
        };
    }

    /// <summary>
    /// Takes the candidates in priority order and returns the first whose ScrollViewer can scroll.
    /// That list is focused so later keys go to it directly. Returns null when no candidate can
    /// scroll.
    /// </summary>
    private ScrollViewer? ResolveKeyboardScrollViewer(object originalSource)
    {
        foreach (ListBox listBox in GetKeyboardScrollCandidates(originalSource))
        {
            if (FindDescendant<ScrollViewer>(listBox) is not { ScrollableHeight: > 0 } scrollViewer)
            {
                continue;
            }

            listBox.Focus();
            return scrollViewer;
        }

        return null;
    }

    /// <summary>
    /// Lazily yields lists in this order: the list containing the key source, lists holding
    /// keyboard focus, lists under the mouse, then the selected tab's default lists. Because it is
    /// lazy, the search stops at the first usable list.
    /// </summary>
    private IEnumerable<ListBox> GetKeyboardScrollCandidates(object originalSource)
    {
        // Tracks lists already yielded, so a list that matches several rules is offered only once.
        HashSet<ListBox> yielded = [];

        if (originalSource is DependencyObject dependencyObject &&
            FindAncestorOrSelf<ListBox>(dependencyObject) is { } sourceList &&
            yielded.Add(sourceList))
        {
            yield return sourceList;
        }

        foreach (ListBox listBox in GetAllKeyboardScrollLists())
        {
            if (listBox.IsKeyboardFocusWithin && yielded.Add(listBox))
            {
                yield return listBox;
            }
        }

        foreach (ListBox listBox in GetAllKeyboardScrollLists())
        {
            if (listBox.IsMouseOver && yielded.Add(listBox))
            {
                yield return listBox;
            }
        }

        // Without the expected view model there are no tab defaults, so the sequence ends here.
        if (DataContext is not ModLibrariesViewModel viewModel)
        {
            yield break;
        }

        foreach (ListBox listBox in GetDefaultKeyboardScrollLists(viewModel))
        {
            if (yielded.Add(listBox))
            {
                yield return listBox;
            }
        }
    }

    private IEnumerable<ListBox> GetAllKeyboardScrollLists()
    {
        yield return ImportedModpacksList;
        yield return CommunityModpacksList;
        yield return InstalledModsList;
        yield return CommunityModsList;
        yield return InstalledResourcePacksList;
        yield return CommunityResourcePacksList;
        yield return InstalledShaderPacksList;
        yield return CommunityShaderPacksList;
        yield return WorldsList;
        yield return ServersList;
    }

    private ListBox? GetDefaultKeyboardScrollList(ModLibrariesViewModel viewModel)
    {
        return GetDefaultKeyboardScrollLists(viewModel).FirstOrDefault();
    }

    /// <summary>
    /// Maps the tab index to its lists, with the community list ahead of the installed or imported
    /// one. An index outside 0–5 yields no lists.
    /// </summary>
    private IEnumerable<ListBox> GetDefaultKeyboardScrollLists(ModLibrariesViewModel viewModel)
    {
        return viewModel.SelectedTabIndex switch
        {
            0 => [CommunityModpacksList, ImportedModpacksList],
            1 => [CommunityModsList, InstalledModsList],
            2 => [CommunityResourcePacksList, InstalledResourcePacksList],
            3 => [CommunityShaderPacksList, InstalledShaderPacksList],
            4 => [WorldsList],
            5 => [ServersList],
            _ => []
        };
    }

    private static bool IsKeyboardScrollKey(Key key)
    {
        return key is Key.Up or Key.Down or Key.PageUp or Key.PageDown or Key.Home or Key.End;
    }

    /// <summary>
    /// Returns true when the key source is inside a control that uses these keys itself. Meeting a
    /// ListBox first returns false, so a list's own items never keep the keys from scrolling.
    /// </summary>
    private static bool ShouldPreserveFocusedControlKeys(object originalSource)
    {
        DependencyObject? current = originalSource as DependencyObject;
        while (current is not null)
        {
            if (current is TextBoxBase or
                ComboBox or
                Slider or
                ScrollBar or
                MenuItem)
            {
                return true;
            }

            if (current is ListBox)
            {
                return false;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return false;
    }

    private double GetKeyboardSmallScrollAmount()
    {
        return GetScrollLineCount();
    }

    private double GetKeyboardPageScrollFraction()
    {
        // With the constant at 0.86 the clamp leaves it unchanged. The clamp only takes effect if
        // the constant falls outside [0.2, 1.0].
        return Math.Clamp(BaseKeyboardPageScrollFraction, 0.2, 1.0);
    }

    /// <summary>
    /// Scroll step for both the wheel and the arrow keys, taken from the user's setting. For
    /// example, 0 becomes 1 and 50 becomes 20.
    /// </summary>
    private int GetScrollLineCount()
    {
        if (DataContext is not ModLibrariesViewModel viewModel)
        {
            return DefaultScrollLineCount;
        }

        return Math.Clamp(viewModel.ModLibraryScrollLineCount, 1, 20);
    }

    private void SmoothScrollTo(ScrollViewer scrollViewer, double targetOffset)
    {
        // The target is clamped to [0, ScrollableHeight] so easing never aims past the ends. A gap
        // under half a unit is applied at once without starting a timer, and a running one is
        // stopped so it does not carry on towards its old target.
        double clampedTarget = Math.Clamp(targetOffset, 0, scrollViewer.ScrollableHeight);
        if (Math.Abs(clampedTarget - scrollViewer.VerticalOffset) < 0.5)
        {
            scrollViewer.ScrollToVerticalOffset(clampedTarget);
            if (_smoothScrollStates.TryGetValue(scrollViewer, out SmoothScrollState? running))
            {
                running.Timer.Stop();
            }

            return;
        }

        // The state and timer for a ScrollViewer are created once and then reused. The Tick
        // handler captures that ScrollViewer.
        if (!_smoothScrollStates.TryGetValue(scrollViewer, out SmoothScrollState? state))
        {
            var timer = new DispatcherTimer(DispatcherPriority.Render, Dispatcher)
            {
                Interval = SmoothScrollInterval
            };
            state = new SmoothScrollState(timer, clampedTarget);
            timer.Tick += (_, _) => AdvanceSmoothScroll(scrollViewer);
            _smoothScrollStates[scrollViewer] = state;
        }

        // A new target while a scroll is running only changes the destination, so the motion
        // continues smoothly from the current position instead of restarting.
        state.TargetOffset = clampedTarget;
        if (!state.Timer.IsEnabled)
        {
            state.Timer.Start();
        }
    }

    /// <summary>
    /// One easing step per tick, moving 28% of the remaining distance. For example, going from 0 to
    /// 100 the steps reach 28, then 48.16, then 62.68, and so on.
    /// </summary>
    private void AdvanceSmoothScroll(ScrollViewer scrollViewer)
    {
        // A tick that arrives after Unloaded cleared the map finds no state and does nothing.
        if (!_smoothScrollStates.TryGetValue(scrollViewer, out SmoothScrollState? state))
        {
            return;
        }

        double currentOffset = scrollViewer.VerticalOffset;
        double delta = state.TargetOffset - currentOffset;
        // Within one unit the scroll snaps to the target and the timer stops. Without the snap,
        // the geometric steps would keep moving by ever smaller amounts.
        if (Math.Abs(delta) <= 1.0)
        {
            scrollViewer.ScrollToVerticalOffset(state.TargetOffset);
            state.Timer.Stop();
            return;
        }

        scrollViewer.ScrollToVerticalOffset(currentOffset + delta * SmoothScrollEasing);
    }

    /// <summary>
    /// Per-ScrollViewer easing data: a timer owned by this page and the current destination offset.
    /// </summary>
    private sealed class SmoothScrollState
    {
        public SmoothScrollState(DispatcherTimer timer, double targetOffset)
        {
            Timer = timer;
            TargetOffset = targetOffset;
        }

        public DispatcherTimer Timer { get; }

        public double TargetOffset { get; set; }
    }

    /// <summary>
    /// Returns 0 when the list has no ScrollViewer yet, for example before its template is applied.
    /// </summary>
    private static double GetVerticalOffset(ListBox listBox)
    {
        return FindDescendant<ScrollViewer>(listBox)?.VerticalOffset ?? 0;
    }

    /// <summary>
    /// The result is cached once found. A null result is not cached, so the search runs again on
    /// the next call.
    /// </summary>
    private ScrollViewer? GetPageScrollViewer()
    {
        _pageScrollViewer ??= FindAncestor<ScrollViewer>(this);
        return _pageScrollViewer;
    }
}
