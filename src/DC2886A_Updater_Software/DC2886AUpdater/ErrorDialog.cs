/*
 * A fixed-size error form shows a read-only message, a "Do not show this message again" checkbox
 * and an OK button. Message and NoFutureMessages read and write those controls directly and keep
 * no state of their own.
 */
using System.Windows.Forms;

namespace DC2886AUpdater {
    public class ErrorDialog : Form {

        private System.Windows.Forms.RichTextBox messageTextBox;
        private System.Windows.Forms.CheckBox noFutureMessagesCheckBox;
        private System.Windows.Forms.Button okButton;

        public ErrorDialog() {
            InitializeComponent();
        }

        /// <summary>
        /// The text shown to the user.
        /// </summary>
        public string Message {
            get { return messageTextBox.Text; }
            set { messageTextBox.Text = value; }
        }

        /// <summary>
        /// True if the user asked not to be shown this message again.
        /// </summary>
        public bool NoFutureMessages {
            get { return noFutureMessagesCheckBox.Checked; }
            set { noFutureMessagesCheckBox.Checked = value; }
        }

        /// <summary>
        /// OK is the AcceptButton and returns DialogResult.OK, so Return closes the form; the
        /// message box takes no tab stop.
        /// </summary>
        private void InitializeComponent() {
            messageTextBox = new System.Windows.Forms.RichTextBox();
            noFutureMessagesCheckBox = new System.Windows.Forms.CheckBox();
            okButton = new System.Windows.Forms.Button();
            SuspendLayout();
            // 
            // messageTextBox
            // 
            messageTextBox.BackColor = System.Drawing.SystemColors.Control;
            messageTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            messageTextBox.Location = new System.Drawing.Point(13, 13);
            messageTextBox.Name = "messageTextBox";
            messageTextBox.ReadOnly = true;
            messageTextBox.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.Vertical;
            messageTextBox.Size = new System.Drawing.Size(416, 100);
            messageTextBox.TabIndex = 0;
            messageTextBox.TabStop = false;
            // 
            // noFutureMessagesCheckBox
            // 
            noFutureMessagesCheckBox.AutoSize = true;
            noFutureMessagesCheckBox.Location = new System.Drawing.Point(16, 123);
            noFutureMessagesCheckBox.Name = "noFutureMessagesCheckBox";
            noFutureMessagesCheckBox.Size = new System.Drawing.Size(181, 17);
            noFutureMessagesCheckBox.TabIndex = 1;
            noFutureMessagesCheckBox.Text = "Do not show this message again";
            // 
            // okButton
            // 
            okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            okButton.Location = new System.Drawing.Point(354, 119);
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
            ClientSize = new System.Drawing.Size(441, 157);
            Controls.Add(okButton);
            Controls.Add(noFutureMessagesCheckBox);
            Controls.Add(messageTextBox);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "ErrorDialog";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "Software Update Error";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
