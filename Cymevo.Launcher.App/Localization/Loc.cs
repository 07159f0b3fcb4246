using System.Globalization;
using System.Resources;
using Cymevo.Launcher.Session;

namespace Cymevo.Launcher.App.Localization;

/// <summary>The app's strings, answering from the active language's set (ADR-0012).</summary>
public static class Loc
{
	/// <summary>
	/// The base name must match the embedded resource's name. Lookups with a culture fall back
	/// through its parents to the neutral set.
	/// </summary>
	private static readonly ResourceManager Manager =
		new("Cymevo.Launcher.App.Resources.Strings", typeof(Loc).Assembly);

	/// <summary>The supported languages, in the order they are offered.</summary>
	public static readonly IReadOnlyList<CultureInfo> Languages =
		[CultureInfo.GetCultureInfo("en"), CultureInfo.GetCultureInfo("de"), CultureInfo.GetCultureInfo("fr")];

	/// <summary>The culture the strings are answered in — English unless set otherwise (ADR-0012).</summary>
	public static CultureInfo Culture { get; set; } = Languages[0];

	/// <summary>The language that fits a Windows display language: German for German, French
	/// for French, English for everything else.</summary>
	public static CultureInfo For(CultureInfo windowsLanguage) =>
		windowsLanguage.TwoLetterISOLanguageName switch
		{
			"de" => Languages[1],
			"fr" => Languages[2],
			_ => Languages[0],
		};

	/// <summary>What a <see cref="LanguageChoice"/> means today — the Windows display language
	/// for <see cref="LanguageChoice.Automatic"/>.</summary>
	public static CultureInfo Resolve(LanguageChoice choice, CultureInfo windowsLanguage) =>
		choice switch
		{
			LanguageChoice.English => Languages[0],
			LanguageChoice.German => Languages[1],
			LanguageChoice.French => Languages[2],
			_ => For(windowsLanguage),
		};

	/// <summary>A language code from the user state, back to its <see cref="LanguageChoice"/>;
	/// anything unknown — or an empty value — is <see cref="LanguageChoice.Automatic"/>.</summary>
	public static LanguageChoice ParseChoice(string code) =>
		code switch
		{
			"en" => LanguageChoice.English,
			"de" => LanguageChoice.German,
			"fr" => LanguageChoice.French,
			_ => LanguageChoice.Automatic,
		};

	/// <summary>The text for a key; a key nothing translates appears in marked brackets, so a
	/// missed string is visible rather than blank.</summary>
	public static string Get(string key) =>
		Manager.GetString(key, Culture) ?? $"!{key}!";

	/// <summary>The text for a key, with its positional placeholders filled in.</summary>
	public static string Format(string key, params object[] args) =>
		string.Format(Culture, Get(key), args);

	/// <summary>Every string key — the project's own default language lists them all (ADR-0012).</summary>
	public static IReadOnlyList<string> Keys()
	{
		// The invariant culture with tryParents reads the neutral set, which holds every key. The
		// translated sets may hold fewer.
		ResourceSet set = Manager.GetResourceSet(CultureInfo.InvariantCulture, createIfNotExists: true, tryParents: true)!;
		// Ordinal sorting keeps the key order independent of Culture and of the machine's locale.
		return [.. set.Cast<System.Collections.DictionaryEntry>().Select(e => (string)e.Key).OrderBy(k => k, StringComparer.Ordinal)];
	}

	/// <summary>One language's text for a key — the language's own set only, with no fall-back to
	/// the default, so a missing translation is told apart from the text it would otherwise borrow.</summary>
	public static string? Exact(string key, CultureInfo culture) =>
		Manager.GetResourceSet(culture, createIfNotExists: true, tryParents: false)?.GetString(key);
}
