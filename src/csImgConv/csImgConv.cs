/*
 * Converts images between JPEG bytes and raw bottom-up DIB pixel data in unmanaged memory, for
 * callers that pass raw pointers. Jpeg2Bitmap decodes the input with GDI+ and writes any palette
 * entries, then bottom-up 4-byte-aligned rows, into the caller's buffer, and returns how many
 * bytes it wrote. Bitmap2Jpeg reads width, height and bit count from a header block, accepts only
 * 24-bit rows, turns them upright and encodes them as JPEG at a quality the caller gives. Both
 * methods are static, share no state and report every failure as -1.
 */
namespace csImgConv
{
    using System;
    using System.IO;
    using System.Text;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Runtime.InteropServices;

    /// <summary>
    /// 提供了图像格式转换的多种实现。
    /// 图像格式包括JPG，JPEG,BITMAP。
    /// </summary>
    public class ImgConv
    {
        #region Public Member Functions

        /// <summary>
        /// 将Jpeg 压缩数据转换成bitmap。
        /// </summary>
        /// <param name="in_JpegData">in_JpegData 数据</param>
        /// <param name="in_JpegSize">in_JpegSize 数据大小</param>
        /// <param name="out_BmpData">out_BmpData bitmap数据</param>
        /// <returns>-1 失败;大于 0 bitmap数据</returns>
        public static unsafe Int32 Jpeg2Bitmap(
            IntPtr in_JpegData, 
            IntPtr in_JpegSize, 
            IntPtr out_BmpData)
        {
            // Any exception, such as bytes GDI+ cannot decode, is caught and turned into the -1
            // result.
            try
            {
                Int32 bmpSize = -1;
                Int32 palSize = 0;

                //----------------------------------------
                // 将in_JpegData转换到byte[]数据。
                //----------------------------------------
                Byte[] temp = new Byte[(Int32)in_JpegSize];
                // in_JpegSize is a pointer-sized value used as the byte count itself, not a
                // pointer to a count.
                Marshal.Copy(in_JpegData, temp, 0, (Int32)in_JpegSize);
                // GDI+ needs the source stream open while the Bitmap lives, so the stream's using
                // block encloses the Bitmap's.
                using (MemoryStream buf = new MemoryStream(temp))
                {
                    //----------------------------------------
                    // 构成bitmap。
                    //----------------------------------------
                    using (Bitmap bmp = new Bitmap(buf))
                    {
                        //------------------------------------
                        // 读取bitmap数据。
                        //------------------------------------
                        BitmapData bmpData = bmp.LockBits(new Rectangle(
                            0, 0, bmp.Width, bmp.Height),
                            ImageLockMode.ReadWrite, bmp.PixelFormat);

                        // Example: width 10 at 24 bits per pixel gives iline = (240 + 31) / 32 * 4
                        // = 32 bytes, and at 8 bits per pixel gives (80 + 31) / 32 * 4 = 12 bytes.
                        Int32 icol = bmpData.Width;
                        Int32 irow = bmpData.Height;
                        // DIB行字节数，4字节对齐
                        Int32 iline = (icol * Image.GetPixelFormatSize(bmp.PixelFormat) + 31) / 32 * 4;
                        // GDI+ pads its rows too, so istride and iline can differ, and the copy
                        // below moves only the smaller of the two per row.
                        Int32 istride = Math.Abs(bmpData.Stride);
                        IntPtr pptr = bmpData.Scan0;
                        // The buffer at out_BmpData must have room for palSize plus bmpSize bytes;
                        // nothing here checks its length.
                        bmpSize = iline * irow;

                        // The lock keeps the decoded pixel format, so an indexed image yields
                        // palette entries and any other format usually an empty palette, leaving
                        // numPal at 0.
                        ColorPalette pal = bmp.Palette;
                        Int32 numPal = pal.Entries.Length;

                        Byte* pcolor = (Byte*)pptr.ToPointer();
                        Byte* pbits = (Byte*)out_BmpData.ToPointer();

                        //------------------------------------
                        // 将 颜色表 转换到 bitmap数据, 
                        // 如果有颜色表的话。
                        //------------------------------------
                        if (numPal > 0)
                        {
                            // Each entry is written as four bytes in blue, green, red, alpha
                            // order, the RGBQUAD layout of a DIB colour table.
                            for (Int32 i = 0; i < numPal; ++i)
                            {
                                Color pc = pal.Entries[i];
                            
                                // B
                                *pbits++ = pc.B;
                                // G
                                *pbits++ = pc.G;
                                // R
                                *pbits++ = pc.R;
                                // A
                                *pbits++ = pc.A;
                            }
                            // Pixel rows begin right after the colour table, which is why pbits
                            // has already advanced past it.
                            palSize = numPal * 4;
                        }

                        //------------------------------------
                        // 将bitmap数据转换成逆行数据。
                        // bitmap=正行数据
                        //------------------------------------
                        pbits += bmpSize;
                        // Having moved pbits to the end of the pixel area, the loop fills rows
                        // from the back, so the first (top) source row lands in the last row slot.
                        if (bmpSize > 0)
                        {
                            for (Int32 irowIndex = 0; irowIndex < irow; ++irowIndex)
                            {
                                // Example with 3 rows: source row 0 goes to slot 2, row 1 to slot
                                // 1 and row 2 to slot 0, giving the bottom-up order DIBs use.
                                Byte* tempsrc = pcolor;
                                Byte* tempdest = pbits - iline;
                                for (Int32 iby = 0; iby < Math.Min(iline, istride); ++iby)
                                {
                                    *tempdest++ = *tempsrc++;
                                }
                                // The source advances by the GDI+ stride while the destination
                                // steps back by the DIB row size, since the two paddings may
                                // differ.
                                pcolor += istride;
                                pbits -= iline;
                            }
                        }

                        //------------------------------------
                        // 解除bitmap数据操作。
                        //------------------------------------
                        bmp.UnlockBits(bmpData);
                    }
                }

                //------------------------------------
                // 返回成功。
                //------------------------------------
                return bmpSize + palSize;
            }
            catch
            {
                // The -1 result cannot be confused with a success, which always returns a size of
                // at least 0.
                return -1;
            }
        }

        /// <summary>
        /// 将 BITMAP 数据转换成 Jpeg。
        /// </summary>
        /// <param name="in_BmpHead">in_BmpHead 数据</param>
        /// <param name="in_BmpData">in_BmpData bitmap数据</param>
        /// <param name="in_JpegParam">in_JpegParam 压缩参数</param>
        /// <param name="out_JpegData">out_JpegData jpeg 数据</param>
        /// <returns>-1 失败;大于 0 jpeg 数据</returns>
        public static Int32 Bitmap2Jpeg(
            IntPtr in_BmpHead, 
            IntPtr in_BmpData,
            IntPtr in_JpegParam,
            IntPtr out_JpegData)
        {
            // As in Jpeg2Bitmap, every exception is reported as -1.
            try
            {
                Int32 jpegSize = -1;

                //----------------------------------------
                // 读取BITMAP数据。
                //----------------------------------------
                Int32[] imgConf = new Int32[3];
                // The same header memory is read twice: as 32-bit values, the second and third
                // (byte offsets 4 and 8) give width and height; as 16-bit values, the eighth (byte
                // offset 14) gives bits per pixel, matching the BITMAPINFOHEADER layout.
                Marshal.Copy(in_BmpHead, imgConf, 0, 3);
                Int16[] bitConf = new Int16[8];
                Marshal.Copy(in_BmpHead, bitConf, 0, 8);
                Int32 bmpWidth = imgConf[1];
                Int32 bmpHeight = imgConf[2];

                // 4字节对齐
                Int32 stride = bmpWidth * 3 + 3 & ~3;

                //----------------------------------------
                // 确认输入数据。
                //----------------------------------------
                if (bitConf[7] != 24)
                {
                    // Only 24-bit input is accepted, because rows are copied straight into a
                    // Format24bppRgb bitmap with a stride of width * 3.
                    return -1;
                }

                //----------------------------------------
                // 转换图像格式JPG。
                //----------------------------------------
                using (Bitmap bmp = new Bitmap(
                    bmpWidth,
                    bmpHeight,
                    PixelFormat.Format24bppRgb))
                {
                    //------------------------------------
                    // 将in_BmpData逐行拷贝到bitmap。
                    //------------------------------------
                    BitmapData bmpData = bmp.LockBits(new Rectangle(
                        0, 0, bmpWidth, bmpHeight),
                        ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                    // The `+` binds tighter than `&`, so stride is (width * 3 + 3) rounded down to
                    // a multiple of 4; width 5 gives 18 & ~3 = 16.
                    Byte[] line = new Byte[stride];
                    for (Int32 irow = 0; irow < bmpHeight; ++irow)
                    {
                        // Input rows are copied in storage order, so bottom-up DIB rows end up
                        // upside down in the bitmap; for 24-bit pixels the GDI+ stride has the
                        // same 4-byte-aligned length, so each row fits.
                        Marshal.Copy(in_BmpData + irow * stride, line, 0, stride);
                        Marshal.Copy(line, 0, bmpData.Scan0 + irow * bmpData.Stride, stride);
                    }
                    // Pixels must be unlocked before RotateFlip; Rotate180FlipX amounts to a
                    // vertical flip, which turns the upside-down rows upright.
                    bmp.UnlockBits(bmpData);

                    //------------------------------------
                    // 旋转180度并左右翻转。
                    // bitmap数据是逆行数据。
                    //------------------------------------
                    bmp.RotateFlip(
                        RotateFlipType.Rotate180FlipX);

                    //------------------------------------
                    // 设置压缩比。
                    //------------------------------------
                    Int64 param = (Int32)in_JpegParam;

                    //------------------------------------
                    // 寻找 jpeg 格式。
                    //------------------------------------
                    ImageCodecInfo jpgCodec = null;
                    // Uses the first installed encoder whose format GUID is JPEG.
                    foreach (ImageCodecInfo i in ImageCodecInfo.GetImageEncoders())
                    {
                        if (i.FormatID == ImageFormat.Jpeg.Guid)
                        {
                            jpgCodec = i;
                            break;
                        }
                    }

                    //------------------------------------
                    // 设置压缩比。
                    //------------------------------------
                    EncoderParameter ep = new EncoderParameter(
                        System.Drawing.Imaging.Encoder.Quality, param);
                    // The quality is the numeric value of in_JpegParam itself, not memory it
                    // points to, passed to the encoder as a 64-bit long.
                    EncoderParameters eps = new EncoderParameters(1);
                    eps.Param[0] = ep;

                    using (MemoryStream setJpegBuf = new MemoryStream())
                    {
                        //------------------------------------
                        // 将bitmap转换成jpg。
                        //------------------------------------
                        bmp.Save(setJpegBuf, jpgCodec, eps);

                        // ToArray returns exactly the bytes written, so its length is the JPEG
                        // size; out_JpegData must hold that many bytes, a number that is only
                        // known after encoding.
                        Byte[] temp = setJpegBuf.ToArray();

                        //------------------------------------
                        // 返回字节数。
                        //------------------------------------
                        jpegSize = temp.Length;

                        //------------------------------------
                        // 将数据拷贝到out_JpegData中。
                        //------------------------------------
                        Marshal.Copy(temp, 0, out_JpegData, jpegSize);
                    }
                }

                //----------------------------------------
                // 结束。
                //----------------------------------------
                return jpegSize;
            }
            catch
            {
                // Includes the case where out_JpegData is too small to receive the copy and the
                // copy throws.
                return -1;
            }
        }
        #endregion
    }
}
