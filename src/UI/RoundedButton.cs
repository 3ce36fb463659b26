using System.Drawing;
using System.Windows.Forms;

namespace Norvinix.UI
{
    /// <summary>
    /// A flat button whose corners are rounded.
    /// </summary>
    public class RoundedButton : Button
    {
        public int CornerRadius { get; set; } = 8;

        protected override void OnResize(System.EventArgs e)
        {
            base.OnResize(e);
            Region = new Region(RoundedPanel.RoundedRectangle(ClientRectangle, CornerRadius));
        }
    }
}
