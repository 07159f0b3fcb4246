/*
 * Base for screens: holds the owning shell and, unless overridden, relocalizes by returning
 * itself.
 */
namespace Cymevo.Launcher.App.ViewModels;

public abstract class ScreenViewModel : Observable
{
    protected ScreenViewModel(ShellViewModel shell)
    {
        Shell = shell;
    }

    public ShellViewModel Shell { get; }

    public virtual ScreenViewModel Relocalized()
    {
        return this;
    }
}
