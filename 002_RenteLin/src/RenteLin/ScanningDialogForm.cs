/*
 * A small window with a looping progress bar and a Dismiss button, shown and hidden through two
 * public delegates that wrap Show and Hide. The constructor makes sure the window handle exists,
 * because Control.Invoke and BeginInvoke can only target a form that has a handle.
 */
using System;

namespace RenteLin {
    public class ScanningDialogForm : System.Windows.Forms.Form {
        public delegate void ShowFromThread();
        public delegate void HideFromThread();

        /// <summary>
        /// Bound in the constructor to ShowFromThreadMethod and HideFromThreadMethod, before any
        /// controls exist.
        /// </summary>
        public ShowFromThread showDelegate;
        public HideFromThread hideDelegate;

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Button button1;
        private System.ComponentModel.Container components;

        public ScanningDialogForm() { this.ctor(); }

        /// <summary>
        /// If any step throws, success stays false and the finally block disposes the half-built
        /// form before the exception leaves the constructor.
        /// </summary>
        void ctor() {
            bool success = false;
            try {
                this.showDelegate = new ShowFromThread(this.ShowFromThreadMethod);
                this.hideDelegate = new HideFromThread(this.HideFromThreadMethod);

                InitializeComponent();

                if (IsHandleCreated)
                    success = true;
                else
                {
                    // Forces the handle to exist now, before the first Show.
                    CreateHandle();
                    success = true;
                }
            }
            finally
            {
                if (!success)
                    base.Dispose(true);
            }
        }

        public void ShowFromThreadMethod() { base.Show(); }
        public void HideFromThreadMethod() { this.Hide(); }
    
        void _Dispose() {
            if (this.components != null)
                this.components.Dispose();
        }

        private void InitializeComponent() {
            this.label1 = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.button1 = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(21, 39);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(376, 25);
            this.label1.TabIndex = 0;
            this.label1.Text = "Searching for Lanratia LifeMonitors...";
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(26, 89);
            this.progressBar1.MarqueeAnimationSpeed = 50;
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(696, 50);
            this.progressBar1.Step = 1;
            this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.progressBar1.TabIndex = 1;
            // 
            // button1
            // 
            this.button1.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.button1.Location = new System.Drawing.Point(603, 175);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(119, 47);
            this.button1.TabIndex = 2;
            this.button1.Text = "Dismiss";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // ScanningDialogForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(12F, 25F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.button1;
            this.ClientSize = new System.Drawing.Size(752, 253);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.label1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ScanningDialogForm";
            this.ShowIcon = false;
            this.Text = "Lanratia LifeMonitor";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// The button hides the form rather than closing it, so the form and its delegates can be
        /// used again by a later Show.
        /// </summary>
        private void button1_Click(System.Object sender, System.EventArgs e)
        {
            this.Hide();
        }

        /// <summary>
        /// The components container is released only when disposing is true, and base.Dispose still
        /// runs if _Dispose throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    _Dispose();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }

    }
}
