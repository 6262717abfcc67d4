using System;
using System.IO;
using System.Windows.Media.Imaging;
using Visio = Microsoft.Office.Interop.Visio;
using System.Drawing;
using System.Drawing.Imaging;
using Serilog;
using System.Diagnostics.CodeAnalysis;


namespace MellaLor.Util
{
    /// <summary>
    /// Image capture and conversion helpers for shapes and masters, shared between GDI+ Bitmap and
    /// WPF ImageSource.
    /// </summary>
    public static class ImageHelper
    {
        public static byte[] GetImage(string fileName)
        {
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            using (MemoryStream ms = new MemoryStream())
            {
                fs.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Returns null on any failure, since exceptions are swallowed. The GetTempFileName
        /// placeholder .tmp file and the .bmp are both deleted, whether or not the export works.
        /// </summary>
        public static byte[] GetImageBytes(Microsoft.Office.Interop.Visio.Master master)
        {

            byte[] bytes = null;
            string placeholder = null, tempPath = null;
            try
            {
                placeholder = Path.GetTempFileName();
                tempPath = placeholder.Replace(".tmp", ".bmp");
                master.ExportIcon(tempPath, (short)Visio.VisIconFormatTypes.visIconFormatBMP, Type.Missing);

                bytes = GetImage(tempPath);

            }
            catch (Exception)
            {

            }
            finally
            {
                if (placeholder != null) { File.Delete(tempPath); File.Delete(placeholder); }
            }
            return bytes;
        }

        /// <summary>
        /// Text hiding is wrapped in an undo scope, and EndUndoScope with false rolls the cell
        /// change back, so the shape is left as it was even when export fails.
        /// </summary>
        public static byte[] GetImageBytes(Visio.Shape shape, bool hideText)
        {
            int undoScope = shape.Application.BeginUndoScope("Hide Text");

            byte[] bytes = null;
            string placeholder = null, tempPath = null;
            try
            {

                // The .png extension tells Export which format to write.
                placeholder = Path.GetTempFileName();
                tempPath = placeholder.Replace(".tmp", ".png");

                if (hideText)
                {
                    // A User.Hidetext cell, when present, takes precedence; otherwise the built-in
                    // HideText cell in the Miscellaneous row is set.
                    if (shape.get_CellExistsU("User.Hidetext", 0) != 0)
                    {
                        shape.get_CellsU("User.Hidetext").FormulaForceU = "=TRUE";
                    }
                    else
                    {
                        shape.get_CellsSRC((short)Visio.VisSectionIndices.visSectionObject, (short)Visio.VisRowIndices.visRowMisc,
                                                                   (short)Visio.VisCellIndices.visHideText).FormulaForceU = "=1";
                    }
                }
                shape.Export(tempPath);

                bytes = GetImage(tempPath);

            }
            catch (Exception)
            {

            }
            finally
            {
                if (placeholder != null) { File.Delete(tempPath); File.Delete(placeholder); }
            }
            shape.Application.EndUndoScope(undoScope, false);
            return bytes;
        }

        /// <summary>
        /// Same as GetImageBytes, but exports to the caller's path and keeps the file. Errors are
        /// swallowed, so a null result means the export or read failed.
        /// </summary>
        public static byte[] GetSetImageBytes(Microsoft.Office.Interop.Visio.Shape shape, bool hideText, string filePath)
        {

            int undoScope = shape.Application.BeginUndoScope("Hide Text");

            byte[] bytes = null;
            try
            {

                if (hideText)
                {
                    if (shape.get_CellExistsU("User.Hidetext", 0) != 0)
                    {
                        shape.get_CellsU("User.Hidetext").FormulaForceU = "=TRUE";
                    }
                    else
                    {
                        shape.get_CellsSRC((short)Visio.VisSectionIndices.visSectionObject, (short)Visio.VisRowIndices.visRowMisc,
                                                                   (short)Visio.VisCellIndices.visHideText).FormulaForceU = "=1";
                    }
                }
                shape.Export(filePath);

                bytes = GetImage(filePath);


            }
            catch (Exception)
            {

            }
            // Rolls back the hide-text change made inside this scope, so the file keeps the
            // text-free image while the shape keeps its text.
            shape.Application.EndUndoScope(undoScope, false);
            return bytes;
        }

        /// <summary>
        /// OnLoad decodes the whole stream during EndInit, so disposing the MemoryStream afterwards
        /// is allowed. Freeze then lets the image be used from other threads.
        /// </summary>
        public static System.Windows.Media.ImageSource ByteArrayToImageSource(byte[] imageData)
        {
            if (imageData == null || imageData.Length.Equals(0))
                return null;

            BitmapImage bitmapImage = new BitmapImage();
            using (MemoryStream ms = new MemoryStream(imageData))
            {
                ms.Position = 0;
                bitmapImage.BeginInit();
                bitmapImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.UriSource = null;
                bitmapImage.StreamSource = ms;
                bitmapImage.EndInit();
            }
            bitmapImage.Freeze();
            return bitmapImage;
        }


        ///
        ///
        /// This is for deprecated imaging method 
        /// 
        public static void ConvertPngToTransparentBackground(string inputPath, string outputPath)
        {
            using (Bitmap bitmap = new Bitmap(inputPath))
            {
                // Assuming the image has a white background
                bitmap.MakeTransparent(Color.White);

                // Save as PNG to ensure transparency is preserved
                bitmap.Save(outputPath, System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        /// <summary>
        /// Pure white pixels become fully transparent, including white inside the artwork, not just
        /// the background.
        /// </summary>
        public static void ConvertByteArrayToPngWithTransparentBackground(byte[] byteArray, string outputPath)
        {
            using (MemoryStream ms = new MemoryStream(byteArray))
            using (Bitmap bitmap = new Bitmap(ms))
            {
                // Assuming the image has a white background
                bitmap.MakeTransparent(Color.White);

                // Save as PNG to ensure transparency is preserved
                bitmap.Save(outputPath, ImageFormat.Png);
            }
        }

        ///
        /// 
        /// Resource Images
        ///
        public static Bitmap GetResourceImage(string image)
        {
            var iconUri = new System.Uri("/MellaLor;component/Images/" + image, System.UriKind.Relative);
            // A relative Uri is never absolute, so this check always passes. GetResourceStream
            // returns null for an unknown name, which lands in the catch and gives a null result.
            if (iconUri != null && (!iconUri.IsAbsoluteUri || iconUri.IsFile == false))
            {
                try
                {
                    // GDI+ needs a bitmap's source stream for its whole life, so the image is
                    // copied before the stream is closed.
                    using (Stream ms = System.Windows.Application.GetResourceStream(iconUri).Stream)
                    using (Bitmap loaded = new Bitmap(ms))
                    {
                        return new Bitmap(loaded);
                    }
                }
                catch (Exception ex)
                { 
                    Logging.Flogger.WriteError(Logging.Flogger.GetFlogDetail("ImageHelper.GetResourceImage", ex));
                }
            }
            return null;
        }

        public static Bitmap ConvertByteArrayToBitmap(byte[] byteArray)
        {
            // Create a MemoryStream from the byte array
            using (MemoryStream ms = new MemoryStream(byteArray))
            {
                // Read the Bitmap from the MemoryStream
                using (Bitmap originalBitmap = new Bitmap(ms))
                {
                    // Clone the original bitmap to prevent GDI+ issues
                    Bitmap clonedBitmap = new Bitmap(originalBitmap);

                    // If the pixel format is Format8bppIndexed, convert it to 24bppRgb
                    if (clonedBitmap.PixelFormat == PixelFormat.Format8bppIndexed)
                    {
                        // The 8bpp clone is replaced without being disposed, so its GDI handle
                        // waits for finalization.
                        clonedBitmap = ConvertTo24bppRgb(clonedBitmap);
                    }
                    return clonedBitmap;
                }
            }
        }

        // Method to convert an 8bppIndexed bitmap to 24bppRgb
        public static Bitmap ConvertTo24bppRgb(Bitmap original)
        {
            if (original.PixelFormat != System.Drawing.Imaging.PixelFormat.Format8bppIndexed)
            {
                throw new ArgumentException("The image must be in 8bpp indexed format.", nameof(original));
            }

            Bitmap convertedImage = new Bitmap(original.Width, original.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(convertedImage))
            {
                g.DrawImage(original, new Rectangle(0, 0, convertedImage.Width, convertedImage.Height));
            }

            return convertedImage;
        }

        /// <summary>
        /// Always returns a fixed 24x24 image, whatever the aspect ratio. Null or empty input gives
        /// null.
        /// </summary>
        public static Bitmap ConvertByteArrayToThumbnail(byte[] byteArray)
        {
            if (byteArray == null || byteArray.Length.Equals(0)) return null;

            // Create a MemoryStream from the byte array
            using (MemoryStream ms = new MemoryStream(byteArray))
            {
                // Read the Bitmap from the MemoryStream
                using (Bitmap originalBitmap = new Bitmap(ms))
                {
                    // Get a thumbnail of the image
                    Bitmap thumbnailBitmap = (Bitmap)originalBitmap.GetThumbnailImage(24, 24, () => false, IntPtr.Zero);
                    return thumbnailBitmap;
                }
            }
        }

        internal static byte[] GetEmbeddedPngAsByteArray(string folder, string imageName)
        {
            // Builds a pack path of the form /MellaLor;component/{folder}/{imageName}.png, and the
            // .png is always appended.
            var iconUri = new System.Uri("/MellaLor;component/" + folder + "/" + imageName + ".png", System.UriKind.Relative);
            try
            {
                using (Stream stream = System.Windows.Application.GetResourceStream(iconUri).Stream)
                {
                    return ReadStreamToByteArray(stream);
                }
            }
            catch (Exception ex)
            {
                Logging.Flogger.WriteError(Logging.Flogger.GetFlogDetail("ImageHelper.GetEmbeddedPngAsByteArray", ex));
            }
            return null;
        }

        /// <summary>
        /// Resource streams may be MemoryStream or another type, so both are handled. The fallback
        /// resets Position, which throws on non-seekable streams.
        /// </summary>
        private static byte[]? ReadStreamToByteArray(Stream? stream)
        {
            if (stream == null)
                return null;

            // If it's already a MemoryStream, we can grab .ToArray() directly
            if (stream is MemoryStream ms)
            {
                try
                {
                    // If all data is in memory, ToArray() is the simplest.
                    return ms.ToArray();
                }
                catch
                {
                    // Just in case the MemoryStream is in some weird partially-read state,
                    // do a manual seek/copy approach:
                    ms.Position = 0;
                    using (var buffer = new MemoryStream())
                    {
                        ms.CopyTo(buffer);
                        return buffer.ToArray();
                    }
                }
            }
            else
            {
                // Fallback for any other stream type (FileStream, pack:// with partial read, etc.)
                using (var buffer = new MemoryStream())
                {
                    stream.Position = 0; // Ensure we start at the beginning

                    stream.CopyTo(buffer);
                    return buffer.ToArray();
                }
            }
        }
    }
}
