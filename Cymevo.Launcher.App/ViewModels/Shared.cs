using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Cymevo.Launcher.App.ViewModels;

public abstract class Observable : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Equal values, by the default comparer, raise nothing and return false, so records and value
    /// types only notify when their contents change.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }
        field = value;
        Raise(name);
        return true;
    }

    /// <summary>
    /// Inside a property the name fills itself in. Callers outside a property, like SetNotice, must
    /// pass it, or the method's own name is raised.
    /// </summary>
    protected void Raise([CallerMemberName] string? name = null) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}

/// <summary>An action with a button behind it: it cannot run again while it is running.</summary>
public sealed class Command : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    private bool _running;

    /// <summary>The run <see cref="Execute"/> started. Never null, and already finished once the
    /// command reports itself idle again: the same answer whether the command was async or the
    /// adapter for a plain action. Tests wait on this rather than poll.</summary>
    public Task LastRun { get; private set; } = Task.CompletedTask;

    public Command(Func<Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public Command(Action execute, Func<bool>? canExecute = null)
        : this(() => { execute(); return Task.CompletedTask; }, canExecute) { }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// A run in progress disables the command whatever the extra condition says.
    /// </summary>
    public bool CanExecute(object? parameter) => !_running && (_canExecute?.Invoke() ?? true);

    public void Execute(object? parameter)
    {
        // Checked again because Execute can be called directly without CanExecute being asked
        // first.
        if (!CanExecute(parameter))
        {
            return;
        }
        // RunAsync runs synchronously up to its first await, so the command already reports itself
        // running before Execute returns.
        LastRun = RunAsync();
    }

    /// <summary>
    /// View models call this when the inputs to the extra condition change, such as the shell
    /// becoming busy.
    /// </summary>
    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    private async Task RunAsync()
    {
        _running = true;
        Refresh();
        try
        {
            await _execute();
        }
        finally
        {
            // In a finally, so a throwing action still re-enables the button. The exception stays
            // in LastRun and never reaches the caller of Execute.
            _running = false;
            Refresh();
        }
    }
}

/// <summary>A command that takes something along with the press.</summary>
public sealed class Command<T> : ICommand
{
    private readonly Action<T> _execute;

    public Command(Action<T> execute)
    {
        _execute = execute;
    }

    /// <summary>
    /// Availability depends only on the parameter's type, so there is never a change to announce.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    /// <summary>
    /// A null parameter is never a T, so a press with nothing attached is refused.
    /// </summary>
    public bool CanExecute(object? parameter) => parameter is T;

    public void Execute(object? parameter)
    {
        if (parameter is T value)
        {
            _execute(value);
        }
    }
}

/// <summary>One holder in the Pick-PC limit panel. Kept apart from the snapshot view so that
/// toggling which one is being named does not have to rebuild the limit itself.</summary>
public sealed class HolderViewModel : Observable
{
    private bool _isSelected;

    public HolderViewModel(Cymevo.Launcher.Api.OccupiedPc pc, string lastUsed, string lastUsedDay)
    {
        Pc = pc;
        LastUsed = lastUsed;
        LastUsedDay = lastUsedDay;
    }

    public Cymevo.Launcher.Api.OccupiedPc Pc { get; }
    public string Name => Pc.PcName;
    public string LastUsed { get; }

    /// <summary>The day on its own, for the sentence that says which date the limit is on.</summary>
    public string LastUsedDay { get; }

    /// <summary>How the automation names a radio: the thing it picks, not the letter under it
    /// (holder with last-used relative time).</summary>
    public string ChoiceName => Name + ", " + LastUsed;

    /// <summary>Since when the PC holds it is what the person is weighing up.</summary>
    public string HoldsLabel => Localization.Loc.Get("Limit.Holds");

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }
}
