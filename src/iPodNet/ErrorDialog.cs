namespace iPodNet {
	using System;
	using System.Windows.Forms;

	/// <summary>
	/// Shows an exception to the user in a message box.
	/// </summary>
	internal abstract class ErrorDialog {
		/// <summary>
		/// Shows the message of the exception and waits until the user closes the box.
		/// </summary>
		/// <param name="ex">The exception to show.</param>
		public static void Show(Exception ex) {
			MessageBox.Show(ex.Message, "iPodNet - " + ex.GetType().Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
	} // ErrorDialog
} // iPodNet
