namespace Cymevo.Launcher.App.ViewModels;

/// <summary>How a notice reads: plain information, a success, or a warning.</summary>
public enum NoticeKind
{
    Info,
    Success,
    Warn,
}
