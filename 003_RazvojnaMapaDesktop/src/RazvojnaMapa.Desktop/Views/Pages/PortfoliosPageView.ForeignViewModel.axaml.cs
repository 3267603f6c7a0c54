/*
 * Builds three regions of a portfolio page in code instead of markup: a list region (Nav/Items), a
 * category region (CatNav/CatHost) and an own-entries region (MineNav/MineHost). Initialize stores
 * the view model, makes it the DataContext and builds all three regions. It then listens to
 * PropertyChanged so that a change of ListRebuildTick or MineRebuildTick rebuilds only the list or
 * the own-entries region. Each builder clears its panels before it reads the view model, so
 * calling it again replaces the content instead of appending to it. Rows either bind to an item
 * set as their DataContext or copy item values once when they are built.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using RazvojnaMapa.Desktop.Portfolio;

namespace RazvojnaMapa.Desktop.Views.Pages;

/// <summary>Liste/galerije predložaka. Kartica → otvaranje u Portfolio urejevalniku.</summary>
public partial class PortfoliosPageView : UserControl
{
    /// <summary>
    /// Stays null until Initialize runs, and each builder and handler returns early while it is
    /// null, so the view can be constructed and loaded before a view model is attached.
    /// </summary>
    private PortfoliosPageVM? vm;

    public PortfoliosPageView()
    {
        // The named panels that the builders fill come from the loaded markup, so Initialize is
        // only meaningful after this constructor has run.
        AvaloniaXamlLoader.Load(this);
    }

    public void Initialize(PortfoliosPageVM viewModel)
    {
        vm = viewModel;
        // Bindings in the markup that have no explicit source resolve against the view model from
        // here on.
        DataContext = vm;
        // Because BuildCategories ends by calling BuildMine, the own-entries region is built twice
        // here; the second call clears and replaces the first.
        BuildList();
        BuildCategories();
        BuildMine();
        // The tick properties act only as signals: any change notification with one of these names
        // triggers a full rebuild, whatever the new value is. The category region is not rebuilt
        // from here; it is built only in Initialize.
        vm.PropertyChanged += (_, e) =>
        {
            // Notifications for every other property are ignored, because bound controls update
            // themselves.
            if (e.PropertyName is nameof(PortfoliosPageVM.ListRebuildTick)) BuildList();
            else if (e.PropertyName is nameof(PortfoliosPageVM.MineRebuildTick)) BuildMine();
        };
    }

    /// <summary>Premakne zaznambo med Lastni in Galerija (↔): vle/klik.</summary>
    private async void mine_move(object? sender, RoutedEventArgs e)
    {
        if (vm is null) return;
        // The entry id travels in the sender's Tag, so only a Control whose Tag holds a string
        // moves anything.
        if (sender is not Control { Tag: string id }) return;
        // besedilo gumba pove smer
        var label = sender is Button b ? b.Content?.ToString() ?? "" : "";
        // The direction depends only on whether the button text contains "Galerija". A label
        // containing it promotes the entry to the community gallery; any other label, for example
        // "Lastni", demotes it to the user's own entries.
        if (label.Contains("Galerija")) await vm.PromoteToCommunityAsync(id);
        else await vm.DemoteToMineAsync(id);
    }

    // ---- list view ---------------------------------------------------------

    private void BuildList()
    {
        // Both panels are cleared before the null check, so a rebuild never leaves stale rows
        // behind.
        Nav.Children.Clear();
        Items.Children.Clear();
        if (vm is null) return;
        // The back button and title header appears only when ShowList is false. Its title text is
        // copied once, so a new title needs another rebuild.
        if (!vm.ShowList)
        {
            Nav.Children.Add(new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10,
                Children =
                {
                    new Button { Classes = { "secondary" }, Content = new SvgGlyph("back"), Command = vm.BackCommand },
                    new TextBlock { Classes = { "subhead" }, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                                    Text = vm.ListTitle }
                }
            });
        }
        // Rows appear in the order that ListItems yields them, one row per item.
        foreach (var item in vm.ListItems) Items.Children.Add(BuildRow(item));
    }

    /// <summary>Vodoravna postavitev elementov seznama.</summary>
    private static Panel BuildHorizontalItemsPanel() =>
        new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10 };

    /// <summary>Miniatura strani portfelja.</summary>
    private static Control BuildThumb()
    {
        // The Border with the "pageThumb" class supplies the frame and bottom spacing; the page
        // control inside is a fixed 110×156 preview with hints switched off.
        var wrap = new Border { Classes = { "pageThumb" }, Margin = new Avalonia.Thickness(0, 0, 0, 8) };
        var thumb = new PortfolioPageControl
        {
            Width = 110, Height = 156,
            ShowHints = false
        };
        // These bindings have no explicit source, so they resolve against whatever DataContext the
        // thumbnail inherits once it is placed in a row.
        thumb.Bind(PortfolioPageControl.PageProperty, new Binding("Page"));
        thumb.Bind(PortfolioPageControl.PageThemeProperty, new Binding("Theme"));
        wrap.Child = thumb;
        return wrap;
    }

    /// <summary>
    /// Binds to Title on the inherited DataContext, so the text follows that object rather than a
    /// copied value.
    /// </summary>
    private static Control BuildTitleText() =>
        new TextBlock { [!TextBlock.TextProperty] = new Binding("Title") };

    private static Control BuildRow(PortfolioListItemVM item)
    {
        // Name resolves through the row's DataContext, so renaming the item updates the text
        // without a rebuild.
        var title = new TextBlock { [!TextBlock.TextProperty] = new Binding("Name"),
                                    TextTrimming = TextTrimming.CharacterEllipsis };
        title.Classes.Add("body");
        title.FontWeight = Avalonia.Media.FontWeight.SemiBold;
        // Setting DataContext to the item makes every binding in the row resolve against it. The
        // ShowFabrike toggle writes back to the item, and the Edit button's IsVisible binds to the
        // same property, so checking the toggle shows the Edit button.
        return new Border
        {
            Classes = { "portfolioRow" },
            DataContext = item,
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("1*,Auto"),
                Children =
                {
                    new StackPanel
                    {
                        Spacing = 2, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                        Children =
                        {
                            title,
                            new TextBlock { Classes = { "caption", "muted" }, [!TextBlock.TextProperty] = new Binding("ModifiedText") }
                        }
                    },
                    new WrapPanel
                    {
                        [Grid.ColumnProperty] = 1, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                        Children =
                        {
                            new Button { Classes = { "secondary" },
                                         Margin = new Avalonia.Thickness(8, 0, 0, 0), Padding = new Avalonia.Thickness(12, 5, 12, 5),
                                         [!ContentControl.ContentProperty] = new Binding("Labels.Preview"),
                                         [!Button.CommandProperty] = new Binding("PreviewCommand") },
                            new ToggleButton { Classes = { "tool" }, Margin = new Avalonia.Thickness(8, 0, 0, 0),
                                               [!ToggleButton.IsCheckedProperty] = new Binding("ShowFabrike"),
                                               [!ContentControl.ContentProperty] = new Binding("Labels.Hints") },
                            new Button { Classes = { "secondary" },
                                         Margin = new Avalonia.Thickness(8, 0, 0, 0), Padding = new Avalonia.Thickness(12, 5, 12, 5),
                                         [!Avalonia.Visual.IsVisibleProperty] = new Binding("ShowFabrike"),
                                         [!ContentControl.ContentProperty] = new Binding("Labels.Edit"),
                                         [!Button.CommandProperty] = new Binding("EditCommand") }
                        }
                    }
                }
            }
        };
    }

    // ---- Kategorije --------------------------------------------------------

    private void BuildCategories()
    {
        // Clearing first makes a repeated call replace the header and the entries.
        CatNav.Children.Clear();
        CatHost.Children.Clear();
        if (vm is null) return;

        // Do seznama se pride iz STRUCTURE: izberi kategorijo.
        CatNav.Children.Add(new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10,
            Children =
            {
                new Button { Classes = { "secondary" }, Content = new SvgGlyph("back"), Command = vm.OpenStructureCommand },
                new TextBlock { Classes = { "subhead" }, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                                Text = vm.CurrentCategory is null
                                    ? vm.S("Portfolios.Categories.All")
                                    : vm.CurrentCategory.Title }
            }
        });

        // There are three cases. With no category selected, it shows category cards, or an empty
        // note if there are none. With a category selected, it shows an empty note or one row per
        // entry.
        if (vm.CurrentCategory is null)
        {
            if (vm.CatEntries.Count == 0)
            {
                CatHost.Children.Add(new TextBlock { Classes = { "caption", "muted" },
                    Text = vm.S("Portfolios.Categories.Empty") });
            }
            else
            {
                foreach (var entry in vm.CatEntries)
                {
                    // Each card passes its own entry as the CommandParameter, so the single
                    // OpenCategoryCommand knows which category was picked. The "usable" caption is
                    // hidden when entry.Usable is false.
                    var card = new Border { Classes = { "portfolioRow" },
                        Child = new Button { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                            Content = new StackPanel { Spacing = 4, Children =
                            {
                                new TextBlock { Text = entry.Title },
                                new TextBlock { Classes = { "caption", "muted" }, Text = vm.S("Portfolios.Entry.Usable"),
                                                IsVisible = entry.Usable }
                            } },
                            Command = vm.OpenCategoryCommand, CommandParameter = entry } };
                    CatHost.Children.Add(card);
                }
            }
        }
        else if (vm.CatEntries.Count == 0)
        {
            CatHost.Children.Add(new TextBlock { Classes = { "caption", "muted" }, Text = vm.S("Portfolios.Entry.Empty") });
        }
        else
        {
            // In this branch the entries are rendered by BuildRow, so each one gets live bindings
            // through its DataContext.
            foreach (var item in vm.CatEntries) CatHost.Children.Add(BuildRow(item));
        }
        // Lastni: bogat nabor poljubnih strani/risb spremenljive dolžine (Podjetje, Izvedbe, …)
        BuildMine();
    }

    // ---- Lastni strani / risbe (poljuben nabor, kot evidenca) -------------

    private void BuildMine()
    {
        // Clearing first lets MineRebuildTick and BuildCategories rebuild this region without
        // duplicating rows.
        MineNav.Children.Clear();
        MineHost.Children.Clear();
        if (vm is null) return;

        MineNav.Children.Add(new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10,
            Children =
            {
                new Button { Classes = { "secondary" }, Content = new SvgGlyph("back"), Command = vm.OpenStructureCommand },
                new TextBlock { Classes = { "subhead" }, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                                Text = vm.S("Portfolios.Mine.Title") },
                new TextBlock { Classes = { "caption", "muted" }, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                                Text = "  (trajno shranjen veljavni portfelj — namig je samo predlog)" }
            }
        });

        // When there are no own entries, the method returns after the empty note, so the templates
        // section and the vm.Mine rows are not shown either.
        if (vm.MineEntries.Count == 0)
        {
            MineHost.Children.Add(new TextBlock { Classes = { "caption", "muted" }, Text = vm.S("Portfolios.Mine.Empty") });
            return;
        }
        // Lastni SHRANJENI portfelji — greš nazaj k vnosom, se pokažejo na desni, ne izgubiš jih
        foreach (var item in vm.MineEntries)
        {
            // Names of up to 44 characters are kept as they are. A 50-character name becomes its
            // first 41 characters plus "…", which is 42 characters. TextTrimming can shorten it
            // further if the column is narrower.
            var title = new TextBlock { Text = item.Name.Length <= 44 ? item.Name : item.Name[..41] + "…",
                                        TextTrimming = TextTrimming.CharacterEllipsis };
            title.Classes.Add("body");
            title.FontWeight = Avalonia.Media.FontWeight.SemiBold;
            // Unlike BuildRow, the caption, labels, tooltips and visibility are copied once. Only
            // the ShowFabrike toggle and the Edit and Fill commands are bound through the item's
            // DataContext, so other changes show only after a rebuild.
            MineHost.Children.Add(new Border { Classes = { "portfolioRow" }, DataContext = item,
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("1*,Auto"),
                    Children =
                    {
                        new StackPanel { Spacing = 2, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                            Children =
                            {
                                title,
                                new TextBlock { Classes = { "caption", "muted" }, Text = item.ModifiedText }
                            } },
                        new WrapPanel
                        {
                            [Grid.ColumnProperty] = 1, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                            Children =
                            {
                                new Button { Classes = { "secondary" }, Content = new SvgGlyph("portfolio"), [ToolTip.TipProperty] = "Predogled",
                                             Margin = new Avalonia.Thickness(8, 0, 0, 0), Padding = new Avalonia.Thickness(12, 5, 12, 5),
                                             Command = item.PreviewCommand },
                                new ToggleButton { Classes = { "tool" }, Margin = new Avalonia.Thickness(8, 0, 0, 0), IsChecked = item.ShowFabrike,
                                                   Content = new SvgGlyph("portfolio"), [ToolTip.TipProperty] = "Namigi",
                                                   [!ToggleButton.IsCheckedProperty] = new Binding("ShowFabrike") },
                                new Button { Classes = { "secondary" }, Content = item.EditLabel, [ToolTip.TipProperty] = item.EditLabel,
                                             Margin = new Avalonia.Thickness(8, 0, 0, 0), Padding = new Avalonia.Thickness(12, 5, 12, 5),
                                             IsVisible = item.CanEdit, [!Button.CommandProperty] = new Binding("EditCommand") },
                                new Button { Classes = { "secondary" }, Content = item.FillLabel, [ToolTip.TipProperty] = item.FillLabel,
                                             Margin = new Avalonia.Thickness(8, 0, 0, 0), Padding = new Avalonia.Thickness(12, 5, 12, 5),
                                             IsVisible = item.CanEdit, [!Button.CommandProperty] = new Binding("FillCommand") }
                            }
                        }
                    }
                } });
        }

        // Predlogi strani
        MineHost.Children.Add(new Border { Classes = { "portfolioRow" },
            Child = new StackPanel { Spacing = 6, Children =
            {
                new TextBlock { Classes = { "subhead" }, Text = vm.S("Portfolios.Templates.Title") },
                new TextBlock { Classes = { "caption", "muted" }, Text = vm.S("Portfolios.Templates.Intro"), TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                new WrapPanel { Children =
                {
                    new Button { Classes = { "secondary" }, Content = vm.S("Portfolios.Templates.NewCanvas"), [ToolTip.TipProperty] = vm.S("Portfolios.Templates.NewCanvasTip"),
                                 Margin = new Avalonia.Thickness(0, 0, 8, 0), Padding = new Avalonia.Thickness(12, 5, 12, 5), Command = vm.NewCanvasTemplateCommand },
                    new Button { Classes = { "secondary" }, Content = vm.S("Portfolios.Templates.NewText"), [ToolTip.TipProperty] = vm.S("Portfolios.Templates.NewTextTip"),
                                 Margin = new Avalonia.Thickness(0, 0, 8, 0), Padding = new Avalonia.Thickness(12, 5, 12, 5), Command = vm.NewTextTemplateCommand },
                    new Button { Classes = { "secondary" }, Content = vm.S("Portfolios.Templates.OpenFolder"),
                                 Margin = new Avalonia.Thickness(0, 0, 8, 0), Padding = new Avalonia.Thickness(12, 5, 12, 5), Command = vm.OpenTemplatesFolderCommand }
                } }
            } } });
        // The template rows come after the templates header. Each row shows a title, a canvas/text
        // badge and preview, edit and open-folder buttons.
        foreach (var tpl in vm.Mine)
        {
            // The title is truncated with the same rule as the entries above (44 characters kept,
            // otherwise 41 plus "…"), but it is not made SemiBold.
            var title = new TextBlock { Text = tpl.Title.Length <= 44 ? tpl.Title : tpl.Title[..41] + "…",
                                        TextTrimming = TextTrimming.CharacterEllipsis,
                                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            title.Classes.Add("body");
            // The badge is chosen by IsCanvas: the canvas label when it is true, the text label
            // otherwise.
            var badge = new TextBlock { Classes = { "caption", "muted" },
                Text = tpl.IsCanvas ? vm.S("Portfolios.Template.Canvas") : vm.S("Portfolios.Template.Text"),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            // No DataContext is set here, so every value and command in the row is copied from the
            // template when it is built.
            MineHost.Children.Add(new Border { Classes = { "portfolioRow" },
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("1*,Auto"),
                    Children =
                    {
                        new WrapPanel { Children = { title, badge } },
                        new WrapPanel
                        {
                            [Grid.ColumnProperty] = 1, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                            Children =
                            {
                                new Button { Classes = { "secondary" }, Content = tpl.PreviewLabel, [ToolTip.TipProperty] = tpl.PreviewLabel,
                                             Margin = new Avalonia.Thickness(8, 0, 0, 0), Padding = new Avalonia.Thickness(12, 5, 12, 5), Command = tpl.PreviewCommand },
                                new Button { Classes = { "secondary" }, Content = tpl.EditLabel, [ToolTip.TipProperty] = tpl.EditLabel,
                                             Margin = new Avalonia.Thickness(8, 0, 0, 0), Padding = new Avalonia.Thickness(12, 5, 12, 5), Command = tpl.EditCommand },
                                new Button { Classes = { "secondary" }, Content = new SvgGlyph("open"), [ToolTip.TipProperty] = vm.S("Portfolios.Item.OpenFolderTip"),
                                             Margin = new Avalonia.Thickness(8, 0, 0, 0), Padding = new Avalonia.Thickness(12, 5, 12, 5), Command = tpl.OpenFolderCommand             }
                            }
                        }
                    }
                } });
        }
    }
}
