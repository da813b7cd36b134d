using System.Diagnostics;
using System.IO;
using System.Windows.Automation;
using KeySwitcher.Core.Logging;

namespace KeySwitcher.App.Services;

/// <summary>Пара «сокращение → текст» для импорта; таблица окна импорта правит её на месте.</summary>
public sealed class PuntoImportItem
{
    public string Trigger { get; set; } = string.Empty;
    public string Phrase { get; set; } = string.Empty;
}

/// <summary>
/// Импорт списка автозамены из Punto Switcher: чтение открытого списка запущенного Punto через
/// UI Automation или разбор строк «триггер[TAB]фраза».
/// </summary>
public static class PuntoImportService
{
    private const string ProcessName = "punto";
    private const string AutoreplaceSection = "Автозамена";

    /// <summary>Set when the import opened Punto's settings itself, so that only that window is closed afterwards.</summary>
    private static bool _openedByImport;

    /// <summary>Папка пользовательских данных Punto Switcher или null.</summary>
    public static string? FindUserDataDirectory()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var root = Path.Combine(appData, "Yandex", "Punto Switcher");
        var userData = Path.Combine(root, "User Data");
        return Directory.Exists(userData) ? userData : Directory.Exists(root) ? root : null;
    }

    /// <summary>
    /// Reads the rows of the autoreplace list shown in Punto's settings. When Punto runs but the
    /// list is not on screen, opens the settings (or switches an open settings window to its
    /// autoreplace page) and returns nothing with <paramref name="opened"/> set; the caller retries.
    /// </summary>
    public static IReadOnlyList<PuntoImportItem> ReadFromRunningPunto(out bool opened)
    {
        opened = false;
        try
        {
            var process = Process.GetProcessesByName(ProcessName).FirstOrDefault();
            if (process == null) return Array.Empty<PuntoImportItem>();

            var windows = PuntoWindows(process.Id);
            foreach (var window in windows)
            {
                var items = ReadList(window);
                if (items.Count > 0)
                {
                    Log.Info($"Punto-импорт: прочитано из окна Punto {items.Count}");
                    return items;
                }
            }

            var section = windows
                .Select(w => w.FindFirst(TreeScope.Descendants, new PropertyCondition(AutomationElement.NameProperty, AutoreplaceSection)))
                .FirstOrDefault(e => e != null);
            if (section != null)
            {
                Select(section);
            }
            else
            {
                // A second start of Punto brings up the running instance's settings window.
                var exe = process.MainModule?.FileName;
                if (exe == null) return Array.Empty<PuntoImportItem>();
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
            }
            _openedByImport = opened = true;
            return Array.Empty<PuntoImportItem>();
        }
        catch (Exception ex)
        {
            Log.Warn("Punto-импорт: не удалось прочитать окно Punto: " + ex.Message);
            return Array.Empty<PuntoImportItem>();
        }
    }

    /// <summary>Одна пара на строку: «триггер[TAB]фраза»; строка без TAB — фраза без триггера.</summary>
    public static List<PuntoImportItem> ParseLines(string[] lines, string source)
    {
        var items = new List<PuntoImportItem>();
        foreach (var raw in lines)
        {
            var line = raw.TrimEnd('\r');
            if (string.IsNullOrWhiteSpace(line)) continue;
            var tab = line.IndexOf('\t');
            items.Add(tab < 0
                ? new PuntoImportItem { Phrase = line }
                : new PuntoImportItem { Trigger = line[..tab], Phrase = line[(tab + 1)..] });
        }
        Log.Info($"Punto-импорт ({source}): прочитано {items.Count}");
        return items;
    }

    /// <summary>Закрывает окно настроек Punto, открытое импортом; сам Punto продолжает работать.</summary>
    public static void ClosePuntoSwitcher()
    {
        if (!_openedByImport) return;
        _openedByImport = false;
        try
        {
            foreach (var process in Process.GetProcessesByName(ProcessName))
            {
                foreach (var window in PuntoWindows(process.Id))
                {
                    if (window.TryGetCurrentPattern(WindowPattern.Pattern, out var pattern))
                        ((WindowPattern)pattern).Close();
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Punto-импорт: не удалось закрыть окно Punto: " + ex.Message);
        }
    }

    private static List<AutomationElement> PuntoWindows(int pid) =>
        AutomationElement.RootElement
            .FindAll(TreeScope.Children, new PropertyCondition(AutomationElement.ProcessIdProperty, pid))
            .Cast<AutomationElement>()
            .ToList();

    /// <summary>
    /// The autoreplace list is the one whose rows have columns (abbreviation, text); a page list
    /// with one name per row is skipped.
    /// </summary>
    private static List<PuntoImportItem> ReadList(AutomationElement window)
    {
        var lists = window.FindAll(TreeScope.Descendants, new OrCondition(
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.List),
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.DataGrid),
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Table)));
        var rowCondition = new OrCondition(
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ListItem),
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.DataItem));
        foreach (AutomationElement list in lists)
        {
            var items = new List<PuntoImportItem>();
            foreach (AutomationElement row in list.FindAll(TreeScope.Children, rowCondition))
            {
                var cells = row.FindAll(TreeScope.Children, Condition.TrueCondition);
                if (cells.Count < 2) continue;
                var trigger = cells[0].Current.Name ?? string.Empty;
                var phrase = cells[1].Current.Name ?? string.Empty;
                if (trigger.Length > 0 || phrase.Length > 0)
                    items.Add(new PuntoImportItem { Trigger = trigger, Phrase = phrase });
            }
            if (items.Count > 0) return items;
        }
        return new List<PuntoImportItem>();
    }

    private static void Select(AutomationElement element)
    {
        if (element.TryGetCurrentPattern(SelectionItemPattern.Pattern, out var selection))
            ((SelectionItemPattern)selection).Select();
        else if (element.TryGetCurrentPattern(InvokePattern.Pattern, out var invoke))
            ((InvokePattern)invoke).Invoke();
    }
}
