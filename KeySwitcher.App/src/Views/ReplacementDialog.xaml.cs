/*
 * Edits a Replacement in place. The constructor copies the rule's fields into the controls. Save
 * checks them and writes back into the same object only when every check passes, then closes with
 * DialogResult true. Cancel leaves the rule untouched.
 */
using System.Windows;
using KeySwitcher.Core.Models;
using KeySwitcher.App.Views;

namespace KeySwitcher.App.Views;

public partial class ReplacementDialog : Window
{
    private readonly Replacement _rule;

    public ReplacementDialog(Replacement rule, bool isNew)
    {
        InitializeComponent();
        Theming.ThemeManager.ApplyChrome(this);
        _rule = rule;
        Title = isNew ? "Новое правило" : "Изменить правило";

        TriggerBox.Text = rule.Trigger;
        PhraseBox.Text = rule.Phrase;
        EnabledCheck.IsChecked = rule.Enabled;
        CaseCheck.IsChecked = rule.CaseSensitive;
        BoundaryCheck.IsChecked = rule.WordBoundary;
        // Focusing and selecting the trigger on load means typing replaces it straight away.
        Loaded += (_, _) => { TriggerBox.Focus(); TriggerBox.SelectAll(); };
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var trigger = TriggerBox.Text.Trim();
        var phrase = PhraseBox.Text;
        if (string.IsNullOrEmpty(trigger))
        {
            ErrorText.Text = "Триггер не может быть пустым.";
            return;
        }
        // The trigger is already trimmed, so this catches inner whitespace such as "a b".
        if (trigger.Contains(' ') || trigger.Contains('\t') || trigger.Contains('\n'))
        {
            ErrorText.Text = "Триггер не должен содержать пробелов и переносов строк.";
            return;
        }
        // The phrase is not trimmed, so a phrase of spaces only is accepted.
        if (string.IsNullOrEmpty(phrase))
        {
            ErrorText.Text = "Фраза не может быть пустой.";
            return;
        }
        // The fields are written only after all checks pass, so a rejected save leaves the rule
        // unchanged.
        _rule.Trigger = trigger;
        _rule.Phrase = phrase;
        // Comparing with true turns an unset (null) check box into false.
        _rule.Enabled = EnabledCheck.IsChecked == true;
        _rule.CaseSensitive = CaseCheck.IsChecked == true;
        _rule.WordBoundary = BoundaryCheck.IsChecked == true;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
