/*
 * Converts between Images and BMP-encoded byte arrays by way of memory streams.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;

namespace DILibClr
{
    public class ImageOps
	{
		/// <summary>
		/// Returns null for a null image or when saving fails; the exception is written to debug
		/// output and the stream is closed either way.
		/// </summary>
		static public Byte[] ToByteArray (Image clsImage)
		{
            MemoryStream	clsStream;
            Byte[]          abyImage = null;

            clsStream   = null;
            
            if (clsImage != null)
            {
                clsStream = new MemoryStream();

                try
                {
                    clsImage.Save(clsStream, ImageFormat.Bmp);
                    abyImage = clsStream.ToArray();
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex);
                }

                clsStream.Close();
            }

            return abyImage;
		}

        /// <summary>
        /// A null array makes the MemoryStream constructor throw, and data that cannot be decoded
        /// makes Image.FromStream throw.
        /// </summary>
        static public Image FromByteArray(Byte[] abyImage)
		{
			MemoryStream    clsStream = null;
            Image           clsImage = null;

            clsStream = new MemoryStream (abyImage);
            clsImage = Image.FromStream (clsStream);
            clsStream.Close();

			return clsImage;
		}
	}
}
