using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Cymevo.Launcher.App.Hosting;

namespace Cymevo.Launcher.App.Views;

/// <summary>The one window (ADR-0012): the shell's bar and update banner above the current
/// screen, all laid out at the design size and scaled as a whole to fit the monitor.</summary>
public partial class MainWindow : Window
{
	public MainWindow()
	{
		InitializeComponent();
		// The bar is the window's caption: dragging it moves the window.
		TopBar.PointerPressed += (_, e) =>
		{
			if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
				BeginMoveDrag(e);
		};
	}

	/// <summary>Raised by the window's own Quit, for the host to end the application.</summary>
	public event Action? QuitRequested;

	/// <summary>The factor the content is drawn at, from 1.0 down (<see cref="WindowFit"/>).</summary>
	public double ContentScale { get; private set; } = 1.0;

	/// <summary>Draws the content at <paramref name="scale"/> and sizes the window to match.</summary>
	public void ApplyScale(double scale)
	{
		ContentScale = scale;
		Scaled.LayoutTransform = new ScaleTransform(scale, scale);
		Width = WindowFit.DesignWidth * scale;
		Height = WindowFit.DesignHeight * scale;
	}

	private void OnClose(object? sender, RoutedEventArgs e) => Close();

	private void OnQuit(object? sender, RoutedEventArgs e) => QuitRequested?.Invoke();
}
