#region Using Directives

using System;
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

			// closing the owner (as "Clear Selection" does) closes the dialog too
			if( Owner != null )
				Owner.FormClosed += OnOwnerClosed;

			DialogResult = ( ofd.ShowDialog( Handle ) == CommonFileDialogResult.Ok ) ? DialogResult.OK : DialogResult.Cancel;

			if( Owner != null )
				Owner.FormClosed -= OnOwnerClosed;
		}

		private void OnOwnerClosed( object sender, FormClosedEventArgs e )
		{
			foreach( Form owned in OwnedForms )
				owned.Close();
			DialogResult = DialogResult.Cancel;
		}
	}
}
