/*
 * Shows one project's deleted assets by file path and lets the user restore one or permanently
 * delete its file. Both actions act on the selected asset and do nothing without a selection.
 * After a successful action the list is reloaded from the store, and any exception is shown in a
 * message box. Permanent deletion also needs an explicit Yes in a warning box before the store is
 * called.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using MiriLix.Core;

namespace MiriLix.Desktop.Views;

internal sealed class RecycleWindow : Window
{
    public RecycleWindow(MainWindow host, Project project)
    {
        Owner = host;
        Title = "素材回收區";
        Width = 820;
        Height = 500;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(20) };
        Content = root;

        var buttons = new WrapPanel();
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);

        var note = new TextBlock
        {
            Text = "移入回收區不刪除檔案。曾核可、選用、生成或被任何版本引用的素材，程式會拒絕永久清除。",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
        };
        DockPanel.SetDock(note, Dock.Top);
        root.Children.Add(note);

        // Each asset is listed by its `Path` value.
        var list = new ListBox { DisplayMemberPath = nameof(Asset.Path) };
        root.Children.Add(list);
        // Replaces the item source with a fresh store query; it runs once at start and after each
        // action so the list follows the store.
        void Load()
        {
            list.ItemsSource = host.Store.ListArchivedAssets(project.Id);
        }
        Load();

        var restore = new Button { Content = "恢復所選素材" };
        restore.Click += (_, _) =>
        {
            try
            {
                if (list.SelectedItem is not Asset selected)
                {
                    return;
                }
                host.Store.RestoreAsset(selected.Id);
                Load();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message);
            }
        };
        buttons.Children.Add(restore);

        var delete = new Button { Content = "永久清除未被使用的匯入檔案" };
        delete.Click += (_, _) =>
        {
            try
            {
                if (list.SelectedItem is not Asset selected)
                {
                    return;
                }
                // Any answer other than Yes cancels before the store is touched.
                if (MessageBox.Show(this, "這會永久刪除此匯入檔案，無法復原。是否繼續？", "永久清除", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return;
                }
                // Whether the file may be removed is decided by the store; if it refuses by
                // throwing, the message goes to the box below.
                host.Store.DeleteUnreferencedAssetFile(selected.Id);
                Load();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message);
            }
        };
        buttons.Children.Add(delete);
    }
}
