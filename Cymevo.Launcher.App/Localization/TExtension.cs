using Avalonia.Markup.Xaml;

namespace Cymevo.Launcher.App.Localization;

/// <summary>{t:T Button.Apply} — resolves the app's own culture when the XAML loads.</summary>
public sealed class TExtension : MarkupExtension
{
	public TExtension(string key) => Key = key;

	public string Key { get; }

	/// <summary>
	/// The string is read once, when the XAML loads, so a later change of Loc.Culture leaves text
	/// already shown unchanged.
	/// </summary>
	public override object ProvideValue(IServiceProvider serviceProvider) => Loc.Get(Key);
}
