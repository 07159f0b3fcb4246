namespace Cymevo.Launcher.App.ViewModels;

/// <summary>One message on a screen: a heading, a sentence and how it is shown.</summary>
public sealed record Notice(string Title, string Text, NoticeKind Kind = NoticeKind.Warn);
