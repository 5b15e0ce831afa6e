using NovaLauncher.App.ViewModels;
using NovaLauncher.Application.Interfaces;
using NovaLauncher.Domain.Entities;
using NovaLauncher.Domain.Enums;
using NovaLauncher.Infrastructure.Files;
using NovaLauncher.Stubs;

namespace NovaLauncher.Tests.Accounts;

/// <summary>
/// Tests for the accounts page and the authentication service. Tests given a StubServer answer the
/// sign-in routes from it.
/// </summary>
public sealed class AccountsTests
{
    /// <summary>
    /// The steps run as one flow and each depends on the state the step before left, so their order
    /// cannot be changed.
    /// </summary>
    [Fact]
    public void Accounts_AddsOffline_SignsInWithMicrosoft_SetsDefault_AndRemoves() => AsyncContext.Run(async () =>
    {
        using var stub = StubServer.Start();
        using var services = new TestServices(stub);
        var page = services.Get<AccountsViewModel>();
        // The page loads the stored accounts by itself when created, so commands wait until IsBusy
        // clears to avoid racing that load.
        await TestServices.WaitUntilAsync(() => !page.IsBusy);

        page.NewOfflineName = "Notch";
        await page.AddOfflineCommand.ExecuteAsync(null);
        var offline = Assert.Single(page.Accounts);
        Assert.Equal("b50ad385829d3141a2167e7d7539ba7f", offline.MinecraftUuid);
        // With no other account stored, the first account added becomes the default.
        Assert.True(offline.IsDefault);
        Assert.Equal(string.Empty, page.NewOfflineName);

        // A code is recorded only when it is set to a non-empty value. One entry proves the code
        // was shown once, and the empty value afterwards shows it was cleared when sign-in
        // finished.
        var shownCodes = new List<string>();
        page.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AccountsViewModel.DeviceCodeUserCode) && page.DeviceCodeUserCode.Length > 0)
            {
                shownCodes.Add(page.DeviceCodeUserCode);
            }
        };
        await page.SignInCommand.ExecuteAsync(null);
        Assert.Single(shownCodes);
        Assert.Equal(string.Empty, page.DeviceCodeUserCode);
        var microsoft = page.Accounts.Single(account => account.AccountType == AccountType.Microsoft);
        Assert.Equal(SignInRoutes.PlayerName, microsoft.Username);
        Assert.Equal(SignInRoutes.PlayerUuid, microsoft.MinecraftUuid);
        Assert.Equal("CLASSIC", microsoft.SkinVariant);
        Assert.True(microsoft.IsValid);
        // The new Microsoft account becomes the selected one but does not take the default from
        // the offline account.
        Assert.False(microsoft.IsDefault);
        Assert.Equal(microsoft.Id, page.SelectedAccount?.Id);
        Assert.Equal("Signed in as StubPlayer.", page.StatusMessage);

        // Signing in again updates the stored account instead of adding a second one.
        await page.SignInCommand.ExecuteAsync(null);
        Assert.Equal(2, page.Accounts.Count);

        // SetDefault acts on SelectedAccount, which is still the Microsoft account from the
        // sign-in.
        await page.SetDefaultCommand.ExecuteAsync(null);
        Assert.True(page.Accounts.Single(account => account.Id == microsoft.Id).IsDefault);
        Assert.False(page.Accounts.Single(account => account.Id == offline.Id).IsDefault);

        // This only asks for confirmation, and the store keeps both accounts until ConfirmRemove
        // runs.
        page.RemoveCommand.Execute(null);
        Assert.True(page.IsRemoveConfirmationPending);
        Assert.Equal(2, (await services.Get<IAuthenticationService>().GetAccountsAsync()).Count);
        await page.ConfirmRemoveCommand.ExecuteAsync(null);
        var left = Assert.Single(page.Accounts);
        Assert.Equal(offline.Id, left.Id);
        // Removing the default account passes the default to the account that is left.
        Assert.True(left.IsDefault);
        Assert.False(page.IsRemoveConfirmationPending);

        // A page shown again loads the stored accounts by itself.
        var reopened = services.Get<AccountsViewModel>();
        await TestServices.WaitUntilAsync(() => !reopened.IsBusy);
        Assert.Equal(offline.Id, Assert.Single(reopened.Accounts).Id);
    });

    /// <summary>
    /// A name must have 3 to 16 letters, digits or underscores, and a name that differs only in
    /// case counts as a duplicate.
    /// </summary>
    [Fact]
    public void AddOffline_RejectsInvalidAndDuplicateNames() => AsyncContext.Run(async () =>
    {
        using var services = new TestServices();
        var page = services.Get<AccountsViewModel>();
        await TestServices.WaitUntilAsync(() => !page.IsBusy);

        page.NewOfflineName = "no spaces!";
        await page.AddOfflineCommand.ExecuteAsync(null);
        Assert.Contains("3 to 16 letters, digits or underscores", page.StatusMessage);
        Assert.Empty(await services.Get<IAuthenticationService>().GetAccountsAsync());

        page.NewOfflineName = "Steve_1";
        await page.AddOfflineCommand.ExecuteAsync(null);
        page.NewOfflineName = "steve_1";
        await page.AddOfflineCommand.ExecuteAsync(null);
        Assert.Contains("already exists", page.StatusMessage);
        Assert.Single(page.Accounts);
    });

    /// <summary>
    /// These services are built without a server and the test expects a not-configured message,
    /// with no sign-in in progress and no account added.
    /// </summary>
    [Fact]
    public void SignIn_WithoutClientId_SaysNotConfigured() => AsyncContext.Run(async () =>
    {
        using var services = new TestServices();
        var page = services.Get<AccountsViewModel>();
        await TestServices.WaitUntilAsync(() => !page.IsBusy);

        await page.SignInCommand.ExecuteAsync(null);

        Assert.Contains("Microsoft sign-in is not configured.", page.StatusMessage);
        Assert.False(page.IsSigningIn);
        Assert.Empty(page.Accounts);
    });

    /// <summary>
    /// Expiry is set by editing accounts.json directly, so the service has to read the file again
    /// on each call.
    /// </summary>
    [Fact]
    public void LaunchAccount_RefreshesAnExpiredToken_AndSignsOutWhenTheRefreshIsRefused() => AsyncContext.Run(async () =>
    {
        using var stub = StubServer.Start();
        using var services = new TestServices(stub);
        await services.Get<AccountsViewModel>().SignInCommand.ExecuteAsync(null);
        var authentication = services.Get<IAuthenticationService>();
        var store = new JsonFileStore<List<MinecraftAccount>>(
            Path.Combine(services.Get<IAppDataService>().Paths.ConfigDirectory, "accounts.json"));
        var signedIn = Assert.Single((await store.ReadAsync())!);

        // A null id gives the account stored here. While its token is still fresh, the stored
        // access token comes back unchanged.
        Assert.Equal(signedIn.AccessToken, (await authentication.GetLaunchAccountAsync(null)).AccessToken);

        // A token that expired one minute ago already counts as expired.
        signedIn.TokenExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1);
        await store.WriteAsync([signedIn]);
        var renewed = await authentication.GetLaunchAccountAsync(signedIn.Id);
        Assert.NotEqual(signedIn.AccessToken, renewed.AccessToken);
        Assert.NotEqual(signedIn.RefreshToken, renewed.RefreshToken);
        Assert.True(renewed.TokenExpiresAt > DateTimeOffset.UtcNow.AddHours(1));
        // The refreshed tokens are written back, so the stored account matches the renewed one.
        Assert.Equal(renewed.AccessToken, Assert.Single(await authentication.GetAccountsAsync()).AccessToken);

        // The old refresh token was used up by the refresh, so the stand-in refuses it now.
        await store.WriteAsync([signedIn]);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => authentication.GetLaunchAccountAsync(null));
        Assert.Contains("sign in again", error.Message);
        // A refused refresh keeps the account but marks it invalid instead of deleting it.
        Assert.False(Assert.Single(await authentication.GetAccountsAsync()).IsValid);
    });
}
