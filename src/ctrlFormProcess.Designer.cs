namespace PeldaRo
{
    partial class CtrlFormProcess
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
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

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.gbProcess = new System.Windows.Forms.GroupBox();
            this.cbSmoothen = new System.Windows.Forms.CheckBox();
            this.btCancel = new System.Windows.Forms.Button();
            this.btOk = new System.Windows.Forms.Button();
            this.cbProcessKnock = new System.Windows.Forms.CheckBox();
            this.cbAutoFill = new System.Windows.Forms.CheckBox();
            this.gbProcess.SuspendLayout();
            this.SuspendLayout();
            // 
            // gbProcess
            // 
            this.gbProcess.Controls.Add(this.cbSmoothen);
            this.gbProcess.Controls.Add(this.btCancel);
            this.gbProcess.Controls.Add(this.btOk);
            this.gbProcess.Controls.Add(this.cbProcessKnock);
            this.gbProcess.Controls.Add(this.cbAutoFill);
            this.gbProcess.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gbProcess.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic))), System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.gbProcess.Location = new System.Drawing.Point(0, 0);
            this.gbProcess.Name = "gbProcess";
            this.gbProcess.Size = new System.Drawing.Size(359, 183);
            this.gbProcess.TabIndex = 0;
            this.gbProcess.TabStop = false;
            this.gbProcess.Text = "Process measurments:";
            // 
            // cbSmoothen
            // 
            this.cbSmoothen.AutoSize = true;
            this.cbSmoothen.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
            this.cbSmoothen.Location = new System.Drawing.Point(31, 69);
            this.cbSmoothen.Name = "cbSmoothen";
            this.cbSmoothen.Size = new System.Drawing.Size(179, 20);
            this.cbSmoothen.TabIndex = 10;
            this.cbSmoothen.Text = "Smoothen base fuel table";
            this.cbSmoothen.UseVisualStyleBackColor = true;
            // 
            // btCancel
            // 
            this.btCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btCancel.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btCancel.Location = new System.Drawing.Point(191, 138);
            this.btCancel.Name = "btCancel";
            this.btCancel.Size = new System.Drawing.Size(128, 33);
            this.btCancel.TabIndex = 13;
            this.btCancel.Text = "Terug";
            this.btCancel.UseVisualStyleBackColor = true;
            // 
            // btOk
            // 
            this.btOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btOk.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btOk.Location = new System.Drawing.Point(31, 138);
            this.btOk.Name = "btOk";
            this.btOk.Size = new System.Drawing.Size(126, 33);
            this.btOk.TabIndex = 12;
            this.btOk.Text = "OK";
            this.btOk.UseVisualStyleBackColor = true;
            this.btOk.Click += new System.EventHandler(this.btOk_Click);
            // 
            // cbProcessKnock
            // 
            this.cbProcessKnock.AutoSize = true;
            this.cbProcessKnock.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
            this.cbProcessKnock.Location = new System.Drawing.Point(31, 95);
            this.cbProcessKnock.Name = "cbProcessKnock";
            this.cbProcessKnock.Size = new System.Drawing.Size(195, 20);
            this.cbProcessKnock.TabIndex = 11;
            this.cbProcessKnock.Text = "Process learned knock data";
            this.cbProcessKnock.UseVisualStyleBackColor = true;
            // 
            // cbAutoFill
            // 
            this.cbAutoFill.AutoSize = true;
            this.cbAutoFill.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
            this.cbAutoFill.Location = new System.Drawing.Point(31, 43);
            this.cbAutoFill.Name = "cbAutoFill";
            this.cbAutoFill.Size = new System.Drawing.Size(250, 20);
            this.cbAutoFill.TabIndex = 9;
            this.cbAutoFill.Text = "Automaticaly update not learned cells";
            this.cbAutoFill.UseVisualStyleBackColor = true;
            // 
            // CtrlFormProcess
            // 
            this.AcceptButton = this.btOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btCancel;
            this.ClientSize = new System.Drawing.Size(359, 183);
            this.Controls.Add(this.gbProcess);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "CtrlFormProcess";
            this.Load += new System.EventHandler(this.CtrlFormProcess_Load);
            this.gbProcess.ResumeLayout(false);
            this.gbProcess.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.GroupBox gbProcess;
        private System.Windows.Forms.CheckBox cbProcessKnock;
        private System.Windows.Forms.CheckBox cbAutoFill;
        private System.Windows.Forms.Button btCancel;
        private System.Windows.Forms.Button btOk;
        private System.Windows.Forms.CheckBox cbSmoothen;
    }
}
