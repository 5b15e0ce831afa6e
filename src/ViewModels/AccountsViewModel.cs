using System.Collections.ObjectModel;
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
    private async Task RefreshAsync(CancellationToken cancellationToken)
    {
        IsBusy = true;
        StatusMessage = "Loading accounts...";
        try
        {
            // The account selected before stays selected; otherwise the default one is.
            await LoadAsync(SelectedAccount?.Id, cancellationToken).ConfigureAwait(true);
            StatusMessage = Accounts.Count == 0
                ? "No accounts yet."
                : $"{Accounts.Count} account(s).";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Loading accounts was canceled.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Accounts could not be loaded: {ex.Message}";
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
            return $"Added offline account {account.Username}.";
        }, "Could not add the offline account: ");

    /// <summary>
    /// Shows the device code and waits until it is entered in a browser (or the sign-in is
    /// canceled with SignInCancelCommand). The page opens the link; this opens nothing.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true)]
    private async Task SignInAsync(CancellationToken cancellationToken)
    {
        IsSigningIn = true;
        StatusMessage = "Starting Microsoft sign-in...";
        try
        {
            var account = await _authenticationService.SignInWithMicrosoftAsync(code =>
            {
                DeviceCodeMessage = code.Message;
                DeviceCodeUserCode = code.UserCode;
                DeviceCodeUrl = code.VerificationUri;
                StatusMessage = "Waiting for the code to be entered in the browser...";
                return Task.CompletedTask;
            }, cancellationToken).ConfigureAwait(true);
            await LoadAsync(account.Id, cancellationToken).ConfigureAwait(true);
            StatusMessage = $"Signed in as {account.Username}.";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Sign-in was canceled.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Sign-in failed: " + ex.Message;
        }
        finally
        {
            IsSigningIn = false;
            DeviceCodeMessage = DeviceCodeUserCode = DeviceCodeUrl = string.Empty;
        }
    }

    [RelayCommand]
    private Task SetDefaultAsync(CancellationToken cancellationToken)
    {
        if (SelectedAccount is not { } account)
        {
            StatusMessage = "Select an account first.";
            return Task.CompletedTask;
        }

        return RunAsync(async () =>
        {
            await _authenticationService.SetDefaultAsync(account.Id, cancellationToken).ConfigureAwait(true);
            await LoadAsync(account.Id, cancellationToken).ConfigureAwait(true);
            return $"{account.Username} is now the default account.";
        }, "Could not change the default account: ");
    }

    /// <summary>
    /// Removal is two steps: this records the selected account, ConfirmRemove removes it.
    /// </summary>
    [RelayCommand]
    private void Remove()
    {
        if (SelectedAccount is not { } account)
        {
            StatusMessage = "Select an account first.";
            return;
        }

        _pendingRemoveId = account.Id;
        RemoveConfirmationMessage = $"Remove {account.Username} from the launcher? A Microsoft account must sign in again to come back.";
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

        var name = Accounts.FirstOrDefault(account => account.Id == id)?.Username ?? "the account";
        return RunAsync(async () =>
        {
            await _authenticationService.RemoveAsync(id, cancellationToken).ConfigureAwait(true);
            ClearRemoveConfirmation();
            await LoadAsync(null, cancellationToken).ConfigureAwait(true);
            return $"Removed {name}.";
        }, "Could not remove the account: ");
    }

    [RelayCommand]
    private void CancelRemove()
    {
        ClearRemoveConfirmation();
        StatusMessage = "Remove canceled.";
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
            StatusMessage = "Canceled.";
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
