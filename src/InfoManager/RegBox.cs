/*
 * Builds a fixed-size registration dialog in code, with one of two layouts picked by the
 * constructor. When registered, it shows the name from InfoTreeManager.RegUser and an OK button
 * that simply closes. Otherwise it shows user and key fields, and the dialog closes with OK only
 * after InfoTreeManager.Register accepts the trimmed pair.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ValleTra.InfoManager
{
	/// <summary>
	/// Registration dialog: asks for a user name and a key, or shows the registered user.
	/// </summary>
	internal class RegBox : Form
	{
		private TextBox userBox;
		private TextBox keyBox;

		public RegBox(bool registered)
		{
			Text = "InfoSpace Drive Registration";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(320, 110);

			Button ok = new Button();
			ok.Text = "OK";
			ok.SetBounds(150, 75, 75, 25);
			Controls.Add(ok);
			AcceptButton = ok;

			if (registered)
			{
				Label label = new Label();
				label.Text = "Registered to: " + InfoTreeManager.RegUser;
				label.SetBounds(10, 20, 300, 40);
				Controls.Add(label);
				ok.DialogResult = DialogResult.OK;
				// With no Cancel button, OK moves into the right-hand slot that Cancel uses in the
				// other layout.
				ok.Left = 235;
				return;
			}

			userBox = AddField("User name:", 10);
			keyBox = AddField("Key:", 40);
			ok.Text = "Register";
			// Register has no DialogResult, so a click leaves the dialog open until Register_Click
			// sets one.
			ok.Click += new EventHandler(Register_Click);

			Button cancel = new Button();
			cancel.Text = "Cancel";
			cancel.DialogResult = DialogResult.Cancel;
			cancel.SetBounds(235, 75, 75, 25);
			Controls.Add(cancel);
			CancelButton = cancel;
		}

		private TextBox AddField(string text, int y)
		{
			Label label = new Label();
			label.Text = text;
			label.SetBounds(10, y + 3, 70, 20);
			Controls.Add(label);
			TextBox box = new TextBox();
			box.SetBounds(80, y, 230, 20);
			Controls.Add(box);
			return box;
		}

		private void Register_Click(object sender, EventArgs e)
		{
			string user = userBox.Text.Trim();
			string key = keyBox.Text.Trim();
			// Blank fields are refused before Register is called.
			if (user == String.Empty || key == String.Empty || !InfoTreeManager.Register(user, key))
			{
				MessageBox.Show("The user name or the key is not valid.", "InfoSpace Drive",
					MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			DialogResult = DialogResult.OK;
		}
	}
}
