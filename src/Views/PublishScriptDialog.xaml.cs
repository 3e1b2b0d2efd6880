/*
 * Dialog that picks a target executor as a page number and an executor number, and shows a
 * read-only preview of the rows to publish. Input is limited in three places: typed text and
 * pasted text are filtered to ASCII digits, and ParsePart checks length and positivity when the
 * value is read. The dialog closes with true only after the combined "page.executor" string passes
 * CueProtocol.Executor.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MA2Workbench.Services;

namespace MA2Workbench.Views;

public partial class PublishScriptDialog : Window
{
    public PublishScriptDialog(string? suggestedExecutor, IReadOnlyList<PreviewRow> rows)
    {
        InitializeComponent();
        try
        {
            // The normalized suggestion is split into its two parts. If CueProtocol.Executor
            // rejects it, the page falls back to "1" and the executor box stays empty.
            var parts = CueProtocol.Executor(suggestedExecutor).Split('.');
            PageBox.Text = parts[0];
            ExecutorBox.Text = parts[1];
        }
        catch (ArgumentException)
        {
            PageBox.Text = "1";
        }

        PreviewGrid.ItemsSource = rows;
        // Focus is set on Loaded, once the window exists on screen, rather than in the
        // constructor.
        Loaded += (_, _) =>
        {
            PageBox.Focus();
            PageBox.SelectAll();
        };
    }

    /// <summary>"page.executor", taken from the two boxes. Throws ArgumentException when a
    /// box is not a positive whole number — Confirm rejects the click on that exception.</summary>
    public string ExecutorNumber => $"{ParsePart(PageBox.Text, "页码")}.{ParsePart(ExecutorBox.Text, "执行器号")}";

    private static bool IsDigits(string text) => text.Length > 0 && text.All(c => c >= '0' && c <= '9');

    private static string ParsePart(string text, string label)
    {
        // The six-digit cap keeps the value inside int. Because the value is reparsed, "007"
        // returns "7", and "0" is rejected.
        if (!IsDigits(text) || text.Length > 6 || !int.TryParse(text, out var value) || value <= 0)
            throw new ArgumentException(label + "请填写大于 0 的纯数字，最多 6 位。");
        return value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Setting Handled drops any typed input that contains a non-digit.
    /// </summary>
    private void DigitsOnly_OnTextInput(object sender, TextCompositionEventArgs e) =>
        e.Handled = !IsDigits(e.Text);

    private void DigitsOnly_OnPasting(object sender, DataObjectPastingEventArgs e)
    {
        // A paste is cancelled unless the clipboard holds Unicode text made only of digits.
        if (!e.DataObject.GetDataPresent(DataFormats.UnicodeText)
            || e.DataObject.GetData(DataFormats.UnicodeText) is not string text || !IsDigits(text))
            e.CancelCommand();
    }

    private void Confirm_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Catching every exception lets both ParsePart and CueProtocol rejections show one
            // warning and keep the dialog open.
            CueProtocol.Executor(ExecutorNumber);
        }
        catch (Exception ex)
        {
            ThemedMessageBox.Show(this, ex.Message, "目标执行器", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        DialogResult = true;
    }

    public sealed record PreviewRow(int Order, string Number, string LocalName, string ConsoleName);
}
