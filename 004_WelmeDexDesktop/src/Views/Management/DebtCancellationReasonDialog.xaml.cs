/*
 * Collects a reason before a debt entry is cancelled; the warning names the entry number. Confirm
 * succeeds only with non-blank text and exposes the trimmed reason through CancellationReason.
 */
using System.Windows;

namespace WelmeDex.Desktop.Views.Management;

public partial class DebtCancellationReasonDialog : Window
{
    public string CancellationReason { get; private set; } = string.Empty;

    public DebtCancellationReasonDialog(string entryNo)
    {
        InitializeComponent();
        MessageText.Text = $"Hủy phiếu {entryNo} sẽ phục hồi toàn bộ số tiền đã phân bổ vào công nợ.";
        Loaded += (_, _) => ReasonTextBox.Focus();
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        var reason = ReasonTextBox.Text.Trim();
        // Whitespace-only input trims to empty, so it is rejected with an inline error and the
        // dialog stays open.
        if (reason.Length == 0)
        {
            ErrorText.Text = "Vui lòng nhập lý do hủy phiếu.";
            ReasonTextBox.Focus();
            return;
        }

        CancellationReason = reason;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
