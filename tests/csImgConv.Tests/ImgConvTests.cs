/*
 * xUnit tests that drive ImgConv's two conversions directly through unmanaged buffers, plus the
 * example program's Main for one failure case. Call is the shared harness: it copies each input
 * into its own HGlobal block and appends a 64 KiB output block. It then passes every pointer to
 * the lambda and copies back as many bytes as the returned count. ToJpeg builds a synthetic DIB
 * for the JPEG direction and ToBitmap wraps the reverse one. Results are read back through
 * System.Drawing or by byte offsets, with AssertNear absorbing JPEG loss.
 */
namespace csImgConv.Tests
{
    using System;
    using System.IO;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Runtime.InteropServices;
    using Xunit;

    public class ImgConvTests
    {
        //----------------------------------------
        // 以非托管内存调用：输入各占一块，输出 64K。
        //----------------------------------------
        static Int32 Call(Func<IntPtr[], Int32> conv, out Byte[] result, params Byte[][] inputs)
        {
            // The last slot holds the output block, so the lambda sees the inputs as m[0..n-1] and
            // the output as m[n].
            IntPtr[] mem = new IntPtr[inputs.Length + 1];
            try
            {
                for (Int32 i = 0; i < inputs.Length; ++i)
                {
                    mem[i] = Marshal.AllocHGlobal(inputs[i].Length);
                    Marshal.Copy(inputs[i], 0, mem[i], inputs[i].Length);
                }
                mem[inputs.Length] = Marshal.AllocHGlobal(65536);
                Int32 n = conv(mem);
                // A negative count gives an empty result, so nothing is copied back on failure.
                result = new Byte[Math.Max(n, 0)];
                Marshal.Copy(mem[inputs.Length], result, 0, result.Length);
                return n;
            }
            finally
            {
                foreach (IntPtr p in mem)
                {
                    Marshal.FreeHGlobal(p);
                }
            }
        }

        //----------------------------------------
        // 13×16 的 24 位 DIB（行宽 40 字节，逆行）：上半红色，
        // 下半青色，加棋盘细节以体现压缩比。
        //----------------------------------------
        static Int32 ToJpeg(Int16 bitCount, Int32 quality, out Byte[] jpeg)
        {
            Byte[] head = new Byte[40];
            // Only biSize 40, width 13, height 16 and one plane are set here; bitCount goes at
            // offset 14, and every other field stays 0.
            head[0] = 40; head[4] = 13; head[8] = 16; head[12] = 1;
            BitConverter.GetBytes(bitCount).CopyTo(head, 14);
            Byte[] dib = new Byte[40 * 16];
            for (Int32 y = 0; y < 16; ++y)
            {
                for (Int32 x = 0; x < 13; ++x)
                {
                    // v is 40 on cells where x+y is odd and 0 elsewhere, which gives the
                    // checkerboard.
                    Byte v = (Byte)(((x + y) & 1) * 40);
                    // Picture row y is stored at row 15-y, so y = 0 lands in the last 40-byte row.
                    Int32 o = (15 - y) * 40 + x * 3;
                    // Bytes are in B, G, R order: the top half gets R = 255-v with B = G = v
                    // (red), and the bottom half gets the reverse (cyan).
                    dib[o] = dib[o + 1] = (Byte)(y < 8 ? v : 255 - v);
                    dib[o + 2] = (Byte)(y < 8 ? 255 - v : v);
                }
            }
            return Call(m => ImgConv.Bitmap2Jpeg(m[0], m[1], (IntPtr)quality, m[2]), out jpeg, head, dib);
        }

        static Int32 ToBitmap(Byte[] jpeg, out Byte[] bits)
        {
            return Call(m => ImgConv.Jpeg2Bitmap(m[0], (IntPtr)jpeg.Length, m[1]), out bits, jpeg);
        }

        static void AssertNear(Color expected, Color actual)
        {
            // Each channel may differ by up to 80, which covers the checkerboard's 40 plus JPEG
            // loss.
            foreach (Int32 d in new[] { expected.R - actual.R, expected.G - actual.G, expected.B - actual.B })
            {
                Assert.InRange(d, -80, 80);
            }
        }

        [Fact]
        public void Bitmap2Jpeg_GivesTheSamePictureTheRightWayUp()
        {
            Byte[] jpeg;
            Int32 n = ToJpeg(24, 90, out jpeg);
            Assert.True(n > 0);

            using (Bitmap bmp = new Bitmap(new MemoryStream(jpeg)))
            {
                Assert.Equal(ImageFormat.Jpeg.Guid, bmp.RawFormat.Guid);
                Assert.Equal(new Size(13, 16), bmp.Size);
                // Rows 2 and 13 sit well inside each half, away from the boundary between rows 7
                // and 8 where the colours blend.
                foreach (Int32 x in new[] { 1, 6, 11 })
                {
                    AssertNear(Color.FromArgb(255, 0, 0), bmp.GetPixel(x, 2));
                    AssertNear(Color.FromArgb(0, 255, 255), bmp.GetPixel(x, 13));
                }
            }

            Byte[] low;
            // Quality 20 must yield fewer bytes than quality 90 for the same picture.
            Assert.True(ToJpeg(24, 20, out low) < n);
        }

        [Fact]
        public void Jpeg2Bitmap_ColourJpegGivesRowsBottomUpWithNoPalette()
        {
            Byte[] jpeg;
            using (Bitmap src = new Bitmap(10, 6, PixelFormat.Format24bppRgb))
            using (MemoryStream buf = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(src))
                {
                    g.Clear(Color.Blue);
                    g.FillRectangle(Brushes.Red, 0, 0, 10, 3);
                }
                src.Save(buf, ImageFormat.Jpeg);
                jpeg = buf.ToArray();
            }

            Byte[] bits;
            // 10 pixels × 3 bytes = 30, padded to 32 per row, times 6 rows with no palette gives
            // 192 bytes.
            Assert.Equal(32 * 6, ToBitmap(jpeg, out bits));
            // 第一行为图像最下一行（蓝），最后一行为最上一行（红）。
            AssertNear(Color.Blue, Color.FromArgb(bits[2], bits[1], bits[0]));
            // Offset 160 = 5 × 32 starts the sixth stored row, which is the picture's top row and
            // lies in the red band of rows 0 to 2.
            AssertNear(Color.Red, Color.FromArgb(bits[162], bits[161], bits[160]));
        }

        [Fact]
        public void Jpeg2Bitmap_GreyJpeg17WideGivesPaletteThenAlignedRows()
        {
            // grey17.jpg：17×6 灰度，(x, y) 处灰度为 8x + 20y。
            Byte[] bits;
            // 256 palette entries × 4 bytes = 1024, then 6 rows of 17 bytes padded to 20.
            Assert.Equal(1024 + 20 * 6, ToBitmap(File.ReadAllBytes(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "grey17.jpg")), out bits));
            // Entry 200 starts at 200 × 4 = 800 and reads as grey 200 with a fourth byte of 255.
            Assert.Equal(new Byte[] { 200, 200, 200, 255 }, new[] { bits[800], bits[801], bits[802], bits[803] });
            for (Int32 r = 0; r < 6; ++r)
            {
                for (Int32 x = 0; x < 17; ++x)
                {
                    // Stored row r is picture row 5-r, so its expected grey is 8x + 20(5-r),
                    // allowed to be off by up to 4.
                    Assert.InRange(bits[1024 + r * 20 + x] - (8 * x + 20 * (5 - r)), -4, 4);
                }
            }
        }

        [Fact]
        public void ErrorsReturnMinusOne()
        {
            Byte[] unused;
            // A 32-bit count and eight bytes that are not an image must both give -1.
            Assert.Equal(-1, ToJpeg(32, 75, out unused));
            Assert.Equal(-1, ToBitmap(new Byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, out unused));

            // 示例：13×16 的 24 位 BMP 缺少行数据，按失败退出，不写输出。
            Byte[] bmpFile = new Byte[54];
            bmpFile[0] = (Byte)'B'; bmpFile[1] = (Byte)'M'; bmpFile[10] = 54; bmpFile[14] = 40;
            bmpFile[18] = 13; bmpFile[22] = 16; bmpFile[26] = 1; bmpFile[28] = 24;
            String bmpPath = Path.GetTempFileName() + ".bmp";
            File.WriteAllBytes(bmpPath, bmpFile);
            // Offset 54 plus 16 rows of 40 bytes comes to 694, beyond the 54-byte file, so Main
            // returns 1 and creates no JPEG.
            Assert.Equal(1, ImgConvExample.Program.Main(new[] { bmpPath, bmpPath + ".jpg" }));
            Assert.False(File.Exists(bmpPath + ".jpg"));
            File.Delete(bmpPath);
        }
    }
}
