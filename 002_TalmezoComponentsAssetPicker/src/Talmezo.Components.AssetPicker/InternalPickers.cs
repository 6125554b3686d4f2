/*
 * Gives the asset picker two ways to pick a file and return its path relative to the media root: a
 * WinForms OpenFileDialog and a CommonOpenFileDialog. Each picker sets up its dialog in its
 * constructor and leaves it null if that fails. SelectAsset then sets the title, filters and start
 * location, and shows the dialog. A FileOk handler keeps the dialog open while the choice lies
 * outside the root. On cancel the incoming filename comes back unchanged; the CommonOpenFileDialog
 * picker also has a Clear Selection button that makes it return an empty string.
 */
#region Using Directives

using System;
using System.IO;
using System.ComponentModel;
using System.Windows.Forms;

using Microsoft.WindowsAPICodePack.Dialogs;
using Microsoft.WindowsAPICodePack.Dialogs.Controls;
#endregion


namespace Talmezo.Components.AssetPicker
{
	internal class OpenFileDialogPicker
	{
		protected OpenFileDialog ofd;
		protected string rootDirectory;


		public OpenFileDialogPicker()
		{
			try
			{
				ofd = new OpenFileDialog();
				ofd.AutoUpgradeEnabled = true;
				ofd.CheckPathExists = true;
				ofd.Multiselect = false;
				ofd.RestoreDirectory = true;
				ofd.ShowHelp = false;
				ofd.ShowReadOnly = false;

				ofd.FileOk += new System.ComponentModel.CancelEventHandler(Ofd_FileOk);
			}
			catch
			{
				// A null dialog makes SelectAsset return the caller's filename untouched instead
				// of failing.
				ofd = null;
			}
		}

		public string SelectAsset( string description, string mediaRoot, string mediaFilters, bool filesMustExist, string filename, int hWndOwner )
		{
			if( ofd == null )
				return filename;

			// Trigger the Open File Dialog to show and
			// set everything up relative to the media root
			ofd.Title = description;
			ofd.Filter = mediaFilters;
			ofd.FilterIndex = 1;
			ofd.CheckFileExists = filesMustExist;

			if( string.IsNullOrEmpty( filename ) )
			{
				ofd.InitialDirectory = mediaRoot;
				ofd.FileName = "";
			}
			else
			{
				// An existing filename is read relative to mediaRoot, e.g. "C:\Media" plus
				// "art/a.png" opens in "C:\Media\art" with "a.png" filled in.
				ofd.InitialDirectory = System.IO.Path.GetDirectoryName( System.IO.Path.Combine( mediaRoot, filename ) );
				ofd.FileName = System.IO.Path.GetFileName( System.IO.Path.Combine( mediaRoot, filename ) );
			}

			// This must be set before ShowDialog, because Ofd_FileOk reads it while the dialog is
			// open.
			rootDirectory = mediaRoot;

			Win32WindowHandle owner = ( hWndOwner == 0 ) ? null : new Win32WindowHandle( hWndOwner );

			if( ofd.ShowDialog( owner ) != DialogResult.OK )
				return filename;

			// Strips the root, so "C:\Media\art\a.png" becomes "art/a.png"; a path outside the
			// root gives "".
			return AssetPicker.GetAssetFilename( rootDirectory, ofd.FileName );
		}

		private void SetDefaultLocation( OpenFileDialog ofd, string mediaRoot, string filename )
		{

		}

		private void Ofd_FileOk( object sender, System.ComponentModel.CancelEventArgs e )
		{
			// Setting Cancel keeps the dialog open so the user can pick again.
			if( !AssetPicker.IsMediaPathItem( rootDirectory, ofd.FileName ) )
			{
				MessageBox.Show( string.Format( "The selected file is not within the media path.\n\nChoose an item that is in '{0}' or one of its descendents.", rootDirectory ), "Invalid Selection", MessageBoxButtons.OK, MessageBoxIcon.Exclamation );
				e.Cancel = true;
			}
		}
	}


	internal class IFileOpenPicker : IDisposable
	{
		public CommonOpenFileDialog ofd;
		protected string currentDirectory = "";
		protected CommonFileDialogLabel outOfRangeLabel;
		protected CommonFileDialogButton deselectButton;
		protected IFileOpenOwner ownerForm;
		protected IFileOpenOwner ownerDialog;
		protected bool deselected;
		protected IFileOpenOwner foo;

		#region Setup

		public IFileOpenPicker()
		{
			try
			{
				ofd = new CommonOpenFileDialog();
				ofd.CookieIdentifier = Guid.Parse( "{91157A63-970B-4166-A548-146FE1ED17A2}" );
				ofd.AllowNonFileSystemItems = false;
				ofd.EnsurePathExists = true;
				ofd.EnsureValidNames = true;
				ofd.ForcePreviewPaneOn = true;
				ofd.IsFolderPicker = false;
				ofd.Multiselect = false;
				ofd.RestoreDirectory = true;
				ofd.ShowHiddenItems = false;
				ofd.ShowPlacesList = false;

				ofd.FileOk += new CancelEventHandler( OnFileOK );
				ofd.FolderChanging += new EventHandler<CommonFileDialogFolderChangeEventArgs>( OnFolderChanging );

				// label shown when the folder is out of the media path
				outOfRangeLabel = new CommonFileDialogLabel( "Not in media path." );
				outOfRangeLabel.Visible = false;
				ofd.Controls.Add( outOfRangeLabel );

				deselectButton = new CommonFileDialogButton( "  Clear Selection  " );
				deselectButton.IsProminent = true;
				deselectButton.Click += new EventHandler( DeselectButton_Click );
				ofd.Controls.Add( deselectButton );


			}
			catch
			{
				ofd = null;
			}
		}

		#endregion

		#region Selection

		public string SelectAsset( string description, string mediaRoot, string mediaFilters, bool filesMustExist, string filename, int hWndOwner )
		{
			if( ofd == null )
				return filename;

			// Trigger the Open File Dialog to show and
			// set everything up relative to the media root
			ofd.Title = description;
			// DefaultDirectory also serves as the media root for OnFolderChanging, OnFileOK and
			// the final relative-path step.
			ofd.DefaultDirectory = mediaRoot;

			SetFilters( ofd, mediaFilters );
			ofd.EnsureFileExists = filesMustExist;

			if( string.IsNullOrEmpty( filename ) )
			{
				currentDirectory = mediaRoot;
				ofd.InitialDirectory = mediaRoot;
				ofd.DefaultFileName = "";
			}
			else
			{
				ofd.InitialDirectory = System.IO.Path.GetDirectoryName( System.IO.Path.Combine( mediaRoot, filename ) );
				ofd.DefaultFileName = System.IO.Path.GetFileName( System.IO.Path.Combine( mediaRoot, filename ) );
				// This seeds the folder OnFileOK validates, in case the user confirms without
				// changing folder.
				currentDirectory = ofd.InitialDirectory;
			}

			// Reset on every call so a Clear Selection click from an earlier call does not carry
			// over.
			deselected = false;

			// move the dialog's owner off the host application's window
			Win32WindowHandle owner = ( hWndOwner == 0 ) ? null : new Win32WindowHandle( hWndOwner );

			// A hidden form is shown with the host window as owner; the dialog result comes from
			// ownerDialog.ShowDialog over it, and ownerDialog is given ofd and the raw handle.
			ownerForm = new IFileOpenOwner();
			ownerForm.hWndOwner = hWndOwner;
			ownerForm.Show( owner );
			ownerForm.Visible = false;

			ownerDialog = new IFileOpenOwner();
			ownerDialog.ofd = ofd;
			ownerDialog.hWndOwner = hWndOwner;
			DialogResult result = ownerDialog.ShowDialog( ownerForm );
			ownerDialog.Dispose();
			ownerDialog = null;


			// DeselectButton_Click may already have closed and nulled ownerForm.
			if( ownerForm != null )
			{
				ownerForm.Close();
				ownerForm = null;
			}

			// Deselection wins over the dialog result and means "no asset".
			if( deselected )
				return "";
			if( result != DialogResult.OK )
				return filename;

			return AssetPicker.GetAssetFilename( ofd.DefaultDirectory, ofd.FileName );
		}

		#endregion

		#region Support Functions

		protected void SetFilters( CommonOpenFileDialog dialog, string filterString )
		{
			// do we have a pair set?
			string[] fields = filterString.Split( '|' );

			// An odd count means the last description has no pattern, e.g.
			// "Images|*.png|Everything" gets "|*.*" and becomes the pairs (Images, *.png) and
			// (Everything, *.*). An empty string becomes one filter with an empty name and "*.*".
			if( fields.Length % 2 != 0 )
			{
				// we are missing half, so put a default
				filterString += "|*.*";

				// and re-split
				fields = filterString.Split( '|' );
			}

			dialog.Filters.Clear();

			for( int f = 0; f < fields.Length; f += 2 )
			{
				dialog.Filters.Add( new CommonFileDialogFilter( fields[f], fields[f + 1] ) );
			}
		}

		#endregion

		#region Events

		private void DeselectButton_Click( object sender, System.EventArgs e )
		{
			// they want to deselect (i.e. no filename)
			deselected = true;
			// Nulling ownerForm stops SelectAsset from closing it a second time.
			if( ownerForm != null )
			{
				ownerForm.Close();
				ownerForm = null;
			}
		}

		/// <summary>
		/// Triggered by the Common Dialog FolderChanging event
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnFolderChanging( object sender, CommonFileDialogFolderChangeEventArgs e )
		{
			// Show a label when the path is out of range of the media path.
			// The check is done at FolderChanging and the current folder is kept,
			// so that FileOk can validate against it later.

			currentDirectory = e.Folder;

			// show the out of path message
			outOfRangeLabel.Visible = !AssetPicker.IsMediaPathItem( ofd.DefaultDirectory, currentDirectory );
			// Passes the changed Visible value on to the open dialog.
			ofd.ApplyControlPropertyChange( "Visible", outOfRangeLabel );
		}

		private void OnFileOK( object sender, CancelEventArgs e )
		{
			// A cleared selection skips the media-path check.
			if( deselected )
				return;		// it's ok to have nothing to return

			// check to be sure that the file is within the media path
			if( !AssetPicker.IsMediaPathItem( ofd.DefaultDirectory, currentDirectory ) )
			{
				// show a warning message
				System.Windows.Forms.MessageBox.Show( string.Format( "The selected file is not within the media path.\n\nChoose an item that is in '{0}' or one of its descendents.", ofd.DefaultDirectory ), "Invalid Selection", MessageBoxButtons.OK, MessageBoxIcon.Exclamation );
				e.Cancel = true;
			}
		}

		#endregion

		#region IDisposable methods

		private bool disposed = false;

		protected virtual void Dispose( bool disposing )
		{
			if( !this.disposed )
			{
				// Handlers are unhooked before ofd is disposed. The disposed flag makes any later
				// call do nothing.
				if( disposing && ofd != null )
				{
					ofd.FileOk -= new CancelEventHandler( OnFileOK );
					ofd.FolderChanging -= new EventHandler<CommonFileDialogFolderChangeEventArgs>( OnFolderChanging );
					if( deselectButton != null )
						deselectButton.Click -= new EventHandler( DeselectButton_Click );
					ofd.Dispose();
				}
			}
			this.disposed = true;
		}

		public void Dispose()
		{
			Dispose( true );
		}
		#endregion
	}


	/// <summary>
	/// Wraps a raw window handle passed as an int so that WinForms calls taking IWin32Window can
	/// use the host window as owner; callers pass null instead when the handle is 0.
	/// </summary>
	internal class Win32WindowHandle : IWin32Window
	{
		public IntPtr Handle
		{
			get;
			protected set;
		}

		public Win32WindowHandle( int hWnd )
		{
			Handle = new IntPtr( hWnd );
		}

		public Win32WindowHandle( IntPtr hWnd )
		{
			Handle = hWnd;
		}
	}
}
