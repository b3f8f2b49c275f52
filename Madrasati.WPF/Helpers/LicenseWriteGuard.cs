/*
 * Disables write controls in a window while the license access state is read-only, and restores
 * them when that changes. Attach hooks a window once: it reapplies on access-state changes, on the
 * window's Loaded and when context menus open, and it swallows double-clicks on DataGrid rows
 * while read-only. Apply walks the visual tree, the logical tree and context menus. An element
 * counts as a write action if it is flagged with IsWriteAction, has a bound command whose name
 * looks like a write, or is a RadioButton. Block keeps each control's earlier IsEnabled in an
 * attached BlockState so Unblock can put it back.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Madrasati.Domain.Licensing;

namespace Madrasati.WPF.Helpers;

public static class LicenseWriteGuard
{
    /// <summary>
    /// XAML can set this attached flag to mark any element as a write action, whatever its command
    /// binding is.
    /// </summary>
    public static readonly DependencyProperty IsWriteActionProperty =
        DependencyProperty.RegisterAttached(
            "IsWriteAction",
            typeof(bool),
            typeof(LicenseWriteGuard),
            new PropertyMetadata(false));

    /// <summary>
    /// Marks windows Attach has already handled, so calling it twice does not add duplicate
    /// handlers.
    /// </summary>
    private static readonly DependencyProperty IsAttachedProperty =
        DependencyProperty.RegisterAttached(
            "IsAttached",
            typeof(bool),
            typeof(LicenseWriteGuard),
            new PropertyMetadata(false));

    /// <summary>
    /// Holds the IsEnabled value an element had before Block disabled it; a non-null value means
    /// the element is currently blocked.
    /// </summary>
    private static readonly DependencyProperty BlockStateProperty =
        DependencyProperty.RegisterAttached(
            "BlockState",
            typeof(BlockState),
            typeof(LicenseWriteGuard),
            new PropertyMetadata(propertyChangedCallback: null));

    public static void Attach(Window window)
    {
        if (GetIsAttached(window))
        {
            return;
        }

        // The flag is set before the access-state lookup, so a window whose lookup returns null
        // stays marked and is not hooked by later calls.
        SetIsAttached(window, true);
        var accessState = (Application.Current as App)
            ?.TryGetLicenseAccessState();
        if (accessState is null)
        {
            return;
        }

        // The handler is queued on the window's dispatcher at DataBind priority, and IsReadOnly is
        // read when that queued call runs, not when the event fires.
        EventHandler stateChanged =
            (_, _) => window.Dispatcher.BeginInvoke(
                DispatcherPriority.DataBind,
                () => Apply(window, accessState.IsReadOnly));
        accessState.Changed += stateChanged;
        // Removes the handler when the window closes, so the access state no longer refers to the
        // window through it.
        window.Closed += (_, _) => accessState.Changed -= stateChanged;
        // Passing true for handledEventsToo means the rescan still runs if another handler marks
        // Loaded as handled.
        window.AddHandler(
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler((_, _) => Apply(window, accessState.IsReadOnly)),
            true);
        // Only the context menu set on the element the event came from is scanned, and the scan is
        // queued at Loaded priority rather than run inside the opening handler.
        window.AddHandler(
            ContextMenuService.ContextMenuOpeningEvent,
            new ContextMenuEventHandler((_, args) =>
            {
                if (args.OriginalSource is not DependencyObject source ||
                    ContextMenuService.GetContextMenu(source) is not { } contextMenu)
                {
                    return;
                }

                window.Dispatcher.BeginInvoke(
                    DispatcherPriority.Loaded,
                    () => Apply(contextMenu, accessState.IsReadOnly));
            }),
            true);
        window.AddHandler(
            UIElement.PreviewMouseDownEvent,
            new MouseButtonEventHandler((_, args) =>
            {
                // Only double-clicks in read-only mode get past this check; ClickCount of 2 or
                // more counts, so a triple-click is caught too.
                if (!accessState.IsReadOnly || args.ClickCount < 2)
                {
                    return;
                }

                // FindAncestor follows logical Parent links, so only a row reached through that
                // chain is found; marking the event handled stops row double-click actions that
                // ignore handled events.
                if (FindAncestor<DataGridRow>(
                    args.OriginalSource as DependencyObject) is not null)
                {
                    args.Handled = true;
                }
            }),
            true);
        // Applies the current state to whatever the window already contains at attach time.
        Apply(window, accessState.IsReadOnly);
    }

    public static bool GetIsWriteAction(DependencyObject obj) =>
        (bool)obj.GetValue(IsWriteActionProperty);

    public static void SetIsWriteAction(
        DependencyObject obj,
        bool value) => obj.SetValue(IsWriteActionProperty, value);

    private static bool GetIsAttached(DependencyObject obj) =>
        (bool)obj.GetValue(IsAttachedProperty);

    private static void SetIsAttached(DependencyObject obj, bool value) =>
        obj.SetValue(IsAttachedProperty, value);

    private static BlockState? GetBlockState(DependencyObject obj) =>
        (BlockState?)obj.GetValue(BlockStateProperty);

    private static void SetBlockState(
        DependencyObject obj,
        BlockState? value) => obj.SetValue(BlockStateProperty, value);

    /// <summary>
    /// In read-only mode only write elements are blocked and all others are left as they are. In
    /// writable mode every element goes through Unblock, which does nothing for elements that carry
    /// no BlockState.
    /// </summary>
    internal static void Apply(DependencyObject root, bool isReadOnly)
    {
        foreach (var element in EnumerateTree(root))
        {
            var shouldBlock = GetIsWriteAction(element) ||
                IsWriteCommand(element) ||
                element is RadioButton;
            if (isReadOnly && shouldBlock)
            {
                Block(element);
            }
            else if (!isReadOnly)
            {
                Unblock(element);
            }
        }

        // Enabled states may have changed, so WPF is asked to re-run CanExecute for commands.
        CommandManager.InvalidateRequerySuggested();
    }

    private static void Block(DependencyObject element)
    {
        // Skipping elements that are already blocked keeps the first recorded IsEnabled; otherwise
        // a second read-only Apply would record false and Unblock could never re-enable the
        // control.
        if (element is not UIElement uiElement || GetBlockState(element) is not null)
        {
            return;
        }

        SetBlockState(element, new BlockState(uiElement.IsEnabled));
        // SetCurrentValue changes the effective value without replacing an existing binding or
        // local value on IsEnabled.
        uiElement.SetCurrentValue(UIElement.IsEnabledProperty, false);
    }

    private static void Unblock(DependencyObject element)
    {
        if (element is not UIElement uiElement || GetBlockState(element) is not { } state)
        {
            return;
        }

        // Clearing the state afterwards lets a later Block record the element's enabled state
        // afresh.
        uiElement.SetCurrentValue(UIElement.IsEnabledProperty, state.WasEnabled);
        SetBlockState(element, null);
    }

    /// <summary>
    /// Decides from the Command binding's path on a ButtonBase or MenuItem. It takes the last
    /// dotted segment and drops a trailing "Command"; explicit exclusions are then checked before
    /// the write prefixes and names. For example, "Vm.SaveStudentCommand" becomes "SaveStudent",
    /// which starts with Save and gives true, while "ClearFiltersCommand" becomes "ClearFilters"
    /// and gives false.
    /// </summary>
    private static bool IsWriteCommand(DependencyObject element)
    {
        var commandPath = element is ButtonBase button
            ? GetBindingPath(button, ButtonBase.CommandProperty)
            : element is MenuItem menuItem
                ? GetBindingPath(menuItem, MenuItem.CommandProperty)
                : null;
        if (string.IsNullOrWhiteSpace(commandPath))
        {
            return false;
        }

        var commandName = commandPath.Split('.').Last().Trim();
        // The suffix test is case-sensitive, so "savecommand" keeps its suffix; it still matches
        // the Save prefix because the prefix tests ignore case.
        if (commandName.EndsWith("Command", StringComparison.Ordinal))
        {
            commandName = commandName[..^"Command".Length];
        }

        if (commandName.Equals("ClearFilters", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (commandName.Equals("SwitchAcademicYear", StringComparison.OrdinalIgnoreCase) ||
            commandName.Equals("ChangeLanguage", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return commandName.StartsWith("Add", StringComparison.OrdinalIgnoreCase) ||
            commandName.StartsWith("Edit", StringComparison.OrdinalIgnoreCase) ||
            commandName.StartsWith("Delete", StringComparison.OrdinalIgnoreCase) ||
            commandName.StartsWith("Save", StringComparison.OrdinalIgnoreCase) ||
            commandName.StartsWith("Create", StringComparison.OrdinalIgnoreCase) ||
            commandName.StartsWith("Restore", StringComparison.OrdinalIgnoreCase) ||
            commandName.StartsWith("Enroll", StringComparison.OrdinalIgnoreCase) ||
            commandName.StartsWith("Unenroll", StringComparison.OrdinalIgnoreCase) ||
            commandName.StartsWith("Mark", StringComparison.OrdinalIgnoreCase) ||
            commandName.StartsWith("New", StringComparison.OrdinalIgnoreCase) ||
            commandName.StartsWith("Deactivate", StringComparison.OrdinalIgnoreCase) ||
            commandName.StartsWith("Activate", StringComparison.OrdinalIgnoreCase) ||
            commandName.Equals("ChangeQiraAh", StringComparison.OrdinalIgnoreCase) ||
            commandName.Equals("ClearAll", StringComparison.OrdinalIgnoreCase) ||
            commandName.Equals("ClearSampleData", StringComparison.OrdinalIgnoreCase) ||
            commandName.Equals("ClearLogo", StringComparison.OrdinalIgnoreCase) ||
            commandName.Equals("BrowseLogo", StringComparison.OrdinalIgnoreCase) ||
            commandName.Equals("PickAndRestoreBackup", StringComparison.OrdinalIgnoreCase) ||
            commandName.Equals("RestoreSelectedBackup", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Yields a path only for a plain Binding; no binding, a binding of another kind such as
    /// MultiBinding, or a binding without a path gives null, and IsWriteCommand treats that as not
    /// a write.
    /// </summary>
    private static string? GetBindingPath(
        DependencyObject element,
        DependencyProperty property)
    {
        return BindingOperations.GetBindingBase(element, property) is Binding binding
            ? binding.Path?.Path
            : null;
    }

    /// <summary>
    /// A depth-first, pre-order walk with an explicit stack. The seen set stops an element from
    /// being yielded twice when it is both a visual and a logical child. Logical children are
    /// pushed after visual ones, so they are popped first, and a context menu is visited after the
    /// element's children.
    /// </summary>
    private static IEnumerable<DependencyObject> EnumerateTree(DependencyObject root)
    {
        var seen = new HashSet<DependencyObject>();
        var pending = new Stack<DependencyObject>();
        pending.Push(root);

        while (pending.Count > 0)
        {
            var current = pending.Pop();
            if (!seen.Add(current))
            {
                continue;
            }

            yield return current;

            if (current is FrameworkElement element && element.ContextMenu is not null)
            {
                pending.Push(element.ContextMenu);
            }

            // VisualTreeHelper.GetChildrenCount accepts only Visual or Visual3D, so other objects,
            // such as content elements, add no visual children here.
            var visualCount = current is Visual or Visual3D
                ? VisualTreeHelper.GetChildrenCount(current)
                : 0;
            for (var index = visualCount - 1; index >= 0; index--)
            {
                pending.Push(VisualTreeHelper.GetChild(current, index));
            }

            if (current is FrameworkElement or FrameworkContentElement)
            {
                // Logical children can be plain objects such as string content, so only
                // DependencyObjects are kept; reversing keeps them in their original order when
                // popped.
                foreach (var child in LogicalTreeHelper.GetChildren(current)
                    .OfType<DependencyObject>()
                    .Reverse())
                {
                    pending.Push(child);
                }
            }
        }
    }

    /// <summary>
    /// Climbs logical Parent links of framework elements and content elements. It returns the first
    /// T found, or null when the chain ends or reaches another kind of object.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? element)
        where T : DependencyObject
    {
        while (element is not null)
        {
            if (element is T typed)
            {
                return typed;
            }

            element = element switch
            {
                FrameworkElement { Parent: { } parent } => parent,
                FrameworkContentElement { Parent: { } parent } => parent,
                _ => null
            };
        }

        return null;
    }

    /// <summary>
    /// A reference type is used so that a null attached value can mean "not blocked", separately
    /// from the saved enabled flag.
    /// </summary>
    private sealed class BlockState
    {
        public BlockState(bool wasEnabled)
        {
            WasEnabled = wasEnabled;
        }

        public bool WasEnabled { get; }
    }
}
