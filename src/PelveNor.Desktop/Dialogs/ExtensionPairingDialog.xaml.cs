/*
 * Asks the user to approve an extension pairing within a time limit. A 250 ms timer recomputes the
 * time left from a fixed UTC deadline, so late ticks do not make the countdown drift. Allow, Deny
 * and timeout all pass through CloseWith, which always sets DialogResult true. Callers must
 * therefore read Approved, not DialogResult, to learn the answer.
 */
using PelveNor.Desktop.Locale;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace PelveNor.Desktop.Dialogs;

public partial class ExtensionPairingDialog : Window
{
    private readonly DispatcherTimer _countdown;
    private DateTime _deadline;

    public bool Approved { get; private set; }

    public ExtensionPairingDialog(TimeSpan timeout)
    {
        InitializeComponent();
        _deadline = DateTime.UtcNow + timeout;
        _countdown = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _countdown.Tick += OnTick;
        _countdown.Start();
        // Called once the window is loaded, so the text is filled before the first tick and a zero
        // or negative timeout closes as denied straight away (DialogResult needs a shown window).
        Loaded += (_, _) => UpdateCountdown();
    }

    private void OnTick(object? sender, EventArgs e) => UpdateCountdown();

    private void UpdateCountdown()
    {
        var remaining = _deadline - DateTime.UtcNow;
        if (remaining.TotalSeconds <= 0)
        {
            CloseWith(approved: false);
            return;
        }
        // Rounds up, so 2.3 seconds left shows as 3 and the text never reads 0 while the dialog is
        // still open.
        CountdownText.Text = string.Format(Strings.ExtensionPairingCountdown,
            (int)Math.Ceiling(remaining.TotalSeconds));
    }

    private void OnAllowClick(object sender, RoutedEventArgs e) => CloseWith(approved: true);
    private void OnDenyClick(object sender, RoutedEventArgs e) => CloseWith(approved: false);
    private void OnTitleBarDrag(object sender, MouseButtonEventArgs e) => DragMove();

    private void CloseWith(bool approved)
    {
        _countdown.Stop();
        Approved = approved;
        // True is used even for a denial, so the dialog reliably ends. The actual answer is
        // carried only by Approved.
        DialogResult = true;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stops the timer when the window is closed by any other route too, so ticks never touch a
        // closed window.
        _countdown.Stop();
        base.OnClosed(e);
    }
}
