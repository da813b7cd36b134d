/*
 * Gathers trigger-to-phrase pairs into an editable grid and then adds them to the app's
 * replacement rules. Pairs come either from reading the running external program's settings window
 * or from clipboard lines, and both paths go through Merge. Merge drops pairs whose trigger and
 * phrase were already merged during this window's lifetime. Import keeps only the rows that have
 * both a trigger and a phrase. It appends those whose trimmed trigger is not yet used, saves
 * through _services, closes the external program and closes with DialogResult true.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using KeySwitcher.App.Services;
using KeySwitcher.App.Views;
using KeySwitcher.Core.Logging;
using KeySwitcher.Core.Models;

namespace KeySwitcher.App.Views;

public partial class PuntoImportWindow : Window
{
    private readonly AppServices _services;
    private readonly ObservableCollection<PuntoImportItem> _items = new();
    /// <summary>
    /// Holds the trigger+phrase keys of every merged pair; it is compared ignoring case.
    /// </summary>
    private readonly HashSet<string> _seen = new(System.StringComparer.OrdinalIgnoreCase);

    public PuntoImportWindow(AppServices services)
    {
        InitializeComponent();
        Theming.ThemeManager.ApplyChrome(this);
        _services = services;
        // Import reads _items, so whatever the grid writes back into these items is what gets
        // imported.
        ItemsGrid.ItemsSource = _items;

        var dataDir = PuntoImportService.FindUserDataDirectory();
        var running = System.Diagnostics.Process.GetProcessesByName("punto").Length != 0;
        InfoText.Text = (dataDir != null ? "Данные Punto Switcher: " + dataDir : "Папка Punto Switcher не найдена.") + "\n" +
                        (running ? "Punto Switcher запущен — можно прочитать его список автозамен." : "Punto Switcher не запущен: запустите его, чтобы прочитать список автоматически.") +
                        "\n\nНажмите «Прочитать из запущенного Punto» — импортёр сам откроет окно настроек Punto (Автозамена), прочитает пары «сокращение → текст» и закроет его. " +
                        "Если Punto хранит только «быстрые слова» без сокращений, триггеры можно вписать в таблице. Также можно вставить строки «триггер[TAB]фраза» из буфера обмена.";
    }

    private async void ReadPunto_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // opened reports that the call had to open the settings window first, in which case
            // the list is read once more after a pause.
            var read = PuntoImportService.ReadFromRunningPunto(out var opened);
            if (opened)
            {
                // Окно «Автозамена» только что открылось —
                // ждём и пробуем ещё раз.
                StatusText.Text = "Открываю окно настроек Punto (Автозамена)…";
                // Awaiting keeps the UI responsive during the fixed 1500 ms wait; the surrounding
                // try keeps exceptions from escaping this async void handler.
                await System.Threading.Tasks.Task.Delay(1500);
                read = PuntoImportService.ReadFromRunningPunto(out opened);
            }
            if (read.Count == 0)
            {
                // opened still being true after the retry means the window was not ready yet, so
                // the user is asked to try again rather than shown a failure.
                StatusText.Text = opened
                    ? "Окно Punto открывается — нажмите «Прочитать» ещё раз через пару секунд."
                    : "Не удалось прочитать список: Punto не запущен, нет открытого списка или нет прав.";
                return;
            }
            // For example, 10 pairs read with 4 already merged earlier gives "Прочитано из Punto:
            // 10, добавлено: 6".
            int added = Merge(read);
            StatusText.Text = $"Прочитано из Punto: {read.Count}, добавлено: {added}.";
        }
        catch (System.Exception ex)
        {
            Log.Error("Импорт из Punto", ex);
            StatusText.Text = "Ошибка чтения: " + ex.Message;
        }
    }

    private void PasteClipboard_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard content that is not text is reported as empty.
            if (!Clipboard.ContainsText())
            {
                StatusText.Text = "Буфер обмена пуст.";
                return;
            }
            ParseAndMerge(Clipboard.GetText());
        }
        catch (System.Exception ex)
        {
            StatusText.Text = "Ошибка буфера обмена: " + ex.Message;
        }
    }

    private void ParseAndMerge(string text)
    {
        // Null text is treated as empty, and lines are split on '\n' only.
        var lines = (text ?? string.Empty).Split('\n');
        var parsed = PuntoImportService.ParseLines(lines, "буфер/файл");
        int added = Merge(parsed);
        StatusText.Text = string.IsNullOrWhiteSpace(text)
            ? "Вставьте список в поле выше."
            : $"Разобрано строк: {parsed.Count}, добавлено: {added}.";
    }

    /// <summary>Добавляет новые пары (без дубликатов по паре «триггер+фраза»), возвращает число добавленных.</summary>
    private int Merge(IEnumerable<PuntoImportItem> items)
    {
        int added = 0;
        foreach (var item in items)
        {
            // The separator keeps ("ab","c") and ("a","bc") apart; a null trigger counts as empty,
            // and because of the comparer, pairs that differ only in letter case count as
            // duplicates.
            var key = (item.Trigger ?? string.Empty) + "\u0001" + item.Phrase; // U+0001: заведомо не встречается в тексте
            if (_seen.Add(key))
            {
                _items.Add(item);
                added++;
            }
        }
        return added;
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var valid = _items.Where(i => !string.IsNullOrWhiteSpace(i.Trigger) && !string.IsNullOrWhiteSpace(i.Phrase)).ToList();
        if (valid.Count == 0)
        {
            StatusText.Text = "Нет правил с заполненным триггером. Впишите триггеры в таблице.";
            return;
        }

        // New rules are appended to clones of the current rules, and the taken-trigger set ignores
        // case.
        var rules = _services.Sync.Current.Replacements.Select(r => r.Clone()).ToList();
        var existing = new HashSet<string>(rules.Select(r => r.Trigger), System.StringComparer.OrdinalIgnoreCase);
        int added = 0;
        foreach (var item in valid)
        {
            var trigger = item.Trigger.Trim();
            // Add returning false also drops duplicates among the imported rows: with "brb" and
            // "BRB", only the first is kept.
            if (!existing.Add(trigger)) continue; // триггер уже занят
            // Imported rules are enabled, case-insensitive and word-bounded.
            rules.Add(new Replacement
            {
                Trigger = trigger,
                Phrase = item.Phrase,
                Enabled = true,
                CaseSensitive = false,
                WordBoundary = true
            });
            added++;
        }

        // Saving happens even when no rule was added, and the external program is closed only
        // after the save.
        _services.SaveRules(rules, "импорт из Punto Switcher");
        Log.Info($"Импорт из Punto: добавлено правил — {added}");
        // Правила уже внесены: окно автозамены Punto больше не нужно — закрываем.
        PuntoImportService.ClosePuntoSwitcher();
        // The skipped count is the valid rows minus the added ones: 8 valid rows with 5 added
        // shows 3 skipped.
        StatusText.Text = $"Импортировано: {added}. Пропущено (пустой/занятый триггер): {valid.Count - added}.";
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
