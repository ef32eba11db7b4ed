/*
 * Loads a viewer page from a base URL and copies clipboard contents both ways between that page
 * and the local machine. Page messages whose source sits under the base URL write text or PNG
 * images to the local clipboard. A 500 ms timer runs from the first completed navigation until the
 * window closes, and it pushes local clipboard changes into the page by script. Shared fields hold
 * the last text, image fingerprint and clipboard sequence number, so a write made for the page is
 * not sent back to it.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace Fernwartung.SupportApp;

/// <summary>Technician workstation/viewer in one trusted WebView2 window.</summary>
public partial class TechnicianWindow : Window
{
    /// <summary>
    /// Trailing slashes are removed so the source check appends exactly one slash; a source that
    /// only shares a longer host-name prefix fails because the slash must follow directly.
    /// </summary>
    private readonly string _trustedBaseUrl;
    private readonly DispatcherTimer _clipboardTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(500),
    };
    private string? _lastClipboardText;
    private string? _lastClipboardImageFingerprint;
    /// <summary>
    /// An unchanged sequence number means nothing new has reached the clipboard since the last
    /// write or read.
    /// </summary>
    private uint _lastClipboardSequence;

    public TechnicianWindow(string baseUrl, string address, string? apiBaseUrl = null)
    {
        InitializeComponent();
        _trustedBaseUrl = baseUrl.TrimEnd('/');
        TechnicianWebView.CoreWebView2InitializationCompleted += WebView_Initialized;
        TechnicianWebView.NavigationCompleted += (_, _) => _clipboardTimer.Start();
        _clipboardTimer.Tick += ClipboardTimer_Tick;
        Closed += (_, _) => _clipboardTimer.Stop();
        // The API parameter is added only when a value is given.
        var api = string.IsNullOrWhiteSpace(apiBaseUrl) ? string.Empty : "&api=" + Uri.EscapeDataString(apiBaseUrl);
        TechnicianWebView.Source = new Uri(baseUrl + "/?code=" + Uri.EscapeDataString(address) + api);
    }

    /// <summary>Bridges copy and paste through only after technician viewer code initialization.</summary>
    private void WebView_Initialized(object? sender, CoreWebView2InitializationCompletedEventArgs e)
    {
        // Without a ready core the message bridge is never attached, so page-to-clipboard requests
        // are not handled.
        if (!e.IsSuccess || TechnicianWebView.CoreWebView2 == null)
        {
            return;
        }

        TechnicianWebView.CoreWebView2.WebMessageReceived += WebView_WebMessageReceived;
    }

    /// <summary>Accepts clipboard write requests from the active technician viewer.</summary>
    private void WebView_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (!e.Source.StartsWith(_trustedBaseUrl + "/", StringComparison.Ordinal))
        {
            return;
        }

        try
        {
            using var document = JsonDocument.Parse(e.WebMessageAsJson);
            var root = document.RootElement;
            if (!root.TryGetProperty("type", out var type))
            {
                return;
            }

            if (type.GetString() == "clipboard-write" && root.TryGetProperty("text", out var textValue))
            {
                var text = textValue.GetString();
                // This 16,384-character cap matches the timer's cap, so longer text is dropped in
                // both directions.
                if (text is not null && text.Length <= 16_384)
                {
                    Clipboard.SetText(text);
                    _lastClipboardText = text;
                    _lastClipboardImageFingerprint = null;
                    // Storing the sequence after this window's own write makes the next tick see
                    // no change, which stops the text from echoing back to the page.
                    _lastClipboardSequence = ClipboardImageTransfer.GetSequenceNumber();
                }
            }
            else if (type.GetString() == "clipboard-image-write" && root.TryGetProperty("base64", out var imageValue))
            {
                var base64 = imageValue.GetString();
                if (base64 is not null && ClipboardImageTransfer.TryWritePng(base64, out var fingerprint))
                {
                    _lastClipboardImageFingerprint = fingerprint;
                    _lastClipboardText = null;
                    _lastClipboardSequence = ClipboardImageTransfer.GetSequenceNumber();
                }
            }
        }
        catch (Exception exception) when (
            exception is JsonException or System.Runtime.InteropServices.ExternalException or NotSupportedException)
        {
            // requests are untrusted page data; malformed ones are ignored
        }
    }

    /// <summary>Pushes new local clipboard text or images to the technician viewer.</summary>
    private async void ClipboardTimer_Tick(object? sender, EventArgs e)
    {
        if (TechnicianWebView.CoreWebView2 == null)
        {
            return;
        }

        try
        {
            var sequence = ClipboardImageTransfer.GetSequenceNumber();
            if (sequence == _lastClipboardSequence)
            {
                return;
            }

            // An image on the clipboard is checked before text.
            if (ClipboardImageTransfer.TryReadPng(out var imageBase64, out var imageFingerprint))
            {
                // The sequence is stored only once the clipboard was read, so a read that fails
                // while another process holds the clipboard is retried on the next tick.
                _lastClipboardSequence = sequence;
                // The same fingerprint means the image is already known, such as one just written
                // from the page.
                if (imageFingerprint == _lastClipboardImageFingerprint)
                {
                    return;
                }

                _lastClipboardImageFingerprint = imageFingerprint;
                _lastClipboardText = null;
                await TechnicianWebView.ExecuteScriptAsync(
                    "window.technicianSession?.syncLocalClipboardImage(" + JsonSerializer.Serialize(imageBase64) + ")");
                return;
            }

            // A clipboard without text gives an empty string, which is still sent when it differs:
            // after "abc" was synced, copying only a file sends "" to the page.
            var text = Clipboard.ContainsText() ? Clipboard.GetText() : string.Empty;
            // If reading the text throws, this line is not reached and the sequence is retried on
            // the next tick.
            _lastClipboardSequence = sequence;
            if (text.Length > 16_384 || text == _lastClipboardText)
            {
                return;
            }

            _lastClipboardText = text;
            _lastClipboardImageFingerprint = null;
            // Serializing gives a quoted, escaped string literal, and the optional call does
            // nothing when the page has not defined the session object.
            await TechnicianWebView.ExecuteScriptAsync(
                "window.technicianSession?.syncLocalClipboard(" + JsonSerializer.Serialize(text) + ")");
        }
        catch (Exception exception) when (
            exception is System.Runtime.InteropServices.ExternalException
            or InvalidOperationException
            or NotSupportedException)
        {
            // clipboard owned briefly by another process or page navigating; retry next tick
        }
    }
}
