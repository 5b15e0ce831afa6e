using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NovaLauncher.Application.Interfaces;

namespace NovaLauncher.App.ViewModels;

/// <summary>
/// Accounts page: lists the Minecraft accounts the launcher has stored.
/// </summary>
public sealed partial class AccountsViewModel : PageViewModelBase
{
    private readonly IAuthenticationService _authenticationService;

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

    [RelayCommand]
    private async Task RefreshAsync(CancellationToken cancellationToken)
    {
        IsBusy = true;
        StatusMessage = "Loading accounts...";
        try
        {
            var selectedId = SelectedAccount?.Id;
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

            // The account selected before stays selected; otherwise the default one is.
            SelectedAccount =
                Accounts.FirstOrDefault(account => account.Id == selectedId) ??
                Accounts.FirstOrDefault(account => account.IsDefault) ??
                Accounts.FirstOrDefault();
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
}
