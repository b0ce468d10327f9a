using System;
using System.Windows;
using MiriLix.Core.Diagnostics;

namespace MiriLix.Desktop.Views;

/// <summary>
/// Modal error surface (the catalog's UI half).
///
/// <para>The failure's cause and next step are the headline, so the helper
/// answers "what happened and what do I do" before anyone has to read what the
/// library said. The raw text is still there, expanded and copyable, because
/// that is what support reads — but it is detail, not the answer, and a
/// technical-first dialog was the defect this replaces.</para>
///
/// <para>A distinct dialog rather than <c>StatusText</c>, deliberately: a
/// validation hint belongs in the status line, never in a pop-up.</para>
/// </summary>
public partial class ErrorDialog : Window
{
    private readonly string report;
    private readonly ErrorGuidance guidance;

    /// <summary>True when the user asked to retry before closing.</summary>
    public bool RetryRequested { get; private set; }

    /// <summary>The tab the helper pointed at, or null to stay put.</summary>
    public ErrorDestination? GoTo { get; private set; }

    private ErrorDialog(Window? owner, ErrorGuidance guidance, string message,
        string? stage, string report, bool canRetry)
    {
        InitializeComponent();
        this.report = report;
        this.guidance = guidance;

        // Centering a dialog on a window that has not been laid out throws at
        // ShowDialog, which would replace the error it is reporting with its own.
        if (owner is not null && owner.IsLoaded)
        {
            Owner = owner;
        }

        // With no stage the badge shows only the code, with no dangling separator.
        CodeBadge.Text = stage is null ? guidance.Code : $"{guidance.Code} · {stage}";
        TitleText.Text = guidance.Title;
        CauseText.Text = guidance.Cause;
        NextStepText.Text = guidance.NextStep;
        DetailText.Text = report;

        // The raw text is the *detail*, so it never restates the section title
        // back at the user. "Backend reported that the request failed" under a
        // "Technical detail" heading reads as a repetition bug, not as support
        // data.
        if (string.Equals(message.Trim(), guidance.Cause, StringComparison.Ordinal))
        {
            DetailSection.Header = "診斷資訊";
        }

        // Both must hold: the caller knows whether the action can run again, and the catalog knows
        // whether this failure is worth retrying. Either one alone leaves the button collapsed.
        if (canRetry && guidance.Retryable)
        {
            RetryButton.Visibility = Visibility.Visible;
        }
        if (guidance.Destination != ErrorDestination.None)
        {
            DestinationButton.Content = guidance.DestinationLabel;
            DestinationButton.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Shows the dialog for <paramref name="error"/>.
    ///
    /// <para><paramref name="stage"/> is the action that was running, so the
    /// badge can say <c>ERR-SAVE · export_audio</c>; null when there is no single
    /// stage to name.</para>
    /// </summary>
    public static ErrorDialog ShowFor(Window? owner, Exception error, string? stage = null,
        bool canRetry = false)
    {
        var guidance = ErrorCatalog.Describe(error);
        var dialog = new ErrorDialog(
            owner,
            guidance,
            error.Message,
            stage,
            BuildDetail(error, stage),
            canRetry);
        // This blocks until the dialog closes, so RetryRequested and GoTo are final when the
        // caller reads them from the returned dialog.
        dialog.ShowDialog();
        return dialog;
    }

    /// <summary>
    /// The raw text shown under "Technical detail".
    ///
    /// <para>Built from one <c>Report(error, stage)</c>, redacted.</para>
    ///
    /// <para>When the report does not already contain the redacted message, the
    /// message is appended so the detail still carries what the library said.</para>
    /// </summary>
    private static string BuildDetail(Exception error, string? stage)
    {
        var report = ErrorCatalog.Report(error, stage);
        var cause = ErrorCatalog.Redact(error.Message);
        // Appends only when the redacted message is not already a substring of the report, so the
        // library's text appears once in the detail. The check is ordinal and case-sensitive, and
        // it runs after redaction, so it compares against what the user will actually see.
        return report.Contains(cause, StringComparison.Ordinal)
            ? report
            : report + "詳細：" + cause + Environment.NewLine;
    }

    private void RetryClick(object? sender, RoutedEventArgs e)
    {
        RetryRequested = true;
        Close();
    }

    private void DestinationClick(object? sender, RoutedEventArgs e)
    {
        // Wiring the tab switch is each caller's job, because the callers own
        // their own tabs. This only reports the destination.
        GoTo = guidance.Destination;
        // RetryRequested stays false on this path, so a caller sees either a retry or a
        // destination, never both.
        Close();
    }

    private void CopyClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            // The report copied is the same redacted text shown in DetailText, so a pasted report
            // never holds more than the dialog displayed.
            Clipboard.SetText(report);
            // The section is expanded after copying as well, so the user can see what went to the
            // clipboard.
            DetailSection.IsExpanded = true;
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            // Clipboard is locked by another process. The report is still on
            // screen to read out, so show it rather than crash the dialog.
            DetailSection.IsExpanded = true;
        }
    }

    private void CloseClick(object? sender, RoutedEventArgs e) => Close();
}
