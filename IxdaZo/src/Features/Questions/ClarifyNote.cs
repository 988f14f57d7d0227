/*
 * Builds the chat cards for clarifying questions, both from the live prompt state and from settled
 * question cards. Build picks one card: a live question becomes a short note showing only the
 * first question, an undelivered question becomes a fixed-text note, and sent answers become
 * question and answer rows through Answers. Settled lays out a finished card the same way and can
 * also place an Answer Now button that calls back to the caller. Each card is wrapped by
 * QuestionUi.Card, and its outer bubble gets an accessible name, so a screen reader announces the
 * card as one item.
 */
using System.Collections.Generic;
using System.Linq;
using Taltedex.Core.Questions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Questions
{
    // Chat cards for clarifying questions: the live ask, an undelivered ask, and the
    // answers that were sent.
    internal static class ClarifyNote
    {
        // Shown in place of a question that never reached the app.
        public const string UndeliveredText = "This question didn’t reach the app, so it can’t be answered here. Press Stop to end the turn, then reply in chat.";

        // A live question wins, then an undelivered one, then the sent answers.
        // Null leaves an ordinary bubble.
        public static Border Build(ChatPrompts p)
        {
            if (p.Clarify is {} live)
            {
                var n = live.Questions.Count;
                // The heading counts every question, but only the first one is shown. With three
                // questions it reads "3 questions for you". With one question, or an empty list,
                // it reads "A question for you".
                var heading = n > 1 ? $"{n} questions for you" : "A question for you";
                // An empty question list makes FirstOrDefault return null, so the text falls back
                // to an empty string instead of throwing.
                var text = QuestionUi.Text(live.Questions.FirstOrDefault()?.Question ?? "",
                    13.5, "TextFillColorPrimaryBrush");
                // Clipping to two lines keeps the note compact. Note still copies the full
                // detail.Text into the accessible name, so nothing is lost to a screen reader.
                text.MaxLines = 2;
                text.TextTrimming = TextTrimming.CharacterEllipsis;
                return Note(heading, "\uE897", text);
            }
            if (p.ClarifyUndelivered)
                return Note("A question for you", "\uE7BA",
                    QuestionUi.Text(UndeliveredText, 13.5, "TextFillColorSecondaryBrush"));

            // Returning null tells the caller to keep the plain bubble when there is no question
            // state at all.
            return p.SentClarify is {} sent ? Answers(sent.Rows) : null;
        }

        /// <summary>
        /// Renders a settled card. The Answer Now button is created only when the card is
        /// answerable and a callback is given. Clicking it passes this same card back to answerNow.
        /// </summary>
        public static Border Settled(SettledClarifyCard card, System.Action<SettledClarifyCard> answerNow)
        {
            // Header supplies the title and an answered flag. The flag picks the header glyph and
            // is also passed on to QuestionUi.Header.
            var (title, answered) = Taltedex.Core.Questions.SettledClarify.Header(card);
            var body = new StackPanel { Spacing = 8 };
            body.Children.Add(QuestionUi.Header(title, answered ? "\uE738" : "\uE897", answered));

            // The button is kept in a local so the loop can claim it for the last row. It is still
            // non-null after the loop only if no row took it.
            Button answerButton = null;
            if (card.Answerable && answerNow != null)
            {
                answerButton = QuestionUi.Capsule("Answer Now", accent: true);
                answerButton.HorizontalAlignment = HorizontalAlignment.Right;
                answerButton.VerticalAlignment = VerticalAlignment.Center;
                AutomationProperties.SetAutomationId(answerButton, "clarify.answerNow");
                AutomationProperties.SetHelpText(answerButton,
                    Taltedex.Core.Questions.SettledClarify.AnswerNowHint(card));
                answerButton.Click += (_, _) => answerNow(card);
            }

            for (int index = 0; index < card.Rows.Count; index++)
            {
                var row = card.Rows[index];
                // Dividers go between rows and never before the first one, so n rows get n-1
                // dividers.
                if (index > 0)
                    body.Children.Add(new Border
                    {
                        Height = 1,
                        Background = QuestionUi.Brush("DividerStrokeColorDefaultBrush"),
                        Margin = new Microsoft.UI.Xaml.Thickness(0, 4, 0, 4),
                    });
                body.Children.Add(QuestionUi.Text(row.Question, 13,
                    "TextFillColorSecondaryBrush"));

                // An answer made only of whitespace counts as missing. A missing answer is shown
                // greyed, italic and not selectable.
                bool missing = row.Answer.Trim().Length == 0;
                // The row has three columns: an auto-width icon, the words in a star column that
                // takes the remaining width, and an auto column kept for the button.
                var line = new Grid { ColumnSpacing = 8 };
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                line.Children.Add(new FontIcon
                {
                    Glyph = missing ? "\uE738" : "\uE73E",
                    FontSize = 14,
                    Foreground = QuestionUi.Brush(missing ? "TextFillColorTertiaryBrush" : "AccentTextFillColorPrimaryBrush"),
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Microsoft.UI.Xaml.Thickness(0, 2, 0, 0),
                });
                // The shown text comes from SettledClarify.Words(row), not from row.Answer
                // directly.
                var words = QuestionUi.Text(Taltedex.Core.Questions.SettledClarify.Words(row), 14,
                    missing ? "TextFillColorTertiaryBrush" : "TextFillColorPrimaryBrush",
                    selectable: !missing);
                if (missing) words.FontStyle = global::Windows.UI.Text.FontStyle.Italic;
                Grid.SetColumn(words, 1);
                line.Children.Add(words);
                // The button sits inline in column 2 only when the last row is missing. Setting
                // answerButton to null marks it as placed, so the step after the loop skips it.
                if (answerButton != null && missing && index == card.Rows.Count - 1)
                {
                    Grid.SetColumn(answerButton, 2);
                    line.Children.Add(answerButton);
                    answerButton = null;
                }
                body.Children.Add(line);
            }

            // In every other case, such as an answered last row or no rows at all, the button goes
            // below the rows, right-aligned, with a small top margin.
            if (answerButton != null)
            {
                answerButton.Margin = new Microsoft.UI.Xaml.Thickness(0, 4, 0, 0);
                body.Children.Add(answerButton);
            }

            var bubble = QuestionUi.Card(body);
            // The fixed automation id lets UI automation find this card.
            AutomationProperties.SetAutomationId(bubble, "clarify.note");
            AutomationProperties.SetName(bubble, Taltedex.Core.Questions.SettledClarify.Spoken(card));
            return bubble;
        }

        /// <summary>
        /// The accessible name is "title. detail", so the undelivered note is read as its heading
        /// followed by the whole message.
        /// </summary>
        private static Border Note(string title, string glyph, TextBlock detail)
        {
            var bubble = QuestionUi.Card(new StackPanel { Spacing = 8, Children = { QuestionUi.Header(title, glyph), detail } });
            AutomationProperties.SetName(bubble, title + ". " + detail.Text);
            return bubble;
        }

        /// <summary>
        /// The spoken list collects the title plus one "question: value" entry per row. It is
        /// joined with ". " to form the bubble's accessible name.
        /// </summary>
        private static Border Answers(IReadOnlyList<SentClarifyRow> rows)
        {
            // all is true only when there is at least one row and every answer is null or
            // whitespace. An empty list therefore gets the title "Your answers".
            bool all = rows.Count > 0 && rows.All(r => string.IsNullOrWhiteSpace(r.Answer));
            var title = all
                ? (rows.Count == 1 ? "Question skipped" : $"{rows.Count} questions skipped")
                : (rows.Count == 1 ? "Your answer" : "Your answers");
            var body = new StackPanel { Spacing = 8 };
            body.Children.Add(QuestionUi.Header(title, all ? "\uE738" : "\uE897"));
            var spoken = new List<string> { title };
            for (int index = 0; index < rows.Count; index++)
            {
                var row = rows[index];
                if (index > 0)
                    body.Children.Add(new Border { Height = 1,
                        Background = QuestionUi.Brush("DividerStrokeColorDefaultBrush"),
                        Margin = new Microsoft.UI.Xaml.Thickness(0, 4, 0, 4) });
                body.Children.Add(QuestionUi.Text(row.Question, 13, "TextFillColorSecondaryBrush"));
                // A null Answer becomes an empty string here, so it also counts as missing.
                var answer = row.Answer?.Trim() ?? "";
                var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                var missing = answer.Length == 0;
                line.Children.Add(new FontIcon
                {
                    Glyph = missing ? "\uE738" : "\uE73E",
                    FontSize = 14,
                    Foreground = QuestionUi.Brush(missing ? "TextFillColorTertiaryBrush" : "AccentTextFillColorPrimaryBrush"),
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Microsoft.UI.Xaml.Thickness(0, 2, 0, 0),
                });
                // A missing answer shows "No answer" when Answer is null and "Skipped" when it was
                // sent blank. For example, "   " trims to empty and reads "Skipped".
                var value = missing ? (row.Answer == null ? "No answer" : "Skipped") : answer;
                var words = QuestionUi.Text(value, 14,
                    missing ? "TextFillColorTertiaryBrush" : "TextFillColorPrimaryBrush",
                    selectable: !missing);
                if (missing) words.FontStyle = global::Windows.UI.Text.FontStyle.Italic;
                line.Children.Add(words);
                body.Children.Add(line);
                // The spoken entry uses the shown value, so a skipped row is read as the question
                // followed by ": Skipped".
                spoken.Add(row.Question + ": " + value);
            }
            var bubble = QuestionUi.Card(body);
            AutomationProperties.SetName(bubble, string.Join(". ", spoken));
            return bubble;
        }
    }
}
