using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace DraveDor
{
    /// <summary>
    /// Designer form with only an empty component container.
    /// </summary>
    public class Form1 : Form
    {
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Disposes the designer container before the base form releases its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Text = "Form1";
        }

        #endregion

        public Form1()
        {
            InitializeComponent();
        }
    }
}
