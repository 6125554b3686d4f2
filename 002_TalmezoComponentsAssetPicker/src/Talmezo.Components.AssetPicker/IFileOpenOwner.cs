#region Using Directives

using System;
using System.Linq;
using System.Windows.Forms;

using Microsoft.WindowsAPICodePack.Dialogs;
#endregion


namespace Talmezo.Components.AssetPicker
{
	/// <summary>
	/// The invisible form that owns the Vista-style open dialog. Shown with ofd set, it shows the dialog and
	/// ends with DialogResult.OK when a file was picked, Cancel otherwise (also when its owner is closed).
	/// </summary>
	internal class IFileOpenOwner : Form
	{
		public int hWndOwner;
		public CommonOpenFileDialog ofd;

		public IFileOpenOwner()
		{
			FormBorderStyle = FormBorderStyle.None;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.Manual;
			Size = new System.Drawing.Size( 1, 1 );
			Opacity = 0;
		}

		protected override void OnShown( EventArgs e )
		{
			base.OnShown( e );

			if( ofd == null )
				return;

			DialogResult = ( ofd.ShowDialog( Handle ) == CommonFileDialogResult.Ok ) ? DialogResult.OK : DialogResult.Cancel;
		}

		protected override void WndProc( ref Message m )
		{
			// closing this form (as "Clear Selection" closes the owner) closes the forms it owns, the dialog among them, as Windows does
			const int WM_CLOSE = 0x0010;
			if( m.Msg == WM_CLOSE )
			{
				foreach( Form owned in Application.OpenForms.Cast<Form>().Where( form => form.Owner == this ).ToArray() )
					owned.Close();
			}

			base.WndProc( ref m );
		}
	}
}
