namespace KeySwitcher.App.Views;

/// <summary>Строка списка запущенных процессов в окне выбора.</summary>
public sealed class ProcessPickItem
{
    public string ProcessName { get; set; } = string.Empty;
    public int Pid { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? FullPath { get; set; }
}
