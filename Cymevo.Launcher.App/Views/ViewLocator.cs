/*
 * Turns screen view models into their views for Avalonia's data templates: Match claims the
 * object, then Build makes a new view by its type.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Cymevo.Launcher.App.ViewModels;

namespace Cymevo.Launcher.App.Views;

/// <summary>One view per screen view model, for whatever <see cref="ShellViewModel.Current"/> is.</summary>
public sealed class ViewLocator : IDataTemplate
{
	public Control? Build(object? param) => param switch
	{
		LoadingViewModel => new LoadingView(),
		SignInViewModel => new SignInView(),
		HomeViewModel => new HomeView(),
		ManagePcsViewModel => new ManagePcsView(),
		PcLimitViewModel => new PcLimitView(),
		UpdateViewModel => new UpdateView(),
		MessageViewModel => new MessageView(),
		_ => null,
	};

	/// <summary>
	/// A screen type with no case in Build still matches here, so it gets a null view.
	/// </summary>
	public bool Match(object? data) => data is ScreenViewModel;
}
