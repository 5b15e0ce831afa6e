using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NovaLauncher.Application.Interfaces;

namespace NovaLauncher.App.ViewModels;

/// <summary>
/// Accounts page: lists the Minecraft accounts the launcher has stored, adds offline accounts,
/// signs in with Microsoft (device code), sets the default account and removes accounts.
/// </summary>
public sealed partial class AccountsViewModel : PageViewModelBase
{
    private readonly IAuthenticationService _authenticationService;
    private Guid? _pendingRemoveId;

    public AccountsViewModel(IAuthenticationService authenticationService)
        : base("Accounts", "Minecraft accounts stored by the launcher.")
    {
        _authenticationService = authenticationService;

        // Loading starts without being awaited; RefreshAsync catches its own errors and reports
        // them in StatusMessage, so none escape here.
        _ = RefreshAsync();
    }

    public ObservableCollection<AccountSummaryViewModel> Accounts { get; } = [];

    [ObservableProperty]
    private AccountSummaryViewModel? selectedAccount;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string newOfflineName = string.Empty;

    [ObservableProperty]
    private bool isSigningIn;

    [ObservableProperty]
    private string deviceCodeMessage = string.Empty;

    [ObservableProperty]
    private string deviceCodeUserCode = string.Empty;

    [ObservableProperty]
    private string deviceCodeUrl = string.Empty;

    [ObservableProperty]
    private bool isRemoveConfirmationPending;

    [ObservableProperty]
    private string removeConfirmationMessage = string.Empty;

    [RelayCommand]
    private async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        IsBusy = true;
        StatusMessage = Localize("Loading accounts...", "Đang tải tài khoản...");
        try
        {
            // The account selected before stays selected; otherwise the default one is.
            await LoadAsync(SelectedAccount?.Id, cancellationToken).ConfigureAwait(true);
            StatusMessage = Accounts.Count == 0
                ? Localize("No accounts yet.", "Chưa có tài khoản.")
                : string.Format(CultureInfo.CurrentCulture, Localize("{0} account(s).", "{0} tài khoản."), Accounts.Count);
        }
        catch (OperationCanceledException)
        {
            StatusMessage = Localize("Loading accounts was canceled.", "Đã hủy tải tài khoản.");
        }
        catch (Exception ex)
        {
            StatusMessage = Localize("Accounts could not be loaded: ", "Không thể tải tài khoản: ") + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task AddOfflineAsync(CancellationToken cancellationToken) =>
        RunAsync(async () =>
        {
            var account = await _authenticationService.AddOfflineAsync(NewOfflineName, cancellationToken).ConfigureAwait(true);
            NewOfflineName = string.Empty;
            await LoadAsync(account.Id, cancellationToken).ConfigureAwait(true);
            return Localize("Added offline account ", "Đã thêm tài khoản offline ") + account.Username + ".";
        }, Localize("Could not add the offline account: ", "Không thể thêm tài khoản offline: "));

    /// <summary>
    /// Shows the device code and waits until it is entered in a browser (or the sign-in is
    /// canceled with SignInCancelCommand). OpenDeviceCodeLinkCommand opens the link.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true)]
    private async Task SignInAsync(CancellationToken cancellationToken)
    {
        IsSigningIn = true;
        StatusMessage = Localize("Starting Microsoft sign-in...", "Đang bắt đầu đăng nhập Microsoft...");
        try
        {
            var account = await _authenticationService.SignInWithMicrosoftAsync(code =>
            {
                DeviceCodeMessage = code.Message;
                DeviceCodeUserCode = code.UserCode;
                DeviceCodeUrl = code.VerificationUri;
                StatusMessage = Localize(
                    "Waiting for the code to be entered in the browser...",
                    "Đang chờ nhập mã trong trình duyệt...");
                return Task.CompletedTask;
            }, cancellationToken).ConfigureAwait(true);
            await LoadAsync(account.Id, cancellationToken).ConfigureAwait(true);
            StatusMessage = Localize("Signed in as ", "Đã đăng nhập với tên ") + account.Username + ".";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = Localize("Sign-in was canceled.", "Đã hủy đăng nhập.");
        }
        catch (Exception ex)
        {
            StatusMessage = Localize("Sign-in failed: ", "Đăng nhập thất bại: ") + ex.Message;
        }
        finally
        {
            IsSigningIn = false;
            DeviceCodeMessage = DeviceCodeUserCode = DeviceCodeUrl = string.Empty;
        }
    }

    /// <summary>
    /// Opens the sign-in page of the device code in the user's browser.
    /// </summary>
    [RelayCommand]
    private void OpenDeviceCodeLink()
    {
        if (string.IsNullOrEmpty(DeviceCodeUrl))
        {
            return;
        }

        try
        {
            // UseShellExecute is needed to open a web address with the user's browser.
            Process.Start(new ProcessStartInfo
            {
                FileName = DeviceCodeUrl,
                UseShellExecute = true
            })?.Dispose();
        }
        catch (Win32Exception ex)
        {
            StatusMessage = string.Format(
                CultureInfo.CurrentCulture,
                Localize(
                    "The browser could not be opened ({0}); open {1} yourself.",
                    "Không thể mở trình duyệt ({0}); hãy tự mở {1}."),
                ex.Message,
                DeviceCodeUrl);
        }
    }

    [RelayCommand]
    private Task SetDefaultAsync(CancellationToken cancellationToken)
    {
        if (SelectedAccount is not { } account)
        {
            StatusMessage = Localize("Select an account first.", "Hãy chọn một tài khoản trước.");
            return Task.CompletedTask;
        }

        return RunAsync(async () =>
        {
            await _authenticationService.SetDefaultAsync(account.Id, cancellationToken).ConfigureAwait(true);
            await LoadAsync(account.Id, cancellationToken).ConfigureAwait(true);
            return account.Username + Localize(" is now the default account.", " giờ là tài khoản mặc định.");
        }, Localize("Could not change the default account: ", "Không thể đổi tài khoản mặc định: "));
    }

    /// <summary>
    /// Removal is two steps: this records the selected account, ConfirmRemove removes it.
    /// </summary>
    [RelayCommand]
    private void Remove()
    {
        if (SelectedAccount is not { } account)
        {
            StatusMessage = Localize("Select an account first.", "Hãy chọn một tài khoản trước.");
            return;
        }

        _pendingRemoveId = account.Id;
        RemoveConfirmationMessage = string.Format(
            CultureInfo.CurrentCulture,
            Localize(
                "Remove {0} from the launcher? A Microsoft account must sign in again to come back.",
                "Xóa {0} khỏi launcher? Tài khoản Microsoft phải đăng nhập lại để quay lại."),
            account.Username);
        IsRemoveConfirmationPending = true;
        StatusMessage = RemoveConfirmationMessage;
    }

    [RelayCommand]
    private Task ConfirmRemoveAsync(CancellationToken cancellationToken)
    {
        if (_pendingRemoveId is not { } id)
        {
            return Task.CompletedTask;
        }

        var name = Accounts.FirstOrDefault(account => account.Id == id)?.Username ?? Localize("the account", "tài khoản");
        return RunAsync(async () =>
        {
            await _authenticationService.RemoveAsync(id, cancellationToken).ConfigureAwait(true);
            ClearRemoveConfirmation();
            await LoadAsync(null, cancellationToken).ConfigureAwait(true);
            return Localize("Removed ", "Đã xóa ") + name + ".";
        }, Localize("Could not remove the account: ", "Không thể xóa tài khoản: "));
    }

    [RelayCommand]
    private void CancelRemove()
    {
        ClearRemoveConfirmation();
        StatusMessage = Localize("Remove canceled.", "Đã hủy xóa.");
    }

    partial void OnSelectedAccountChanged(AccountSummaryViewModel? value)
    {
        // A confirmation is for the account that was selected when Remove was pressed.
        if (_pendingRemoveId is not null && value?.Id != _pendingRemoveId)
        {
            ClearRemoveConfirmation();
        }
    }

    private void ClearRemoveConfirmation()
    {
        _pendingRemoveId = null;
        IsRemoveConfirmationPending = false;
        RemoveConfirmationMessage = string.Empty;
    }

    private async Task RunAsync(Func<Task<string>> action, string failurePrefix)
    {
        IsBusy = true;
        try
        {
            StatusMessage = await action().ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            StatusMessage = Localize("Canceled.", "Đã hủy.");
        }
        catch (Exception ex)
        {
            StatusMessage = failurePrefix + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadAsync(Guid? selectId, CancellationToken cancellationToken)
    {
        var accounts = await _authenticationService.GetAccountsAsync(cancellationToken).ConfigureAwait(true);

        Accounts.Clear();
        foreach (var account in accounts)
        {
            Accounts.Add(new AccountSummaryViewModel(
                account.Id,
                account.AccountType,
                account.Username,
                account.MinecraftUuid,
                account.SkinUrl,
                account.SkinVariant,
                account.IsDefault,
                account.IsValid,
                account.TokenExpiresAt));
        }

        SelectedAccount =
            Accounts.FirstOrDefault(account => account.Id == selectId) ??
            Accounts.FirstOrDefault(account => account.IsDefault) ??
            Accounts.FirstOrDefault();
    }
}
