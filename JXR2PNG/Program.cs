/*
 * Converts an image file named on the command line into an interlaced PNG, decoding it with WPF's
 * BitmapImage and encoding it with PngBitmapEncoder. Main turns both paths into absolute ones,
 * checks that the source exists, then calls FromJPEGXR, and maps each outcome to an exit code: 0
 * success, 1 usage, 2 missing file, 3 any exception.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace JXR2PNG
{
    class Program
    {
        // Right now this is limited by WPFs support.
        static bool FromJPEGXR( string sFilename, string sTo )
        {
            // The Uri constructor needs an absolute path here, which is why Main roots sFilename
            // against the current directory first.
            BitmapImage image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri( sFilename );
            image.EndInit();

            // Create and save the PNG file
            using( FileStream s = new FileStream( sTo, FileMode.Create ) )
            {
                // FileMode.Create replaces any existing target file; a decode or encode error
                // throws out to Main's catch, giving exit code 3.
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Interlace = PngInterlaceOption.On;
                encoder.Frames.Add( BitmapFrame.Create( image ) );
                encoder.Save( s );
            }

            return true;
        }

        static int Main( string[] args )
        {
            if( args.Length < 1 )
            {
                Console.WriteLine( "\nThis tool converts a JPEG-XR (jxr) file to a .png file. Syntax:\n\n\tjxr2png.exe <filename> [<outfilename>]" );
                return 1;
            }

            try
            {
                // Get the source filename
                string sFilename = args[0];
                if( !Path.IsPathRooted( sFilename ) )
                    sFilename = Path.Combine( Environment.CurrentDirectory, sFilename );

                // Get the target filename
                string sTo;
                // The default output keeps the full input name and appends .png, so C:\pics\a.jxr
                // becomes C:\pics\a.jxr.png.
                if( args.Length > 1 )
                    sTo = args[1];
                else
                    sTo = sFilename + ".png";
                if( !Path.IsPathRooted( sTo ) )
                    sTo = Path.Combine( Environment.CurrentDirectory, sTo );

                // Make sure the file exists
                if( !File.Exists( sFilename ) )
                {
                    Console.WriteLine( "File '{0}' not found.", sFilename );
                    return 2;
                }

                // Convert......
                if( FromJPEGXR( sFilename, sTo ) )
                    return 0;
            }
            catch( Exception ex )
            {
                Console.Write( "Conversion failed: " + ex.Message );
            }

            return 3;
        }
    }
}
