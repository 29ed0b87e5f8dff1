namespace WiFi_TH
{
    partial class USBDownload2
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
            this.sessionList = new System.Windows.Forms.ListView();
            this.startColumn = new System.Windows.Forms.ColumnHeader();
            this.finishColumn = new System.Windows.Forms.ColumnHeader();
            this.readingsColumn = new System.Windows.Forms.ColumnHeader();
            this.downloadButton = new System.Windows.Forms.Button();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.statusLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // sessionList
            // 
            this.sessionList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.startColumn,
            this.finishColumn,
            this.readingsColumn});
            this.sessionList.FullRowSelect = true;
            this.sessionList.HideSelection = false;
            this.sessionList.Location = new System.Drawing.Point(12, 12);
            this.sessionList.MultiSelect = false;
            this.sessionList.Name = "sessionList";
            this.sessionList.Size = new System.Drawing.Size(410, 180);
            this.sessionList.TabIndex = 0;
            this.sessionList.UseCompatibleStateImageBehavior = false;
            this.sessionList.View = System.Windows.Forms.View.Details;
            // 
            // startColumn
            // 
            this.startColumn.Text = "Start";
            this.startColumn.Width = 150;
            // 
            // finishColumn
            // 
            this.finishColumn.Text = "Finish";
            this.finishColumn.Width = 150;
            // 
            // readingsColumn
            // 
            this.readingsColumn.Text = "Readings";
            this.readingsColumn.Width = 80;
            // 
            // downloadButton
            // 
            this.downloadButton.Location = new System.Drawing.Point(347, 198);
            this.downloadButton.Name = "downloadButton";
            this.downloadButton.Size = new System.Drawing.Size(75, 23);
            this.downloadButton.TabIndex = 1;
            this.downloadButton.Text = "Download";
            this.downloadButton.UseVisualStyleBackColor = true;
            this.downloadButton.Click += new System.EventHandler(this.downloadButton_Click);
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(12, 198);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(329, 23);
            this.progressBar.TabIndex = 2;
            // 
            // statusLabel
            // 
            this.statusLabel.Location = new System.Drawing.Point(12, 228);
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new System.Drawing.Size(410, 23);
            this.statusLabel.TabIndex = 3;
            // 
            // USBDownload2
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(434, 261);
            this.Controls.Add(this.statusLabel);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.downloadButton);
            this.Controls.Add(this.sessionList);
            this.Name = "USBDownload2";
            this.Text = "Download Sessions";
            this.Shown += new System.EventHandler(this.USBDownload2_Shown);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.ListView sessionList;
        private System.Windows.Forms.ColumnHeader startColumn;
        private System.Windows.Forms.ColumnHeader finishColumn;
        private System.Windows.Forms.ColumnHeader readingsColumn;
        private System.Windows.Forms.Button downloadButton;
        private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.Label statusLabel;
    }
}
