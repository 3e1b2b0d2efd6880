/*
 * Attached properties that tie a RichTextBox document to two bindable strings, Rtf and PlainText,
 * in both directions. Setting either property reloads the document from RTF when Rtf is non-blank,
 * and from PlainText otherwise. OnTextChanged serializes the document back into both properties
 * and pushes them to their binding sources. A per-box Updating flag stops each direction from
 * re-triggering the other. UpdateFromDocument runs the document-to-property path directly.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Documents = System.Windows.Documents;

namespace MA2Workbench.Views;

public static class RichTextBinding
{
    /// <summary>
    /// Reentrancy guard, stored separately on each box.
    /// </summary>
    private static readonly DependencyProperty UpdatingProperty =
        DependencyProperty.RegisterAttached("Updating", typeof(bool), typeof(RichTextBinding), new PropertyMetadata(false));
    /// <summary>
    /// BindsTwoWayByDefault makes plain XAML bindings write edits back without Mode=TwoWay.
    /// </summary>
    public static readonly DependencyProperty RtfProperty =
        DependencyProperty.RegisterAttached("Rtf", typeof(string), typeof(RichTextBinding), new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnContentChanged));
    public static readonly DependencyProperty PlainTextProperty =
        DependencyProperty.RegisterAttached("PlainText", typeof(string), typeof(RichTextBinding), new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnContentChanged));

    public static void SetRtf(DependencyObject target, string? value) => target.SetValue(RtfProperty, value);
    public static string? GetRtf(DependencyObject target) => (string?)target.GetValue(RtfProperty);
    public static void SetPlainText(DependencyObject target, string? value) => target.SetValue(PlainTextProperty, value);
    public static string? GetPlainText(DependencyObject target) => (string?)target.GetValue(PlainTextProperty);

    /// <summary>
    /// The event args are synthetic, built only to match the handler signature.
    /// </summary>
    public static void UpdateFromDocument(RichTextBox box) =>
        OnTextChanged(box, new TextChangedEventArgs(TextBoxBase.TextChangedEvent, UndoAction.None));

    private static void OnContentChanged(DependencyObject target, DependencyPropertyChangedEventArgs args)
    {
        // Ignores non-RichTextBox targets and the property changes that OnTextChanged itself
        // writes back.
        if (target is not RichTextBox box || (bool)box.GetValue(UpdatingProperty)) return;
        box.SetValue(UpdatingProperty, true);
        try
        {
            var rtf = GetRtf(box);
            var range = new Documents.TextRange(box.Document.ContentStart, box.Document.ContentEnd);
            // A blank Rtf falls back to PlainText, and a null PlainText clears the document.
            if (string.IsNullOrWhiteSpace(rtf))
            {
                range.Text = GetPlainText(box) ?? "";
                return;
            }
            // UTF-8 matches the decoding used when saving below, so a saved string loads back as
            // the same bytes.
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(rtf));
            // Malformed RTF throws ArgumentException, and the document then shows the plain text
            // instead.
            try { range.Load(stream, DataFormats.Rtf); }
            catch (ArgumentException) { range.Text = GetPlainText(box) ?? ""; }
        }
        finally
        {
            // Clearing the flag in finally keeps the box responsive even if loading throws
            // something else.
            box.SetValue(UpdatingProperty, false);
        }
    }

    private static void OnTextChanged(object sender, TextChangedEventArgs args)
    {
        if (sender is not RichTextBox box || (bool)box.GetValue(UpdatingProperty)) return;
        box.SetValue(UpdatingProperty, true);
        try
        {
            var range = new Documents.TextRange(box.Document.ContentStart, box.Document.ContentEnd);
            // TextRange.Text ends with the final paragraph break, so "Hi\r\n" becomes "Hi".
            var plain = range.Text.TrimEnd('\r', '\n');
            using var stream = new MemoryStream();
            range.Save(stream, DataFormats.Rtf);
            // SetCurrentValue keeps existing bindings in place. UpdateSource then pushes the value
            // even when the binding's trigger would not.
            box.SetCurrentValue(RtfProperty, Encoding.UTF8.GetString(stream.ToArray()));
            box.GetBindingExpression(RtfProperty)?.UpdateSource();
            box.SetCurrentValue(PlainTextProperty, plain);
            box.GetBindingExpression(PlainTextProperty)?.UpdateSource();
        }
        finally
        {
            box.SetValue(UpdatingProperty, false);
        }
    }
}
