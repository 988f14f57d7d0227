/*
 * Shows a content dialog that asks the user for one or more values described by a ValuePrompt,
 * using wording prepared by PromptSheetCopy. The constructor builds the optional command text, the
 * prompt text, one masked or plain input per field, a decline button and the dialog. Every edit
 * runs Validate, which enables the primary button only when PromptSheetCopy.Answer accepts the
 * typed values. All three answer routes (the primary button, Enter on the last field, and decline)
 * go through Answer, which sets _sending so that further answers are ignored until Reopen clears
 * it. ShowAsync sets Tucked when the dialog closes without an answer, and Drop hides the dialog
 * and clears the typed values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Taltedex.Core.Questions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Questions
{
    // The in-chat ask for a value. Enter moves to the next field and sends from the
    // last one; the decline button answers with an empty value.
    internal sealed class PromptSheet
    {
        public ValuePrompt Prompt { get; }
        public PromptSheetCopy Copy { get; }
        public ContentDialog Dialog { get; }
        /// <summary>
        /// Answer invokes this with the sheet and the value; the decline path passes an empty
        /// string. It is a public field, so it can be assigned after construction.
        /// </summary>
        public Action<PromptSheet, string> OnAnswer;
        /// <summary>
        /// Set to true when the dialog closes with no result while nothing is being sent. Answer
        /// and ShowAsync reset it to false.
        /// </summary>
        public bool Tucked { get; set; }
        /// <summary>
        /// Stops ShowAsync from opening the dialog a second time while it is already on screen.
        /// </summary>
        public bool Showing { get; private set; }

        private readonly List<Control> _fields;
        private readonly Button _decline;
        /// <summary>
        /// Set by Answer and cleared by Reopen. While it is set, Answer ignores calls, decline is
        /// disabled and the primary button stays off.
        /// </summary>
        private bool _sending;

        public PromptSheet(ValuePrompt prompt, string botName)
        {
            _fields = new List<Control>();
            Prompt = prompt;
            Copy = PromptSheetCopy.Make(prompt, botName);

            var panel = new StackPanel { Spacing = 10, MinWidth = 360 };
            // A command takes precedence over the missing-command message, so at most one of the
            // two is shown.
            if (Copy.Command is {} command)
            {
                panel.Children.Add(QuestionUi.Text("Command", 12, "TextFillColorSecondaryBrush"));
                panel.Children.Add(new Border
                {
                    Padding = new Microsoft.UI.Xaml.Thickness(12),
                    CornerRadius = new Microsoft.UI.Xaml.CornerRadius(8),
                    Background = QuestionUi.Brush("SubtleFillColorSecondaryBrush"),
                    Child = new TextBlock
                    {
                        Text = command, FontFamily = QuestionUi.Mono,
                        FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
                        MaxLines = 8, TextTrimming = TextTrimming.CharacterEllipsis,
                        IsTextSelectionEnabled = true,
                    },
                });
            }
            else if (Copy.CommandMissing is {} unavailable)
            {
                panel.Children.Add(QuestionUi.Text(unavailable, 12, "TextFillColorSecondaryBrush"));
            }

            panel.Children.Add(QuestionUi.Text(Copy.Text, 14, "TextFillColorPrimaryBrush"));
            if (Copy.Key is {} key)
            {
                var keyLine = QuestionUi.Text(key, 12.5, "TextFillColorSecondaryBrush");
                keyLine.FontFamily = QuestionUi.Mono;
                panel.Children.Add(keyLine);
            }

            foreach (var field in Copy.Fields)
            {
                // Secure and Password fields mask their input. Every other kind becomes a plain text
                // box with spelling and prediction turned off.
                Control input = field.Kind is PromptFieldKind.Secure or PromptFieldKind.Password
                    ? (Control)new PasswordBox { PlaceholderText = field.Placeholder, Header = field.Label }
                    : new TextBox
                    {
                        PlaceholderText = field.Placeholder,
                        Header = field.Label,
                        IsSpellCheckEnabled = false,
                        IsTextPredictionEnabled = false,
                        InputScope = Scope(field.Kind == PromptFieldKind.Code
                            ? InputScopeNameValue.NumericPin : InputScopeNameValue.EmailNameOrAddress),
                    };
                // Every change re-runs Validate, so the primary button follows whether the current
                // values form an answer.
                if (input is PasswordBox password) password.PasswordChanged += (_, _) => Validate();
                if (input is TextBox text) text.TextChanged += (_, _) => Validate();
                // All fields share one KeyDown handler, which locates the field by its index in
                // _fields. The order in which fields are added here is therefore the order Enter
                // moves through them.
                input.KeyDown += FieldKeyDown;
                _fields.Add(input);
                panel.Children.Add(input);
            }

            _decline = new Button
            {
                Content = Copy.Decline,
                HorizontalAlignment = HorizontalAlignment.Center,
                MinHeight = 36,
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Microsoft.UI.Xaml.Thickness(0),
                Foreground = QuestionUi.Brush("SystemFillColorCriticalBrush"),
            };
            // Decline sends an empty string straight to Answer, without going through Value, and
            // asks Answer to hide the dialog.
            _decline.Click += (_, _) => Answer("", hide: true);
            panel.Children.Add(_decline);

            // The primary button starts disabled until Validate accepts the values. Close produces
            // no answer, and ShowAsync then marks the sheet as tucked.
            Dialog = new ContentDialog
            {
                Title = Copy.Title,
                Content = panel,
                PrimaryButtonText = Copy.Primary,
                CloseButtonText = "Close",
                DefaultButton = ContentDialogButton.Primary,
                IsPrimaryButtonEnabled = false,
            };
            // Value is read again at click time. A null result cancels the close so the dialog
            // stays open. hide is false because the dialog closes by itself after an uncancelled
            // primary click.
            Dialog.PrimaryButtonClick += (_, e) =>
            {
                var value = Value();
                if (value is null) { e.Cancel = true; return; }
                Answer(value, hide: false);
            };
            // The first field gets focus when the dialog opens. With no fields, nothing is
            // focused.
            Dialog.Opened += (_, _) => _fields.FirstOrDefault()?.Focus(FocusState.Programmatic);
        }

        private static InputScope Scope(InputScopeNameValue name) =>
            new InputScope { Names = { new InputScopeName(name) } };

        /// <summary>
        /// Reads every field in order. A control of any other type contributes an empty string.
        /// </summary>
        private IReadOnlyList<string> Values() => _fields.Select(f => f switch
        {
            PasswordBox p => p.Password,
            TextBox t => t.Text,
            _ => "",
        }).ToList();

        /// <summary>
        /// PromptSheetCopy.Answer turns the prompt kind and the field values into the answer text.
        /// Null means the values are not yet acceptable, and both Validate and the send paths check
        /// for it.
        /// </summary>
        private string Value() => PromptSheetCopy.Answer(Prompt.Kind, Values());

        /// <summary>
        /// The primary button stays disabled while an answer is being sent, even when the values
        /// are valid.
        /// </summary>
        private void Validate() => Dialog.IsPrimaryButtonEnabled = !_sending && Value() != null;

        private void FieldKeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key != global::Windows.System.VirtualKey.Enter) return;
            e.Handled = true;
            // Enter on field i moves focus to field i+1. On the last field it sends only if Value
            // is non-null; otherwise the key is swallowed and nothing else happens. For example,
            // with two fields, Enter in the first one moves to the second.
            var index = _fields.IndexOf((Control)sender);
            if (index < _fields.Count - 1)
                _fields[index + 1].Focus(FocusState.Programmatic);
            else if (Value() is {} value)
                Answer(value, hide: true);
        }

        private void Answer(string value, bool hide = true)
        {
            if (_sending) return;
            _sending = true;
            _decline.IsEnabled = false;
            // Validate runs after _sending is set, so the primary button turns off along with
            // decline.
            Validate();
            Tucked = false;
            if (hide) Dialogs.Hide(Dialog);
            OnAnswer?.Invoke(this, value);
        }

        /// <summary>
        /// Lets the sheet answer again after a send. It re-enables decline and re-runs Validate on
        /// the values still in the fields, which are kept.
        /// </summary>
        public void Reopen()
        {
            _sending = false;
            _decline.IsEnabled = true;
            Validate();
        }

        public async Task ShowAsync(XamlRoot root)
        {
            // Returns without showing anything when the dialog is already showing, when
            // Dialogs.Busy is true, or when there is no XamlRoot.
            if (Showing || Dialogs.Busy || root == null) return;
            Showing = true;
            Tucked = false;
            try
            {
                var result = await Dialogs.ShowAsync(Dialog, root);
                // A None result with no send in progress means the dialog was closed without
                // answering. Decline and Enter set _sending before hiding the dialog, so those
                // paths never set Tucked.
                if (result == ContentDialogResult.None && !_sending) Tucked = true;
            }
            finally
            {
                // Showing is reset even if showing the dialog throws, so a later ShowAsync is not
                // blocked.
                Showing = false;
            }
        }

        // The chat left the window. Hide the sheet and clear what was typed into it.
        public void Drop()
        {
            // Only the dialog and the field contents are touched here. _sending, Tucked and
            // OnAnswer keep their values.
            Dialogs.Hide(Dialog);
            foreach (var field in _fields)
            {
                if (field is PasswordBox password) password.Password = "";
                else if (field is TextBox text) text.Text = "";
            }
        }
    }
}
