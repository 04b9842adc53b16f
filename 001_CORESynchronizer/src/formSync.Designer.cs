using System;
using System.Drawing;
using System.Windows.Forms;

namespace CORE.Synchronizer
{
    public partial class formSync
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Button buttonStartProcessor;
        private System.Windows.Forms.Label labelStatus;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label labelPath;
        private System.Windows.Forms.Timer killTimer;
        private System.Windows.Forms.Button buttonStop;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Button buttonCheckCore;
        private System.Windows.Forms.GroupBox groupboxSteps;
        private System.Windows.Forms.Button buttonCheckClients;
        private System.Windows.Forms.Button buttonGetJournalsFromCore;
        private System.Windows.Forms.Button buttonProcessClientJournals;
        private System.Windows.Forms.Button buttonProcessJournals;
        private System.Windows.Forms.Button buttonRetrieveJournals;
        private System.Windows.Forms.Button buttonProcessNotifications;
        private System.Windows.Forms.Button buttonShowOutput;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.Button button3;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.buttonStartProcessor = new System.Windows.Forms.Button();
            this.labelStatus = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.labelPath = new System.Windows.Forms.Label();
            this.killTimer = new System.Windows.Forms.Timer(this.components);
            this.buttonStop = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.buttonCheckCore = new System.Windows.Forms.Button();
            this.groupboxSteps = new System.Windows.Forms.GroupBox();
            this.buttonProcessNotifications = new System.Windows.Forms.Button();
            this.buttonProcessJournals = new System.Windows.Forms.Button();
            this.buttonRetrieveJournals = new System.Windows.Forms.Button();
            this.buttonProcessClientJournals = new System.Windows.Forms.Button();
            this.buttonGetJournalsFromCore = new System.Windows.Forms.Button();
            this.buttonCheckClients = new System.Windows.Forms.Button();
            this.buttonShowOutput = new System.Windows.Forms.Button();
            this.button1 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.button3 = new System.Windows.Forms.Button();
            this.panel1.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.groupboxSteps.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonStartProcessor
            // 
            this.buttonStartProcessor.ForeColor = System.Drawing.Color.Red;
            this.buttonStartProcessor.Location = new System.Drawing.Point(25, 19);
            this.buttonStartProcessor.Name = "buttonStartProcessor";
            this.buttonStartProcessor.Size = new System.Drawing.Size(102, 32);
            this.buttonStartProcessor.TabIndex = 0;
            this.buttonStartProcessor.Text = "Start";
            this.buttonStartProcessor.UseVisualStyleBackColor = true;
            this.buttonStartProcessor.Click += new System.EventHandler(this.ButtonStartProcessor_Click);
            // 
            // labelStatus
            // 
            this.labelStatus.AutoSize = true;
            this.labelStatus.Location = new System.Drawing.Point(12, 9);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new System.Drawing.Size(92, 13);
            this.labelStatus.TabIndex = 1;
            this.labelStatus.Text = "Version goes here";
            // 
            // panel1
            // 
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.panel1.Controls.Add(this.labelPath);
            this.panel1.Controls.Add(this.labelStatus);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel1.Location = new System.Drawing.Point(0, 355);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(613, 33);
            this.panel1.TabIndex = 2;
            // 
            // labelPath
            // 
            this.labelPath.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.labelPath.Location = new System.Drawing.Point(109, 9);
            this.labelPath.Name = "labelPath";
            this.labelPath.Size = new System.Drawing.Size(497, 13);
            this.labelPath.TabIndex = 2;
            this.labelPath.Text = "Path Goes Here";
            this.labelPath.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // buttonStop
            // 
            this.buttonStop.ForeColor = System.Drawing.Color.Red;
            this.buttonStop.Location = new System.Drawing.Point(25, 57);
            this.buttonStop.Name = "buttonStop";
            this.buttonStop.Size = new System.Drawing.Size(102, 32);
            this.buttonStop.TabIndex = 3;
            this.buttonStop.Text = "Stop";
            this.buttonStop.UseVisualStyleBackColor = true;
            this.buttonStop.Click += new System.EventHandler(this.ButtonStop_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.buttonStartProcessor);
            this.groupBox1.Controls.Add(this.buttonStop);
            this.groupBox1.Location = new System.Drawing.Point(17, 24);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(154, 100);
            this.groupBox1.TabIndex = 4;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Synchronization Processor:";
            // 
            // buttonCheckCore
            // 
            this.buttonCheckCore.Location = new System.Drawing.Point(24, 24);
            this.buttonCheckCore.Name = "buttonCheckCore";
            this.buttonCheckCore.Size = new System.Drawing.Size(365, 23);
            this.buttonCheckCore.TabIndex = 4;
            this.buttonCheckCore.Text = "Check if Core is Online";
            this.buttonCheckCore.UseVisualStyleBackColor = true;
            this.buttonCheckCore.Click += new System.EventHandler(this.ButtonCheckCore_Click);
            // 
            // groupboxSteps
            // 
            this.groupboxSteps.Controls.Add(this.buttonProcessNotifications);
            this.groupboxSteps.Controls.Add(this.buttonProcessJournals);
            this.groupboxSteps.Controls.Add(this.buttonRetrieveJournals);
            this.groupboxSteps.Controls.Add(this.buttonProcessClientJournals);
            this.groupboxSteps.Controls.Add(this.buttonGetJournalsFromCore);
            this.groupboxSteps.Controls.Add(this.buttonCheckClients);
            this.groupboxSteps.Controls.Add(this.buttonCheckCore);
            this.groupboxSteps.Location = new System.Drawing.Point(194, 24);
            this.groupboxSteps.Name = "groupboxSteps";
            this.groupboxSteps.Size = new System.Drawing.Size(404, 312);
            this.groupboxSteps.TabIndex = 5;
            this.groupboxSteps.TabStop = false;
            this.groupboxSteps.Text = "Indivigual Steps:";
            this.groupboxSteps.Enter += new System.EventHandler(this.groupboxSteps_Enter);
            // 
            // buttonProcessNotifications
            // 
            this.buttonProcessNotifications.ForeColor = System.Drawing.Color.Red;
            this.buttonProcessNotifications.Location = new System.Drawing.Point(24, 274);
            this.buttonProcessNotifications.Name = "buttonProcessNotifications";
            this.buttonProcessNotifications.Size = new System.Drawing.Size(365, 23);
            this.buttonProcessNotifications.TabIndex = 10;
            this.buttonProcessNotifications.Text = "Process Notifications";
            this.buttonProcessNotifications.UseVisualStyleBackColor = true;
            this.buttonProcessNotifications.Click += new System.EventHandler(this.ButtonProcessNotifications_Click);
            // 
            // buttonProcessJournals
            // 
            this.buttonProcessJournals.ForeColor = System.Drawing.Color.Red;
            this.buttonProcessJournals.Location = new System.Drawing.Point(24, 184);
            this.buttonProcessJournals.Name = "buttonProcessJournals";
            this.buttonProcessJournals.Size = new System.Drawing.Size(365, 23);
            this.buttonProcessJournals.TabIndex = 9;
            this.buttonProcessJournals.Text = "Process Journal for Core";
            this.buttonProcessJournals.UseVisualStyleBackColor = true;
            this.buttonProcessJournals.Click += new System.EventHandler(this.ButtonProcessJournals_Click);
            // 
            // buttonRetrieveJournals
            // 
            this.buttonRetrieveJournals.ForeColor = System.Drawing.Color.Red;
            this.buttonRetrieveJournals.Location = new System.Drawing.Point(24, 155);
            this.buttonRetrieveJournals.Name = "buttonRetrieveJournals";
            this.buttonRetrieveJournals.Size = new System.Drawing.Size(365, 23);
            this.buttonRetrieveJournals.TabIndex = 8;
            this.buttonRetrieveJournals.Text = "Retrieve Journals From Clients";
            this.buttonRetrieveJournals.UseVisualStyleBackColor = true;
            this.buttonRetrieveJournals.Click += new System.EventHandler(this.ButtonRetrieveJournals_Click);
            // 
            // buttonProcessClientJournals
            // 
            this.buttonProcessClientJournals.ForeColor = System.Drawing.Color.Red;
            this.buttonProcessClientJournals.Location = new System.Drawing.Point(24, 111);
            this.buttonProcessClientJournals.Name = "buttonProcessClientJournals";
            this.buttonProcessClientJournals.Size = new System.Drawing.Size(365, 23);
            this.buttonProcessClientJournals.TabIndex = 7;
            this.buttonProcessClientJournals.Text = "Process Client Journals";
            this.buttonProcessClientJournals.UseVisualStyleBackColor = true;
            this.buttonProcessClientJournals.Click += new System.EventHandler(this.ButtonProcessClientJournals_Click);
            // 
            // buttonGetJournalsFromCore
            // 
            this.buttonGetJournalsFromCore.Location = new System.Drawing.Point(24, 82);
            this.buttonGetJournalsFromCore.Name = "buttonGetJournalsFromCore";
            this.buttonGetJournalsFromCore.Size = new System.Drawing.Size(365, 23);
            this.buttonGetJournalsFromCore.TabIndex = 6;
            this.buttonGetJournalsFromCore.Text = "Get Journals From Core Service";
            this.buttonGetJournalsFromCore.UseVisualStyleBackColor = true;
            this.buttonGetJournalsFromCore.Click += new System.EventHandler(this.ButtonGetJournalsFromCore_Click);
            // 
            // buttonCheckClients
            // 
            this.buttonCheckClients.Location = new System.Drawing.Point(24, 53);
            this.buttonCheckClients.Name = "buttonCheckClients";
            this.buttonCheckClients.Size = new System.Drawing.Size(365, 23);
            this.buttonCheckClients.TabIndex = 5;
            this.buttonCheckClients.Text = "Check if Clients are Online";
            this.buttonCheckClients.UseVisualStyleBackColor = true;
            this.buttonCheckClients.Click += new System.EventHandler(this.ButtonCheckClients_Click);
            // 
            // buttonShowOutput
            // 
            this.buttonShowOutput.Location = new System.Drawing.Point(42, 298);
            this.buttonShowOutput.Name = "buttonShowOutput";
            this.buttonShowOutput.Size = new System.Drawing.Size(102, 23);
            this.buttonShowOutput.TabIndex = 6;
            this.buttonShowOutput.Text = "Test Loggin";
            this.buttonShowOutput.UseVisualStyleBackColor = true;
            this.buttonShowOutput.Click += new System.EventHandler(this.buttonShowOutput_Click);
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(42, 269);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(102, 23);
            this.button1.TabIndex = 7;
            this.button1.Text = "Process Killer";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(42, 179);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(102, 23);
            this.button2.TabIndex = 8;
            this.button2.Text = "Rename Files";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // button3
            // 
            this.button3.Location = new System.Drawing.Point(42, 135);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(102, 23);
            this.button3.TabIndex = 9;
            this.button3.Text = "FIX BAD ORDERS";
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new System.EventHandler(this.button3_Click);
            // 
            // formSync
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(613, 388);
            this.Controls.Add(this.button3);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.buttonShowOutput);
            this.Controls.Add(this.groupboxSteps);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "formSync";
            this.Text = "Synchronizer ";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.formSync_FormClosing);
            this.Load += new System.EventHandler(this.FormSync_Load);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupboxSteps.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
