using System;
using System.Windows.Forms;

namespace Norvinix.UI
{
    /// <summary>
    /// A button that keeps a checked state, toggled by a click and shown with the Checkbox image.
    /// </summary>
    public class CheckboxButton : Button
    {
        private bool m_bChecked;

        public bool Checked
        {
            get { return m_bChecked; }
            set
            {
                m_bChecked = value;
                Image = value ? Norvinix.Properties.Resources.Checkbox : null;
            }
        }

        protected override void OnClick(EventArgs e)
        {
            Checked = !Checked;
            base.OnClick(e);
        }
    }
}
