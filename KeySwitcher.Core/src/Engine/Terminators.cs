namespace KeySwitcher.Core.Engine;

/// <summary>
/// Завершители слова: набранный символ из включённых в настройках завершает слово и запускает
/// поиск триггера.
/// </summary>
public static class Terminators
{
    public const string Space = "Space";
    public const string Enter = "Enter";
    public const string Tab = "Tab";

    private static readonly (string Name, char Char, string Label)[] Table =
    {
        (Space, ' ', "Пробел"),
        (Enter, '\r', "Enter"),
        (Tab, '\t', "Tab"),
        ("Period", '.', "Точка"),
        ("Comma", ',', "Запятая"),
        ("Semicolon", ';', "Точка с запятой"),
        ("Colon", ':', "Двоеточие"),
        ("Exclamation", '!', "Восклицательный знак"),
        ("Question", '?', "Вопросительный знак"),
    };

    public static IReadOnlyList<string> All { get; } = Table.Select(t => t.Name).ToArray();

    public static IReadOnlyList<string> Defaults { get; } = new[] { Space, Enter, Tab };

    public static string Localize(string name) =>
        Table.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)).Label ?? name;

    /// <summary>Имя завершителя для набранного символа ('\n' — тоже Enter) или null.</summary>
    public static string? NameOf(char c) =>
        c == '\n' ? Enter : Table.FirstOrDefault(t => t.Char == c).Name;
}
