/*
 * Adds Copy, Paste, Cut and Select all context menus to each TextBox and PasswordBox in a window
 * once it has loaded. AttachTree walks the visual tree recursively. An attached flag marks each
 * box so it is configured at most once. Password boxes also get Ctrl+C, X, V and A handling
 * through the clipboard helpers below, and the handlers mark these keys handled.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace pl.elmetix.MyDeskViewer
{
    internal static class InputClipboardMenus
    {
        /// <summary>
        /// Private attached flag, false by default. It is set before the menu is inspected, so a
        /// box skipped for a bound menu is still never revisited.
        /// </summary>
        private static readonly DependencyProperty ConfiguredProperty =
            DependencyProperty.RegisterAttached(
                "Configured",
                typeof(bool),
                typeof(InputClipboardMenus),
                new PropertyMetadata(false));

        public static void Enable(Window window)
        {
            // Only the tree present at Loaded is walked, so controls added later get no menu.
            window.Loaded += (_, _) => AttachTree(window);
        }

        /// <summary>
        /// Errors while configuring a node are swallowed so one control cannot stop the walk. If
        /// the child count cannot be read, that branch is skipped.
        /// </summary>
        private static void AttachTree(DependencyObject node)
        {
            try
            {
                if (node is TextBox textBox)
                    ConfigureTextBox(textBox);
                else if (node is PasswordBox passwordBox)
                    ConfigurePasswordBox(passwordBox);
            }
            catch
            {
            }

            int count;
            try
            {
                count = VisualTreeHelper.GetChildrenCount(node);
            }
            catch
            {
                return;
            }

            for (int i = 0; i < count; i++)
                AttachTree(VisualTreeHelper.GetChild(node, i));
        }

        private static void ConfigureTextBox(TextBox box)
        {
            if ((bool)box.GetValue(ConfiguredProperty))
                return;
            box.SetValue(ConfiguredProperty, true);

            // An existing menu is extended after a separator. A menu with ItemsSource set is left
            // untouched, since its Items cannot be changed then.
            ContextMenu menu = box.ContextMenu ?? new ContextMenu();
            if (menu.ItemsSource is not null)
                return;

            if (menu.Items.Count > 0)
                menu.Items.Add(new Separator());
            // With nothing selected, Copy selects and copies the whole text.
            menu.Items.Add(CreateItem("Copy", () =>
            {
                if (box.SelectionLength == 0)
                    box.SelectAll();
                box.Copy();
            }));
            menu.Items.Add(CreateItem("Paste", () => { if (!box.IsReadOnly) box.Paste(); }));
            menu.Items.Add(CreateItem("Cut", () => { if (!box.IsReadOnly) box.Cut(); }));
            menu.Items.Add(CreateItem("Select all", box.SelectAll));
            box.ContextMenu = menu;
        }

        private static void ConfigurePasswordBox(PasswordBox box)
        {
            if ((bool)box.GetValue(ConfiguredProperty))
                return;
            box.SetValue(ConfiguredProperty, true);

            ContextMenu menu = box.ContextMenu ?? new ContextMenu();
            if (menu.ItemsSource is not null)
                return;

            if (menu.Items.Count > 0)
                menu.Items.Add(new Separator());
            menu.Items.Add(CreateItem("Copy password", () => CopyPassword(box)));
            menu.Items.Add(CreateItem("Paste", () => PastePassword(box)));
            menu.Items.Add(CreateItem("Cut", () => { CopyPassword(box); box.Clear(); }));
            menu.Items.Add(CreateItem("Select all", box.SelectAll));
            box.ContextMenu = menu;

            // Acts only while Ctrl is held; other keys pass through unhandled.
            box.PreviewKeyDown += (_, e) =>
            {
                if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
                    return;
                if (e.Key == Key.C)
                {
                    CopyPassword(box);
                    e.Handled = true;
                }
                else if (e.Key == Key.X)
                {
                    CopyPassword(box);
                    box.Clear();
                    e.Handled = true;
                }
                else if (e.Key == Key.V)
                {
                    PastePassword(box);
                    e.Handled = true;
                }
                else if (e.Key == Key.A)
                {
                    box.SelectAll();
                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// Clipboard errors, for example when another process holds the clipboard, are swallowed.
        /// </summary>
        private static void CopyPassword(PasswordBox box)
        {
            try { Clipboard.SetText(box.Password ?? string.Empty); }
            catch { }
        }

        /// <summary>
        /// Replaces the whole password rather than inserting at the caret. Non-text clipboard
        /// content is ignored.
        /// </summary>
        private static void PastePassword(PasswordBox box)
        {
            try
            {
                if (!Clipboard.ContainsText())
                    return;
                box.Password = Clipboard.GetText();
                box.Focus();
            }
            catch { }
        }

        private static MenuItem CreateItem(string title, Action action)
        {
            var item = new MenuItem
            {
                Header = title
            };
            item.Click += (_, _) => action();
            return item;
        }
    }
}
