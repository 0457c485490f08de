/*
 * Command-line tool that converts a BMP file to JPEG, or any other image file to BMP, by calling
 * the native ImgConv conversions over unmanaged memory. Main picks the direction from a
 * case-insensitive ".bmp" suffix on the input path. It gets a result size from the chosen helper
 * and writes the output file only when that size is not negative. Each helper copies the file
 * bytes into HGlobal blocks, calls ImgConv, copies the result back and frees both blocks in a
 * finally. Bitmap2Jpeg hands ImgConv pointers into the BMP's own headers, while Jpeg2Bitmap reads
 * the picture's size and format through System.Drawing and builds both BMP headers around the
 * returned data.
 */
namespace ImgConvExample
{
    using System;
    using System.IO;
    using System.Drawing;
    using System.Runtime.InteropServices;
    using csImgConv;

    /// <summary>
    /// 示例：以调用方的方式对图像文件调用 ImgConv。
    /// IN.bmp → JPEG；其他 → BMP。
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Exit codes are 2 for too few arguments, 1 when the conversion returns a negative size,
        /// and 0 after the output is written; the optional third argument is parsed as the JPEG
        /// quality and defaults to 75.
        /// </summary>
        public static Int32 Main(String[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: ImgConvExample IN.bmp OUT.jpg [quality]");
                Console.Error.WriteLine("       ImgConvExample IN.jpg OUT.bmp");
                return 2;
            }

            Byte[] input = File.ReadAllBytes(args[0]);
            Byte[] output;
            Int32 size = args[0].EndsWith(".bmp", StringComparison.OrdinalIgnoreCase)
                ? Bitmap2Jpeg(input, args.Length > 2 ? Int32.Parse(args[2]) : 75, out output)
                : Jpeg2Bitmap(input, out output);
            Console.WriteLine("returned " + size);
            if (size < 0)
            {
                Console.Error.WriteLine("conversion failed: nothing written");
                return 1;
            }
            File.WriteAllBytes(args[1], output);
            return 0;
        }

        //----------------------------------------
        // BMP 文件：信息头在 14 字节文件头之后，
        // 像素数据在文件头给出的偏移处。
        //----------------------------------------
        static Int32 Bitmap2Jpeg(Byte[] bmpFile, Int32 quality, out Byte[] jpeg)
        {
            // 过短的文件补零到两个头的长度，由 Bitmap2Jpeg 判定。
            Array.Resize(ref bmpFile, Math.Max(bmpFile.Length, 54));
            // Bitmap2Jpeg 不知数据长度：24 位行超出文件时不调用，按失败返回。
            Int32 offset = BitConverter.ToInt32(bmpFile, 10);
            // Rows are padded to 4 bytes by (width*3 + 3) & ~3, so width 13 gives 42 & ~3 = 40 and
            // a 13×16 picture needs 640 bytes after the offset; with offset 54 that ends at 694,
            // and a 54-byte file fails here.
            Int64 dibEnd = offset
                + (BitConverter.ToInt32(bmpFile, 18) * 3L + 3 & ~3L) * BitConverter.ToInt32(bmpFile, 22);
            if (offset < 0 || dibEnd > bmpFile.Length)
            {
                jpeg = new Byte[0];
                return -1;
            }
            IntPtr file = Marshal.AllocHGlobal(bmpFile.Length);
            // The output block is sized from the input length plus 64 KiB, because the call passes
            // ImgConv no output size.
            IntPtr outBuf = Marshal.AllocHGlobal(2 * bmpFile.Length + 65536);
            try
            {
                Marshal.Copy(bmpFile, 0, file, bmpFile.Length);
                // The info header starts right after the 14-byte file header, and the pixels start
                // at the offset read from bytes 10–13; quality is passed as an IntPtr.
                Int32 size = ImgConv.Bitmap2Jpeg(
                    file + 14, file + offset, (IntPtr)quality, outBuf);
                // A negative result gives an empty array, so nothing is copied and Main sees the
                // failure through the returned size.
                jpeg = new Byte[Math.Max(size, 0)];
                Marshal.Copy(outBuf, jpeg, 0, jpeg.Length);
                return size;
            }
            finally
            {
                Marshal.FreeHGlobal(file);
                Marshal.FreeHGlobal(outBuf);
            }
        }

        //----------------------------------------
        // JPEG 文件 → BITMAPFILEHEADER + BITMAPINFOHEADER
        // + 返回的数据（颜色表，逆行数据）。
        //----------------------------------------
        static Int32 Jpeg2Bitmap(Byte[] jpegFile, out Byte[] bmpFile)
        {
            //------------------------------------
            // 调用方已知的宽、高、位数和颜色表大小。
            //------------------------------------
            Int32 width = 0, height = 0, bits = 0, palSize = 0;
            try
            {
                // Only the width, height, bit depth and palette length come from System.Drawing;
                // for example, an 8-bit picture with 256 palette entries gives palSize 1024.
                using (Image img = Image.FromStream(new MemoryStream(jpegFile)))
                {
                    width = img.Width;
                    height = img.Height;
                    bits = Image.GetPixelFormatSize(img.PixelFormat);
                    palSize = img.Palette.Entries.Length * 4;
                }
            }
            catch (ArgumentException)
            {
                // 不是图像：由 Jpeg2Bitmap 返回 -1。
            }

            IntPtr jpeg = Marshal.AllocHGlobal(jpegFile.Length);
            // The block holds the palette plus rows rounded up to 4 bytes, so 17 pixels at 8 bits
            // gives (136+31)/32*4 = 20 bytes per row; the extra byte keeps the block non-empty
            // when the input was no image and every value stayed 0.
            IntPtr outBuf = Marshal.AllocHGlobal(palSize + (width * bits + 31) / 32 * 4 * height + 1);
            try
            {
                Marshal.Copy(jpegFile, 0, jpeg, jpegFile.Length);
                Int32 size = ImgConv.Jpeg2Bitmap(jpeg, (IntPtr)jpegFile.Length, outBuf);
                // bmpFile must be assigned before the early return, and Main ignores it when size
                // is negative.
                bmpFile = null;
                if (size < 0)
                {
                    return size;
                }

                Byte[] data = new Byte[size];
                Marshal.Copy(outBuf, data, 0, size);
                using (MemoryStream buf = new MemoryStream())
                using (BinaryWriter w = new BinaryWriter(buf))
                {
                    // BITMAPFILEHEADER
                    w.Write((Byte)'B');
                    w.Write((Byte)'M');
                    // The file size and the pixel offset both count the 54 header bytes, and the
                    // offset also skips the palette that leads the returned data.
                    w.Write(14 + 40 + size);
                    w.Write(0);
                    w.Write(14 + 40 + palSize);
                    // BITMAPINFOHEADER
                    w.Write(40);
                    w.Write(width);
                    // A positive height marks the rows as bottom-up, which matches the returned
                    // data.
                    w.Write(height);
                    w.Write((Int16)1);
                    w.Write((Int16)bits);
                    // These are compression 0 (uncompressed), the image size without the palette,
                    // zero resolution in both directions, and the colour count as palette bytes
                    // divided by 4.
                    w.Write(0);
                    w.Write(size - palSize);
                    w.Write(0);
                    w.Write(0);
                    w.Write(palSize / 4);
                    w.Write(0);
                    w.Write(data);
                    w.Flush();
                    bmpFile = buf.ToArray();
                }
                return size;
            }
            finally
            {
                Marshal.FreeHGlobal(jpeg);
                Marshal.FreeHGlobal(outBuf);
            }
        }
    }
}
