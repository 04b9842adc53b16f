/*
 * Defines an empty 1310 by 783 window with no controls. The constructor only runs the layout
 * setup, and disposal hands off to the base form.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CORE.Synchronizer
{
    public class formFileManager : Form
    {
        private System.ComponentModel.IContainer components = null;

        #region ctor
        public formFileManager()
        {
            InitializeComponent();
        }
        #endregion



        #region Windows Form Designer generated code
        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // InitializeComponent never assigns components, so it stays null and only the base
            // disposal runs.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            SuspendLayout();
            // 
            // formFileManager
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1310, 783);
            Name = "formFileManager";
            Text = "formFileManager";
            ResumeLayout(false);
        }
        #endregion
        #endregion
    }
}
