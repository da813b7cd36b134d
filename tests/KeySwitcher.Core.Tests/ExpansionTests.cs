using KeySwitcher.Core.Engine;
using KeySwitcher.Core.Models;
using Xunit;

namespace KeySwitcher.Core.Tests;

public sealed class ExpansionTests
{
    /// <summary>
    /// Feeds the text through a TriggerBuffer as typing would, then matches against its snapshot.
    /// </summary>
    private static ExpansionMatch? Type(ExpansionEngine engine, string typed)
    {
        var buffer = new TriggerBuffer();
        buffer.Append(typed);
        return engine.TryMatch(buffer.Snapshot());
    }

    [Fact]
    public void TypedTriggerExpandsToTheLongestMatch()
    {
        var engine = new ExpansionEngine();
        engine.Load(new[]
        {
            new Replacement { Trigger = "dr", Phrase = "доктор" },
            new Replacement { Trigger = "addr", Phrase = "Москва, ул. Ленина, 1" },
            new Replacement { Trigger = "off", Phrase = "выкл", Enabled = false },
        });

        // Both "dr" and "addr" end the typed text. The longer rule wins, and TriggerLength 4 is
        // how many typed characters get replaced.
        var match = Type(engine, "мой addr");
        Assert.Equal("Москва, ул. Ленина, 1", match!.Replacement.Phrase);
        Assert.Equal(4, match.TriggerLength);
        // A disabled rule never matches, even when typed exactly.
        Assert.Null(Type(engine, "off"));
    }

    [Fact]
    public void WordBoundaryAndCaseAreHonoured()
    {
        var engine = new ExpansionEngine();
        engine.Load(new[]
        {
            new Replacement { Trigger = "brb", Phrase = "сейчас вернусь" },
            new Replacement { Trigger = "ty", Phrase = "спасибо", WordBoundary = false, CaseSensitive = true },
        });

        // Matching ignores case by default, and the space before BRB satisfies the default word
        // boundary.
        Assert.NotNull(Type(engine, "ok BRB"));
        Assert.Null(Type(engine, "xbrb"));
        Assert.NotNull(Type(engine, "xty"));
        // The case-sensitive rule rejects "TY" even though its word boundary is off.
        Assert.Null(Type(engine, "TY"));
    }

    [Fact]
    public void AliasFromAnotherLayoutMatchesTheSameRule()
    {
        var engine = new ExpansionEngine { AliasProvider = t => t == "ghb" ? new[] { "привет".Substring(0, 3) } : Array.Empty<string>() };
        engine.Load(new[] { new Replacement { Trigger = "ghb", Phrase = "Привет!" } });

        // TriggerLength follows the alias that was typed (3 characters), not the rule's own
        // trigger.
        var match = Type(engine, "при");
        Assert.Equal("Привет!", match!.Replacement.Phrase);
        Assert.Equal(3, match.TriggerLength);

        // A throwing alias provider must not stop the rules loading, and the plain trigger still
        // matches.
        engine.AliasProvider = _ => throw new InvalidOperationException();
        engine.Load(new[] { new Replacement { Trigger = "ghb", Phrase = "Привет!" } });
        Assert.NotNull(Type(engine, "ghb"));
    }

    [Fact]
    public void TypedCharactersAreNamedAsTheSettingsNameTerminators()
    {
        Assert.Equal(Terminators.Space, Terminators.NameOf(' '));
        Assert.Equal(Terminators.Enter, Terminators.NameOf('\r'));
        Assert.Equal(Terminators.Enter, Terminators.NameOf('\n'));
        Assert.Contains(Terminators.NameOf('.'), Terminators.All);
        Assert.Null(Terminators.NameOf('a'));
        Assert.Equal(Terminators.Defaults, AppSettings.CreateDefault().Terminators);
    }
}
