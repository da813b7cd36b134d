using KeySwitcher.Core.Models;

namespace KeySwitcher.Core.Engine;

/// <summary>
/// Движок подстановок. Совпадение всегда по суффиксу буфера ввода.
/// <para>Если подходит несколько правил, выигрывает самое длинное совпадение.</para>
/// </summary>
public sealed class ExpansionEngine
{
    /// <summary>
    /// Возвращает дополнительные формы триггера (например, тот же триггер, набранный в другой раскладке).
    /// Вызывается только для регистронезависимых правил; исключения провайдера игнорируются.
    /// <c>null</c> — алиасов нет (только буквальный триггер).
    /// </summary>
    public Func<string, IReadOnlyList<string>>? AliasProvider { get; set; }

    /// <summary>Правила в порядке: длина триггера по убыванию — самые длинные сначала.</summary>
    public IReadOnlyList<Replacement> Rules => _compiled.Select(e => e.Rule).Distinct().ToArray();

    /// <summary>
    /// Load builds a new array and swaps the reference, so readers iterating an old array are never
    /// disturbed.
    /// </summary>
    private volatile Entry[] _compiled = Array.Empty<Entry>();

    /// <summary>Атомарно заменяет набор правил. Учитываются только включённые и корректные правила,
    /// из правил с одинаковым Id берётся первое. Для регистронезависимых правил добавляются
    /// формы от <see cref="AliasProvider"/>.</summary>
    public void Load(IEnumerable<Replacement> rules)
    {
        var compiled = new List<Entry>();
        // Disabled or invalid rules are dropped before grouping, so a disabled duplicate does not
        // hide an enabled rule with the same Id.
        foreach (var rule in (rules ?? Enumerable.Empty<Replacement>())
                     .Where(r => r is not null && r.Enabled && r.IsValid)
                     .GroupBy(r => r.Id, StringComparer.Ordinal)
                     .Select(g => g.First()))
        {
            var cmp = rule.CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            // The set removes aliases equal to the literal trigger; comparison is ordinal even for
            // case-insensitive rules.
            var forms = new HashSet<string>(StringComparer.Ordinal) { rule.Trigger };
            // Дополнительные формы триггера указывают на то же правило.
            if (!rule.CaseSensitive && AliasProvider is not null)
            {
                try
                {
                    foreach (var alias in AliasProvider(rule.Trigger) ?? Array.Empty<string>())
                        if (!string.IsNullOrEmpty(alias) && alias.Length <= TriggerBuffer.MaxLength) forms.Add(alias);
                }
                catch { /* провайдер не роняет компиляцию: только буквальный триггер */ }
            }
            foreach (var form in forms)
                compiled.Add(new Entry(rule, form, cmp));
        }

        // Longest first makes the first hit in TryMatch the longest match; the name tie-break
        // keeps order stable across loads.
        _compiled = compiled
            .OrderByDescending(e => e.Text.Length)
            .ThenBy(e => e.Text, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>Есть ли правило, триггер которого является суффиксом буфера
    /// (без проверки границы слова).</summary>
    public bool CouldMatch(string buffer)
    {
        // Unlike TryMatch, a null buffer throws here.
        if (buffer.Length == 0) return false;
        foreach (var entry in _compiled)
        {
            if (buffer.Length < entry.Text.Length) continue;
            if (buffer.EndsWith(entry.Text, entry.Comparison)) return true;
        }
        return false;
    }

    /// <summary>Ищет самое длинное правило, триггер которого является суффиксом буфера.</summary>
    public ExpansionMatch? TryMatch(string buffer)
    {
        if (string.IsNullOrEmpty(buffer)) return null;

        foreach (var entry in _compiled)
        {
            var trigger = entry.Text;
            if (trigger.Length == 0 || buffer.Length < trigger.Length) continue;
            if (!buffer.EndsWith(trigger, entry.Comparison)) continue;

            if (entry.Rule.WordBoundary)
            {
                // Index of the char just before the trigger; e.g. buffer "a brb", trigger "brb": 5
                // - 3 - 1 = 1, a space, so it matches.
                var prevIndex = buffer.Length - trigger.Length - 1;
                // Начало буфера считается границей слова.
                if (prevIndex >= 0 && IsWordChar(buffer[prevIndex])) continue;
            }

            return new ExpansionMatch(
                entry.Rule,
                trigger.Length,
                buffer[^trigger.Length..]);
        }
        return null;
    }

    /// <summary>Символ считается частью слова (для границ).</summary>
    public static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    /// <summary>Скомпилированная форма правила: текст триггера и режим сравнения.</summary>
    private sealed record Entry(Replacement Rule, string Text, StringComparison Comparison);
}

/// <summary>
/// TriggerLength tells the caller how many typed characters to erase.
/// </summary>
public sealed record ExpansionMatch(Replacement Replacement, int TriggerLength, string MatchedTrigger);
