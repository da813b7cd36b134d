/*
 * Shows a dialog listing the running processes and lets the user pick one or more of them. The
 * grid is bound to a filtered view over _items, so typing in the search box hides rows without
 * rebuilding the list. LoadProcesses fills the list once the window has loaded, and again on
 * demand. Add, or a double-click on the grid, copies the grid selection into SelectedItems and
 * closes with DialogResult true. Cancel closes with false, and SelectedItems stays empty.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace KeySwitcher.App.Views;

/// <summary>
/// Выбор одного или нескольких запущенных процессов.
/// </summary>
public partial class ProcessPickerWindow : Window
{
    private readonly ObservableCollection<ProcessPickItem> _items = new();
    private readonly ICollectionView _view;

    /// <summary>Выбранные пользователем процессы (заполняется только при нажатии «Добавить»).</summary>
    public IReadOnlyList<ProcessPickItem> SelectedItems { get; private set; } = System.Array.Empty<ProcessPickItem>();

    public ProcessPickerWindow()
    {
        InitializeComponent();
        KeySwitcher.App.Theming.ThemeManager.ApplyChrome(this);

        // The grid binds to this view rather than to _items, so Filter decides which rows are
        // visible and _view.Refresh re-runs it over every item.
        _view = CollectionViewSource.GetDefaultView(_items);
        _view.Filter = Filter;
        ProcessesGrid.ItemsSource = _view;

        // Список грузим после отрисовки окна — перечисление процессов может занять время.
        Loaded += (_, _) => LoadProcesses();
    }

    private void LoadProcesses()
    {
        _items.Clear();
        var self = System.Environment.ProcessId;
        // Processes are sorted by name, and each one is disposed in finally, including the skipped
        // own process, because continue inside try still runs finally.
        foreach (var p in Process.GetProcesses().OrderBy(p => p.ProcessName))
        {
            try
            {
                if (p.Id == self) continue;
                // Главное окно и путь к exe могут быть недоступны для системных процессов — терпимо.
                var title = p.MainWindowTitle ?? string.Empty;
                string? path = null;
                // A failure to read the module only leaves path null, so the row is still added
                // with its name and title.
                try { path = p.MainModule?.FileName; } catch { /* нет прав / 32-bit процесс */ }
                _items.Add(new ProcessPickItem
                {
                    ProcessName = p.ProcessName + ".exe",
                    Pid = p.Id,
                    Title = title,
                    FullPath = path
                });
            }
            catch { /* процесс мог завершиться во время перечисления */ }
            finally { p.Dispose(); }
        }
        _view.Refresh();
        // The count is the full list, not the filtered rows: with 150 processes and 3 matching the
        // search, it still shows 150.
        StatusText.Text = $"Процессов: {_items.Count}. Выберите один или несколько (Ctrl/Shift).";
    }

    private bool Filter(object item)
    {
        // An empty or whitespace-only query shows everything, and the query is trimmed, so "  note
        // " searches for "note".
        var query = SearchBox?.Text?.Trim();
        if (string.IsNullOrEmpty(query)) return true;
        if (item is not ProcessPickItem p) return false;
        // This is a case-insensitive substring match on any of the three fields, and a null path
        // never matches.
        return p.ProcessName.Contains(query, System.StringComparison.OrdinalIgnoreCase)
               || p.Title.Contains(query, System.StringComparison.OrdinalIgnoreCase)
               || (p.FullPath?.Contains(query, System.StringComparison.OrdinalIgnoreCase) ?? false);
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => _view.Refresh();

    private void Refresh_Click(object sender, RoutedEventArgs e) => LoadProcesses();

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var selected = ProcessesGrid.SelectedItems.Cast<ProcessPickItem>().ToList();
        // With nothing selected, the window stays open and SelectedItems keeps its previous value.
        if (selected.Count == 0)
        {
            StatusText.Text = "Ничего не выбрано.";
            return;
        }
        SelectedItems = selected;
        DialogResult = true;
        Close();
    }

    private void ProcessesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Add_Click(sender, e);

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
