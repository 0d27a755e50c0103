// A stand-in for the WebView2 SDK's WinForms control, for machines without the Edge WebView2
// runtime. It renders no page: it paints its background and the address of the loaded document.
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get; set; } = Color.White;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2();
                CoreWebView2.NavigationCompleted += (_, _) => Invalidate();
            }
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(DefaultBackgroundColor);
            TextRenderer.DrawText(e.Graphics, CoreWebView2?.Source ?? "", Font, ClientRectangle, ForeColor);
        }
    }
}
