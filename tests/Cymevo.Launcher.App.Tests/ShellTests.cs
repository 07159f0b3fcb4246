/*
 * Runs the real shell view model and main window on the headless platform, with a new empty
 * temporary folder standing in for the settings location. Startup then reports a configuration
 * problem, and the test reads that problem from the window's message view. It switches the
 * language to French and checks both the displayed text and the stored preference. The finally
 * block puts back the process-wide culture.
 */
using System.Globalization;
using System.IO;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Cymevo.Launcher.App.Localization;
using Cymevo.Launcher.App.ViewModels;
using Cymevo.Launcher.App.Views;
using Cymevo.Launcher.Diagnostics;
using Cymevo.Launcher.SelfUpdate;
using Cymevo.Launcher.Session;
using Cymevo.Updater;
using Xunit;

namespace Cymevo.Launcher.App.Tests;

public sealed class ShellTests
{
    [AvaloniaFact]
    public async Task Without_settings_the_window_opens_on_the_configuration_problem_and_follows_a_language_switch()
    {
        // CreateTempSubdirectory makes a new empty folder, so no settings file is found there; the
        // preferences store also writes to this folder.
        string folder = Directory.CreateTempSubdirectory("cymevo-app-tests-").FullName;
        CultureInfo before = Loc.Culture;
        try
        {
            ShellViewModel shell = App.CreateShell(LauncherArguments.None, NullLauncherLog.Instance, new Sample.NoBrowser(),
                folder, new PreferencesStore(folder));
            MainWindow window = new() { DataContext = shell };
            window.Show();
            await shell.StartAsync();
            // RunJobs runs the queued dispatcher work, so the bindings update the visual tree
            // before its texts are read.
            Dispatcher.UIThread.RunJobs();

            Assert.Null(shell.Engine);
            Assert.Contains(LauncherReleaseRules.SettingsFile, shell.ConfigurationProblem);
            Assert.Contains(Loc.Format("NotConfigured.Next", shell.ConfigurationProblem!), Texts(window));

            shell.SetLanguageCommand.Execute("fr");
            Dispatcher.UIThread.RunJobs();

            Assert.Contains(Loc.Exact("NotConfigured.Text", CultureInfo.GetCultureInfo("fr")), Texts(window));
            Assert.Equal(LanguageChoice.French, new PreferencesStore(folder).ReadLanguage());
        }
        finally
        {
            Loc.Culture = before;
        }
    }

    /// <summary>
    /// Gathers the text of every TextBlock inside the window's one MessageView; Single throws if
    /// the window shows no MessageView or more than one.
    /// </summary>
    private static List<string?> Texts(Window window) =>
        [.. window.GetVisualDescendants().OfType<MessageView>().Single().GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text)];
}
