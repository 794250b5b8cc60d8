/*
 * Builds two navigation bars in code from the view model's menu tree: a horizontal bar of
 * top-level entries and a collapsed rail of icon buttons. Both bars are rebuilt whenever the
 * DataContext changes or MenuItems raises CollectionChanged, and each rebuild clears its panel
 * first. Entries with children open a flyout that lists their descendants, indented by depth. Leaf
 * entries call Navigate, which runs NavigateMenuItemCommand only if CanExecute allows it. Buttons
 * inside the TreeView go through OnMenuButtonClick instead, which selects and toggles the
 * enclosing TreeViewItem.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PersonalRechnung.Localization;
using PersonalRechnung.Models;
using PersonalRechnung.ViewModels;

namespace PersonalRechnung.Views;

public partial class MainView : UserControl
{
    public MainView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Both bars depend only on the DataContext, so they are rebuilt here. Any DataContext that is
    /// not a MainViewModel leaves both panels empty.
    /// </summary>
    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        RebuildHorizontalNav();
        RebuildCollapsedNav();
    }

    /// <summary>
    /// Only buttons whose DataContext is a NavMenuItem with children are handled. Leaf items return
    /// early without marking the event handled.
    /// </summary>
    private void OnMenuButtonClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: NavMenuItem item })
        {
            return;
        }

        if (item.Children.Count == 0)
        {
            return;
        }

        // Untermenüs im TreeView aufklappen und den Eintrag auswählen.
        Avalonia.StyledElement? current = sender as Avalonia.StyledElement;
        // Walks up the parent chain from the clicked button until it reaches a TreeViewItem or the
        // chain ends.
        while (current is not null && current is not TreeViewItem)
        {
            current = current.Parent;
        }

        if (current is TreeViewItem treeViewItem)
        {
            treeViewItem.IsSelected = true;
            // Each click flips expansion, so a second click on the same entry collapses it again.
            treeViewItem.IsExpanded = !treeViewItem.IsExpanded;

            if (DataContext is MainViewModel mainViewModel)
            {
                // SelectedItem is set before the command runs, so the selection is updated even
                // when CanExecute refuses.
                mainViewModel.SelectedItem = item;
                if (mainViewModel.NavigateMenuItemCommand.CanExecute(item))
                {
                    mainViewModel.NavigateMenuItemCommand.Execute(item);
                }
            }

            // The event is only marked handled when an enclosing TreeViewItem was found.
            e.Handled = true;
        }
    }

    private void RebuildHorizontalNav()
    {
        // If the named panel is null, nothing is built and no collection subscription is made.
        if (HorizontalNavItems is null)
        {
            return;
        }

        HorizontalNavItems.Children.Clear();
        if (DataContext is not MainViewModel mainViewModel)
        {
            return;
        }

        foreach (var item in mainViewModel.MenuItems)
        {
            HorizontalNavItems.Children.Add(CreateTopLevelEntry(item));
        }

        // Removing the handler before adding it keeps a single subscription, even though this runs
        // on every rebuild, including rebuilds that the handler itself triggers.
        mainViewModel.MenuItems.CollectionChanged -= OnMenuItemsChanged;
        mainViewModel.MenuItems.CollectionChanged += OnMenuItemsChanged;
    }

    private void OnMenuItemsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Every kind of change (add, remove, reset) rebuilds both bars from scratch instead of
        // patching individual entries.
        RebuildHorizontalNav();
        RebuildCollapsedNav();
    }

    private Control CreateTopLevelEntry(NavMenuItem item)
    {
        // Menüpunkte mit Unterpunkten öffnen einen Flyout, alle anderen navigieren direkt.
        return item.Children.Count > 0
            ? CreateGroupButton(item)
            : CreateNavButton(item, indent: 0);
    }

    private void RebuildCollapsedNav()
    {
        if (CollapsedNavItems is null)
        {
            return;
        }

        CollapsedNavItems.Children.Clear();
        if (DataContext is not MainViewModel mainViewModel)
        {
            return;
        }

        foreach (var item in mainViewModel.MenuItems)
        {
            CollapsedNavItems.Children.Add(CreateRailButton(item));
        }
    }

    private Button CreateRailButton(NavMenuItem item)
    {
        // Uses IconGlyph when it is non-null. Otherwise groups get an arrow and leaves get a
        // bullet.
        string glyph = item.IconGlyph ?? (item.Children.Count > 0 ? "▸" : "•");

        Button button = new()
        {
            Width = 44,
            Height = 44,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Padding = new Avalonia.Thickness(0),
            Content = new TextBlock
            {
                Text = glyph,
                FontSize = 18,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            },
        };
        button.Classes.Add("app-nav");
        SetzeAutomatisierung(button, item);

        if (item.Children.Count > 0)
        {
            // The rail flyout uses the same descendant listing as CreateGroupButton, but with a
            // smaller minimum width (200 instead of 220).
            StackPanel panel = new() { Spacing = 2, MinWidth = 200 };
            AddDescendants(panel, item.Children, depth: 0);

            Border card = new()
            {
                Padding = new Avalonia.Thickness(6),
                Child = panel,
            };
            card.Classes.Add("app-card");

            button.Flyout = new Flyout { Content = card };
            button.Click += (_, _) =>
            {
                // Because of the IsOpen check, clicking while the flyout is already open does not
                // call ShowAt again.
                if (button.Flyout is { IsOpen: false })
                {
                    button.Flyout.ShowAt(button);
                }
            };
        }
        else
        {
            button.Click += (_, _) => Navigate(item);
        }

        return button;
    }

    private Control CreateNavLabel(NavMenuItem item)
    {
        StackPanel panel = new()
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };

        // The icon TextBlock is only added for a non-empty glyph, so items without an icon show
        // their title alone.
        if (!string.IsNullOrEmpty(item.IconGlyph))
        {
            panel.Children.Add(new TextBlock
            {
                Text = item.IconGlyph,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                FontSize = 14,
            });
        }

        panel.Children.Add(new TextBlock
        {
            Text = item.Title,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        });

        return panel;
    }

    private Button CreateNavButton(NavMenuItem item, int indent)
    {
        // The left margin is indent times 18. For example, depth 2 gives a 36-pixel inset inside a
        // flyout, and top-level buttons use indent 0.
        Button button = new()
        {
            Content = CreateNavLabel(item),
            Padding = new Avalonia.Thickness(12, 7),
            Margin = new Avalonia.Thickness(indent * 18, 0, 0, 0),
        };
        button.Classes.Add("app-nav-top");
        SetzeAutomatisierung(button, item);

        button.Click += (_, _) => Navigate(item);

        return button;
    }

    private Button CreateGroupButton(NavMenuItem item)
    {
        Button parent = new()
        {
            Content = CreateNavLabel(item),
            Padding = new Avalonia.Thickness(12, 7),
        };
        parent.Classes.Add("app-nav-top");
        SetzeAutomatisierung(parent, item);

        StackPanel panel = new() { Spacing = 2, MinWidth = 220 };
        AddDescendants(panel, item.Children, depth: 0);

        Border card = new()
        {
            Padding = new Avalonia.Thickness(6),
            Child = panel,
        };
        card.Classes.Add("app-card");

        parent.Flyout = new Flyout { Content = card };
        parent.Click += (_, _) =>
        {
            if (parent.Flyout is { IsOpen: false })
            {
                parent.Flyout.ShowAt(parent);
            }
        };

        return parent;
    }

    /// <summary>
    /// Flattens the subtree depth-first into one panel. For example, group A containing B (with a
    /// ViewModelType), which contains C (with a Command), yields B at depth 0 and C at depth 1 with
    /// an 18-pixel margin. Items that have neither a view model nor a command still recurse, so
    /// their children appear one level deeper.
    /// </summary>
    private void AddDescendants(StackPanel panel, IEnumerable<NavMenuItem> items, int depth)
    {
        foreach (var item in items)
        {
            // Nur Einträge mit eigener Ansicht oder eigenem Kommando bekommen einen
            // Button; reine Gruppenüberschriften dienen der Tiefenverschachtelung.
            if (item.ViewModelType is not null || item.Command is not null)
            {
                panel.Children.Add(CreateNavButton(item, depth));
            }
            AddDescendants(panel, item.Children, depth + 1);
        }
    }

    private static void SetzeAutomatisierung(Button button, NavMenuItem item)
    {
        // Both bars share this, so a rail button and a horizontal button for the same item expose
        // the same AutomationId and name to automation clients.
        Avalonia.Automation.AutomationProperties.SetAutomationId(button, item.AutomationKey);
        Avalonia.Automation.AutomationProperties.SetName(button, item.Title);
    }

    /// <summary>
    /// Shared by leaf buttons in both bars and in the flyouts. It does nothing when the DataContext
    /// is not a MainViewModel or when the command refuses the item.
    /// </summary>
    private void Navigate(NavMenuItem item)
    {
        if (DataContext is not MainViewModel mainViewModel)
        {
            return;
        }

        if (mainViewModel.NavigateMenuItemCommand.CanExecute(item))
        {
            mainViewModel.NavigateMenuItemCommand.Execute(item);
        }
    }
}
