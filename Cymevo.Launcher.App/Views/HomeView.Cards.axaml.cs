/*
 * Builds the home view's status area in code: a full card and a compact card stacked in one Panel,
 * each shown or hidden by a boolean binding. No view model type is referenced; every control binds
 * by property path, so all values resolve against whatever DataContext the returned panel
 * inherits. Small local helpers build the repeated parts: the edition mark, the activate button
 * and the labelled tiles. Controls that need names are registered in a new NameScope on the
 * returned panel, and that scope is completed only after every registration.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Cymevo.Launcher.App.Design;

namespace Cymevo.Launcher.App.Views;

public partial class HomeView : UserControl
{
    // The card layout: the full state card with its play row, tiles and offer,
    // and the compact card. Both bind straight to the view model.
    private static Panel BuildCards()
    {
        // Square mark whose width and height both come from size; the full card passes 52 and the
        // compact card 40. Its edition and accessible name come from the Edition and MarkName
        // bindings.
        static CymeVoMark Mark(double size) => new CymeVoMark
        {
            Width = size,
            Height = size,
            OnPanel = true,
            VerticalAlignment = VerticalAlignment.Center,
            [!CymeVoMark.EditionProperty] = new Binding("Edition"),
            [!AutomationProperties.NameProperty] = new Binding("MarkName"),
        };

        // Only the visibility path varies; command, label and theme are fixed. Column 2 is
        // hard-coded, so it lands in the trailing Auto column of both three-column grids that use
        // it.
        static Button Secondary(string visiblePath) => new Button
        {
            [Grid.ColumnProperty] = 2,
            [!StyledElement.ThemeProperty] = new DynamicResourceExtension("SecondaryButton"),
            [!Button.CommandProperty] = new Binding("ActivateCommand"),
            [!ContentControl.ContentProperty] = new Binding("ActivateLabel"),
            [!Visual.IsVisibleProperty] = new Binding(visiblePath),
            VerticalAlignment = VerticalAlignment.Center,
        };

        // The value control comes from the caller, so a caller can keep a reference to it
        // (validUntil, stateValue) for naming or class bindings. The label is always a new
        // TextBlock bound to labelPath.
        static Border Tile(int column, string labelPath, TextBlock value) => new Border
        {
            [Grid.ColumnProperty] = column,
            Classes = { "tile" },
            Child = new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    new TextBlock { Classes = { "label" }, [!TextBlock.TextProperty] = new Binding(labelPath) },
                    value,
                },
            },
        };

        // The same "CardTitle" string is passed to scope.Register near the end, so renaming one
        // means renaming the other.
        var cardTitle = new TextBlock
        {
            Name = "CardTitle",
            Classes = { "title" },
            [!TextBlock.TextProperty] = new Binding("Title"),
        };

        // The chip's text and its two colour classes are bound to separate properties.
        var chip = new Border
        {
            Classes = { "chip" },
            Child = new TextBlock { [!TextBlock.TextProperty] = new Binding("ChipText") },
        };
        // "lime" and "warn" follow their own booleans, so if both are true the chip carries both
        // classes and the styles decide the result.
        chip.BindClass("lime", new Binding("ChipIsLime"), null);
        chip.BindClass("warn", new Binding("ChipIsWarn"), null);

        // The content is a panel rather than text, so the accessible name is bound to StartLabel
        // separately. StartShowsState shows the dot and StartIsReady shows the play icon; if both
        // are true, both appear before the label.
        var startButton = new Button
        {
            Name = "StartButton",
            [Grid.ColumnProperty] = 2,
            [!StyledElement.ThemeProperty] = new DynamicResourceExtension("PrimaryButton"),
            Classes = { "large" },
            [!Button.CommandProperty] = new Binding("StartCommand"),
            [!Visual.IsVisibleProperty] = new Binding("CanStart"),
            VerticalAlignment = VerticalAlignment.Center,
            [!AutomationProperties.NameProperty] = new Binding("StartLabel"),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Children =
                {
                    new LiveDot
                    {
                        // This dot is hidden from the accessibility tree, so assistive tools read
                        // only the button's bound name.
                        VerticalAlignment = VerticalAlignment.Center,
                        [!Visual.IsVisibleProperty] = new Binding("StartShowsState"),
                        [AutomationProperties.AccessibilityViewProperty] = AccessibilityView.Raw,
                    },
                    new Viewbox
                    {
                        Width = 14,
                        Height = 14,
                        VerticalAlignment = VerticalAlignment.Center,
                        [!Visual.IsVisibleProperty] = new Binding("StartIsReady"),
                        Child = new Path
                        {
                            [!Path.DataProperty] = new DynamicResourceExtension("IconPlay"),
                            [!Shape.FillProperty] = new DynamicResourceExtension("LimeInkBrush"),
                        },
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("StartLabel"),
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            },
        };
        // The "state" class is present only while StartShowsState is true. This matches the running dot
        // inside the button.
        startButton.BindClass("state", new Binding("StartShowsState"), null);

        // Unlike the start button, its content binds straight to a label string. Its command is
        // OfferCommand, the same one the offer row's button uses.
        var installButton = new Button
        {
            Name = "InstallButton",
            [Grid.ColumnProperty] = 2,
            [!StyledElement.ThemeProperty] = new DynamicResourceExtension("PrimaryButton"),
            Classes = { "large" },
            [!Button.CommandProperty] = new Binding("OfferCommand"),
            [!Visual.IsVisibleProperty] = new Binding("ShowInstall"),
            VerticalAlignment = VerticalAlignment.Center,
            [!ContentControl.ContentProperty] = new Binding("InstallLabel"),
        };

        // The start button, the secondary button and the install button all go in column 2 and
        // overlap there. CanStart, ShowActivate and ShowInstall choose which one is seen, so at
        // most one of them should be true at a time.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 16,
            Children =
            {
                Mark(52),
                new StackPanel
                {
                    [Grid.ColumnProperty] = 1,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        cardTitle,
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 10,
                            Margin = new Thickness(0, 6, 0, 0),
                            Children =
                            {
                                chip,
                                new TextBlock
                                {
                                    Classes = { "soft" },
                                    [!TextBlock.TextProperty] = new Binding("Usage"),
                                    VerticalAlignment = VerticalAlignment.Center,
                                },
                            },
                        },
                    },
                },
                startButton,
                Secondary("ShowActivate"),
                installButton,
            },
        };

        // A decorative strip kept out of the accessibility tree. ShowFlow controls whether it is
        // shown and FlowDimmed whether it is dimmed. StillSeconds is fixed at 0.9 rather than
        // bound.
        var flow = new FlowStrip
        {
            [!Visual.IsVisibleProperty] = new Binding("ShowFlow"),
            [!FlowStrip.IsDimmedProperty] = new Binding("FlowDimmed"),
            StillSeconds = 0.9,
            [AutomationProperties.AccessibilityViewProperty] = AccessibilityView.Raw,
        };

        // Kept in a variable so the same instance can go into the middle tile and also be
        // registered by name.
        var validUntil = new TextBlock
        {
            Name = "ValidUntil",
            Classes = { "value" },
            [!TextBlock.TextProperty] = new Binding("ValidUntil"),
        };

        // The good and bad classes each follow their own property, so both apply if both are true.
        // The text binding is set by indexer after the class bindings, which has the same effect
        // as setting it in the initializer.
        var stateValue = new TextBlock { Classes = { "value" } };
        stateValue.BindClass("good", new Binding("OfflineGood"), null);
        stateValue.BindClass("bad", new Binding("OfflineBad"), null);
        stateValue[!TextBlock.TextProperty] = new Binding("OfflineValue");

        // Three equal star columns, one per tile, with each Tile call passing column 0, 1 or 2 in
        // order.
        var tiles = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*"),
            ColumnSpacing = 12,
            Children =
            {
                Tile(0, "InstalledLabel", new TextBlock { Classes = { "value" }, [!TextBlock.TextProperty] = new Binding("InstalledValue") }),
                Tile(1, "ValidLabel", validUntil),
                Tile(2, "OfflineLabel", stateValue),
            },
        };

        // Size and weight are set directly instead of through a class. The foreground is a dynamic
        // resource, so it follows theme changes at runtime, and wrapping lets long offer text grow
        // the row's height.
        var offerText = new TextBlock
        {
            Name = "OfferText",
            FontSize = 15,
            FontWeight = FontWeight.ExtraBold,
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("OnPanelBrush"),
            [!TextBlock.TextProperty] = new Binding("OfferText"),
            TextWrapping = TextWrapping.Wrap,
        };

        // The offer action is bound to the same OfferCommand as the install button.
        var offerButton = new Button
        {
            Name = "OfferButton",
            [Grid.ColumnProperty] = 2,
            [!StyledElement.ThemeProperty] = new DynamicResourceExtension("SecondaryButton"),
            [!ContentControl.ContentProperty] = new Binding("OfferLabel"),
            [!Button.CommandProperty] = new Binding("OfferCommand"),
            VerticalAlignment = VerticalAlignment.Center,
        };

        // Appears only while ShowOfferRow is true. The left padding of 14 against 8 on the other
        // sides gives the dot some space from the edge. The grid holds the dot in column 0, the
        // text stack in the stretching column 1 and the button in column 2.
        var offer = new Border
        {
            Classes = { "deep" },
            Padding = new Thickness(14, 8, 8, 8),
            [!Visual.IsVisibleProperty] = new Binding("ShowOfferRow"),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 12,
                Children =
                {
                    new LiveDot
                    {
                        // Unlike the dot in the start button, this one stays in the accessibility
                        // tree and takes its name from OfferText.
                        VerticalAlignment = VerticalAlignment.Center,
                        [!AutomationProperties.NameProperty] = new Binding("OfferText"),
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            offerText,
                            new TextBlock { Classes = { "mono" }, [!TextBlock.TextProperty] = new Binding("OfferDate") },
                        },
                    },
                    offerButton,
                },
            },
        };

        // Visibility follows HasDetail, not whether Detail is empty, so the view model has to keep
        // the two consistent.
        var cardDetail = new TextBlock
        {
            Name = "CardDetail",
            Classes = { "note" },
            [!TextBlock.TextProperty] = new Binding("Detail"),
            [!Visual.IsVisibleProperty] = new Binding("HasDetail"),
        };

        // Stacks header, flow strip, tiles, offer row and detail top to bottom with 16 between
        // them. The card's accessible name is the bound Title, the same value the header's title
        // text shows.
        var card = new PanelBorder
        {
            Classes = { "panel" },
            Padding = new Thickness(20, 20, 20, 20),
            [!Visual.IsVisibleProperty] = new Binding("IsLarge"),
            [!AutomationProperties.NameProperty] = new Binding("Title"),
            Child = new StackPanel
            {
                Spacing = 16,
                Children = { header, flow, tiles, offer, cardDetail },
            },
        };
        Motion.SetEnter(card, 2);

        // A one-row version with smaller padding and a 40-sized mark. It shows Title and
        // CompactLine and has its own activate button on the same ShowActivate path, so activation
        // is offered in whichever card is visible.
        var compact = new PanelBorder
        {
            Classes = { "panel" },
            Padding = new Thickness(20, 14, 20, 14),
            [!Visual.IsVisibleProperty] = new Binding("IsCompact"),
            [!AutomationProperties.NameProperty] = new Binding("Title"),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 16,
                Children =
                {
                    Mark(40),
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new TextBlock { Classes = { "name" }, [!TextBlock.TextProperty] = new Binding("Title") },
                            new TextBlock
                            {
                                Classes = { "soft" },
                                Margin = new Thickness(0, 2, 0, 0),
                                [!TextBlock.TextProperty] = new Binding("CompactLine"),
                            },
                        },
                    },
                    Secondary("ShowActivate"),
                },
            },
        };
        Motion.SetEnter(compact, 3);

        // The card and the compact card share one Panel cell and sit on top of each other. IsLarge
        // and IsCompact decide which one shows, and nothing here stops both from being visible
        // at once.
        var root = new Panel { Children = { card, compact } };

        // The scope is attached to the returned root, so name lookups start there. Only the seven
        // controls registered below can be found by name; the chip, tiles and flow strip cannot.
        // Each name must be unique within the scope.
        var scope = new NameScope();
        NameScope.SetNameScope(root, scope);
        scope.Register("CardTitle", cardTitle);
        scope.Register("StartButton", startButton);
        scope.Register("InstallButton", installButton);
        scope.Register("ValidUntil", validUntil);
        scope.Register("OfferText", offerText);
        scope.Register("OfferButton", offerButton);
        scope.Register("CardDetail", cardDetail);
        // Called after every Register call, because registering into a completed scope is not
        // allowed.
        scope.Complete();

        // Bindings stay unresolved until the panel is placed under an element that supplies a
        // DataContext.
        return root;
    }
}
