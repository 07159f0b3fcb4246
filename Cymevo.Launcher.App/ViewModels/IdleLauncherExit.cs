/*
 * Implements ILauncherExit with all four operations left empty, so any call through the shared
 * Instance has no effect.
 */
using Cymevo.Launcher.SelfUpdate;

namespace Cymevo.Launcher.App.ViewModels;

internal sealed class IdleLauncherExit : ILauncherExit
{
    public static readonly IdleLauncherExit Instance = new();

    public void CloseWindow()
    {
    }

    public void RemoveIcon()
    {
    }

    public void ReleaseSingleInstance()
    {
    }

    public void Exit(int exitCode)
    {
    }
}
