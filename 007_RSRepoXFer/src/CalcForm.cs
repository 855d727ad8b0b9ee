/*
 * Builds a fixed-size dialog with no buttons, holding one please-wait label that fills the whole
 * client area.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RSRepoXFer
{
    /// <summary>
    /// Shown while the size of the source folder tree is being calculated.
    /// </summary>
    public class CalcForm : Telerik.WinControls.UI.RadForm
    {
        private Label CalculatingLabel;

        public CalcForm()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            CalculatingLabel = new Label();
            SuspendLayout();
            // 
            // CalculatingLabel
            // 
            CalculatingLabel.Dock = DockStyle.Fill;
            CalculatingLabel.Name = "CalculatingLabel";
            CalculatingLabel.Text = "Calculating the size of the source folder, please wait...";
            CalculatingLabel.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // CalcForm
            // 
            ClientSize = new Size(360, 80);
            Controls.Add(CalculatingLabel);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Name = "CalcForm";
            ShowInTaskbar = false;
            Text = "Calculating";
            ResumeLayout(false);
        }
    }
}
