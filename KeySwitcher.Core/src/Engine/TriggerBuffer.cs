namespace KeySwitcher.Core.Engine;

/// <summary>
/// Скользящий буфер последних напечатанных символов в текущем приложении.
/// Потокобезопасен: хук клавиатуры пишет из своего потока, сброс — из UI.
/// Живёт только в памяти; никогда не сохраняется на диск (приватность).
/// </summary>
public sealed class TriggerBuffer
{
    /// <summary>С запасом больше любого разумного триггера.</summary>
    public const int MaxLength = 128;

    private readonly object _sync = new();
    /// <summary>
    /// Capacity is preset to the limit, since the content never stays longer.
    /// </summary>
    private readonly System.Text.StringBuilder _chars = new(MaxLength);

    public int Length
    {
        get { lock (_sync) return _chars.Length; }
    }

    public void Append(char c)
    {
        lock (_sync)
        {
            _chars.Append(c);
            // Oldest characters are dropped: after 130 chars only the last 128 remain.
            if (_chars.Length > MaxLength)
                _chars.Remove(0, _chars.Length - MaxLength);
        }
    }

    public void Append(string text)
    {
        lock (_sync)
        {
            // A long string is appended whole first, then trimmed to its last 128 chars.
            _chars.Append(text);
            if (_chars.Length > MaxLength)
                _chars.Remove(0, _chars.Length - MaxLength);
        }
    }

    public void Backspace()
    {
        lock (_sync)
        {
            if (_chars.Length > 0) _chars.Length--;
        }
    }

    public void RemoveLast(int count)
    {
        lock (_sync)
        {
            // Clamping makes negative or oversized counts safe: 5 on a 3-char buffer empties it.
            count = Math.Clamp(count, 0, _chars.Length);
            _chars.Remove(_chars.Length - count, count);
        }
    }

    public void Clear()
    {
        lock (_sync) _chars.Clear();
    }

    /// <summary>Снимок буфера. Исключительно для матчинга; никуда не логируется целиком.</summary>
    public string Snapshot()
    {
        lock (_sync) return _chars.ToString();
    }
}
