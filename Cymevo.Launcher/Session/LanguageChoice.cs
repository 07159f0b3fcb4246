namespace Cymevo.Launcher.Session;

/// <summary>A stored language choice, or automatic when none has been made or the stored one is not one the launcher offers.</summary>
public enum LanguageChoice
{
    /// <summary>
    /// Automatic is zero, so a default value is the automatic choice.
    /// </summary>
    Automatic,
    English,
    German,
    French,
}
