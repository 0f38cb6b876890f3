using System.Windows.Forms;

namespace DC2886AUpdater {
    public class ErrorDialog : Form {

        private System.Windows.Forms.FlowLayoutPanel layoutPanel;
        private System.Windows.Forms.Label messageLabel;
        private System.Windows.Forms.CheckBox noFutureMessagesCheckBox;
        private System.Windows.Forms.Button okButton;

        public ErrorDialog() {
            InitializeComponent();
        }

        /// <summary>
        /// The text shown to the user.
        /// </summary>
        public string Message {
            get { return messageLabel.Text; }
            set { messageLabel.Text = value; }
        }

        /// <summary>
        /// True if the user asked not to be shown this message again.
        /// </summary>
        public bool NoFutureMessages {
            get { return noFutureMessagesCheckBox.Checked; }
            set { noFutureMessagesCheckBox.Checked = value; }
        }

        private void InitializeComponent() {
            layoutPanel = new System.Windows.Forms.FlowLayoutPanel();
            messageLabel = new System.Windows.Forms.Label();
            noFutureMessagesCheckBox = new System.Windows.Forms.CheckBox();
            okButton = new System.Windows.Forms.Button();
            layoutPanel.SuspendLayout();
            SuspendLayout();
            // 
            // layoutPanel
            // 
            layoutPanel.AutoSize = true;
            layoutPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            layoutPanel.Controls.Add(messageLabel);
            layoutPanel.Controls.Add(noFutureMessagesCheckBox);
            layoutPanel.Controls.Add(okButton);
            layoutPanel.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            layoutPanel.Location = new System.Drawing.Point(0, 0);
            layoutPanel.Name = "layoutPanel";
            layoutPanel.Padding = new System.Windows.Forms.Padding(10);
            layoutPanel.TabIndex = 0;
            layoutPanel.WrapContents = false;
            // 
            // messageLabel
            // 
            messageLabel.AutoSize = true;
            messageLabel.MaximumSize = new System.Drawing.Size(416, 0);
            messageLabel.Name = "messageLabel";
            messageLabel.TabIndex = 0;
            messageLabel.Text = "label1";
            // 
            // noFutureMessagesCheckBox
            // 
            noFutureMessagesCheckBox.AutoSize = true;
            noFutureMessagesCheckBox.Margin = new System.Windows.Forms.Padding(3, 15, 3, 3);
            noFutureMessagesCheckBox.Name = "noFutureMessagesCheckBox";
            noFutureMessagesCheckBox.TabIndex = 1;
            noFutureMessagesCheckBox.Text = "Do not show this message again";
            // 
            // okButton
            // 
            okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            okButton.Name = "okButton";
            okButton.Size = new System.Drawing.Size(75, 23);
            okButton.TabIndex = 2;
            okButton.Text = "OK";
            // 
            // ErrorDialog
            // 
            AcceptButton = okButton;
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            AutoSize = true;
            AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            Controls.Add(layoutPanel);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "ErrorDialog";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "Software Update Error";
            layoutPanel.ResumeLayout(false);
            layoutPanel.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
