/*
 * Declares an event handler type that returns a Task, so raisers can await handlers of an
 * installed community modpack.
 */
using NovaLauncher.Application.Models;

namespace NovaLauncher.App.ViewModels;

public delegate Task CommunityModpackInstalledEventHandler(object sender, CommunityModpackInstalledEventArgs eventArgs);
