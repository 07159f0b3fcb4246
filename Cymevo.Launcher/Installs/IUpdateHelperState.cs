namespace Cymevo.Launcher.Installs;

/// <summary>What is on disk about an interrupted update, without touching the installation.</summary>
public interface IUpdateHelperState
{
    /// <summary>Is another helper running right now? If it is, that one is in charge.</summary>
    bool IsMutexHeld();

    /// <summary>Any helper journal at all, so an unreadable one can be told apart from none.</summary>
    bool HasJournal();
}
