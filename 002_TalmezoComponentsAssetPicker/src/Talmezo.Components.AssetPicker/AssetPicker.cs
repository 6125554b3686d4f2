#region Using Directives
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
#endregion

namespace Talmezo.Components.AssetPicker
{
	/// <summary>
	/// COM-visible contract. Late-bound callers bind by these DispId values, so keep them and the
	/// GUID unchanged.
	/// </summary>
	[Guid( "F6B75FAF-CCF9-4043-A88C-E5223BED0E84" )]
	public interface IAssetPicker
	{
		[DispId( 101 )]
		string DLLVersion { get; }
		[DispId( 102 )]
		string DLLFilename { get; }

		[DispId( 201 )]
		string SelectAsset( string description, string mediaRoot, string mediaFilters, bool filesMustExist, string filename, int hWndOwner );

	}

	[Guid( "2EE763E7-8604-4436-A06D-67CF9A145D5F"), ClassInterface( ClassInterfaceType.None )]
	public class AssetPicker : IAssetPicker
	{
		/// <summary>
		/// COM activation needs this public parameterless constructor.
		/// </summary>
		public AssetPicker()
		{

		}

		/// <summary>
		/// Returns the chosen path relative to mediaRoot with forward slashes. Returns "" when the
		/// selection is cleared, and the incoming filename on cancel or setup failure. A hWndOwner
		/// of 0 means no owner window.
		/// </summary>
		public string SelectAsset( string description, string mediaRoot, string mediaFilters, bool filesMustExist, string filename, int hWndOwner )
		{
			Win32WindowHandle owner = ( hWndOwner == 0 ) ? null : new Win32WindowHandle( hWndOwner );

			if( string.IsNullOrWhiteSpace( mediaRoot ) )
			{
				// Make sure a media path has been set up for this project!
				const string message = "The media root path has not been defined.\n\nProject Properties must contain a valid media path before selecting an asset.";

				if( owner != null )
				{
					System.Windows.Forms.MessageBox.Show( owner, message, "No Media Path", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand );
				}
				else
				{
					System.Windows.Forms.MessageBox.Show( message, "No Media Path", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand );
				}

				// The unchanged filename is returned so the caller keeps its current value.
				return filename;
			}

			if( !Directory.Exists( mediaRoot ) )
			{
				const string message = "The media root path '{0}' was not found.\n\nProject Properties must contain a valid media path before selecting an asset.";
				string formatted = string.Format( message, mediaRoot );

				if( owner != null )
				{
					System.Windows.Forms.MessageBox.Show( owner, formatted, "No Media Path", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand );
				}
				else
				{
					System.Windows.Forms.MessageBox.Show( formatted, "No Media Path", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand );
				}

				return filename;
			}
			
			// ok, set any defaults that we need
			if( string.IsNullOrEmpty( description ) )
			{
				description = "Select an asset";
			}

			if( string.IsNullOrEmpty( mediaFilters ) )
			{
				mediaFilters = "All Files|*.*";
			}


			if ( IsIFileDialogSupported() )
			{
				// ok, use the new Vista-style file picker
				using( IFileOpenPicker picker = new IFileOpenPicker() )
				{
					return picker.SelectAsset( description, mediaRoot, mediaFilters, filesMustExist, filename, hWndOwner );
				}
			}
			else
			{
				// Vista API is not supported on this version of windows.
				// Use the standard OpenFileDialog
				OpenFileDialogPicker picker = new OpenFileDialogPicker();
				return picker.SelectAsset( description, mediaRoot, mediaFilters, filesMustExist, filename, hWndOwner );
			}


		}

		public string DLLVersion
		{
			get
			{
				try
				{
					Version ver = Assembly.GetExecutingAssembly().GetName().Version;

					return string.Format( "{0}.{1} (Build {2:0000})", ver.Major, ver.Minor, ver.Revision );
				}
				catch
				{
					return "[unable to get version information]";
				}
			}
		}

		public string DLLFilename
		{
			get
			{
				try
				{
					return Assembly.GetExecutingAssembly().Location;
				}
				catch
				{
					return "[unable to get filename information]";
				}
			}
		}

		/// <summary>
		/// Example: mediaPath "C:\Media" and item "C:\Media\Sounds\a.wav" give "Sounds/a.wav". An
		/// item outside mediaPath gives "".
		/// </summary>
		internal static string GetAssetFilename( string mediaPath, string item )
		{
			if( string.IsNullOrEmpty( item ) )
				return "";

			// switch the backslashes for forward slashes
			mediaPath = mediaPath.Replace( "\\", "/" );

			// test to be sure it ends with a slash
			if( !mediaPath.EndsWith( "/" ) )
				mediaPath += "/";

			// switch the backslashes for forward slashes
			item = item.Replace( "\\", "/" );

			// OK, now check to remove the media path
			if( item.StartsWith( mediaPath, StringComparison.CurrentCultureIgnoreCase ) )
			{
				return item.Remove( 0, mediaPath.Length );
			}

			return "";
		}

		/// <summary>
		/// An item equal to the media path counts as inside, so "C:\Media" and "C:\Media\" both
		/// match. Example: "C:/Media/" is not a prefix of "C:/Media2/x/".
		/// </summary>
		internal static bool IsMediaPathItem( string mediaPath, string item )
		{
			if( string.IsNullOrEmpty( mediaPath ) || string.IsNullOrEmpty( item ) )
				return false;

			// switch the backslashes for forward slashes
			mediaPath = mediaPath.Replace( "\\", "/" );

			// switch the backslashes for forward slashes
			item = item.Replace( "\\", "/" );

			// test to be sure both end with a slash, so that a sibling folder with a longer name is not taken in
			if( !mediaPath.EndsWith( "/" ) )
				mediaPath += "/";
			if( !item.EndsWith( "/" ) )
				item += "/";

			// OK, now check to remove the media path
			return item.StartsWith( mediaPath, StringComparison.CurrentCultureIgnoreCase );
		}

		internal static bool IsIFileDialogSupported()
		{
			// IFileDialog is available on Windows Vista (NT 6.0) and later
			return Environment.OSVersion.Version.Major >= 6;
		}
	}
}
