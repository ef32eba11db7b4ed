using Microsoft.Web.WebView2.Wpf;

namespace Fernwartung.SupportApp;

/// <summary>Window hosting the transport WebView.</summary>
public partial class TransportWindow
{
    /// <summary>Initializes the transport window host.</summary>
    public TransportWindow()
    {
        InitializeComponent();
    }

    /// <summary>Gets the embedded WebView.</summary>
    public WebView2 WebView
    {
        // External code reaches the transport WebView through this property to drive navigation
        // and scripting.
        get
        {
            return TransportWebView;
        }
    }
}
