/*
 * Lists deleted projects and deleted episodes from `host.Store` in one list, projects first, and
 * restores the selected one. Episode labels show the owning project's title when that project is
 * active, otherwise its raw id. After each successful restore the list is rebuilt from the store;
 * a failed restore shows the exception message and leaves the list as it is.
 */
using System.Windows;
using System.Windows.Controls;
using MiriLix.Core;

namespace MiriLix.Desktop.Views;

/// <summary>
/// Restoration surface for whole-project and whole-episode deletions.
/// </summary>
internal sealed class ProjectRecycleWindow : Window
{
    /// <summary>
    /// `IsProject` decides which restore call is made, `Id` is passed to it, and `Label` is what
    /// the list displays.
    /// </summary>
    private sealed record Entry(string Id, bool IsProject, string Label);

    public ProjectRecycleWindow(MainWindow host)
    {
        Owner = host;
        Title = "專案／集數回收區";
        Width = 740;
        Height = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel { Margin = new Thickness(20) };
        Content = root;

        var note = new TextBlock
        {
            Text = "刪除的專案與集數可在此還原，劇本、分鏡與素材檔案均保留。先還原專案，才能管理其集數；先前個別刪除的集數仍留在回收區。",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16),
        };
        DockPanel.SetDock(note, Dock.Top);
        root.Children.Add(note);

        // Starts disabled and is enabled only while a list entry is selected.
        var restore = new Button
        {
            Content = "還原所選項目",
            IsEnabled = false,
        };
        DockPanel.SetDock(restore, Dock.Bottom);
        root.Children.Add(restore);

        var list = new ListBox { DisplayMemberPath = nameof(Entry.Label) };
        root.Children.Add(list);

        void Load()
        {
            // Maps active project ids to titles for the episode labels; `ToDictionary` throws if
            // the store returns a duplicate id.
            var active = host.Store.ListProjects().ToDictionary(p => p.Id, p => p.Title);
            var archived = host.Store.ListArchivedProjects()
                .Select(p => new Entry(p.Id, true, $"專案｜{p.Title}"));
            var episodes = host.Store.ListArchivedEpisodes()
                .Select(e => new Entry(
                    e.Id,
                    false,
                    $"集數｜{active.GetValueOrDefault(e.ProjectId, e.ProjectId)} ／ {e.Title}"));
            // The `Select` queries are lazy; `ToList` runs them now and fixes the order as all
            // projects, then all episodes.
            list.ItemsSource = archived.Concat(episodes).ToList();
        }

        list.SelectionChanged += (_, _) => restore.IsEnabled = list.SelectedItem is Entry;
        restore.Click += (_, _) =>
        {
            if (list.SelectedItem is not Entry entry)
            {
                return;
            }
            try
            {
                if (entry.IsProject)
                {
                    host.Store.RestoreProject(entry.Id);
                }
                else
                {
                    host.Store.RestoreEpisode(entry.Id);
                }
                // Reloading removes the restored entry; restoring a project can also turn its
                // episodes' labels from ids into titles.
                Load();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "無法還原");
            }
        };

        Load();
    }
}
