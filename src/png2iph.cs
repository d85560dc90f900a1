/*
 * Converts images in both directions between a 16-bit-per-pixel format handled by a native DLL and
 * 32-bit PNG files, with the first command-line argument choosing the direction. Main dispatches
 * to IphToPng or PngToIph, which pass an ImageInfo struct by reference to the native read or write
 * entry point. Each pixel is a 1-5-5-5 word: bit 15 is a flag, followed by 5 bits each of red,
 * green and blue. On read, the DLL allocates the pixel buffer, which must be released through
 * PlibFree. On write, the DLL is handed a buffer allocated and freed on the managed side.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace DorleLor {
    /// <summary>
    /// Sequential layout keeps the fields in declaration order when the struct is marshaled by
    /// reference, so reordering or retyping them changes what the native calls see.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct ImageInfo {
        public int f;
        public int width, height;
        public int x, y;
        public int cellWidth, cellHeight;
        public int transparentColor;
        /// <summary>
        /// Points to width*height contiguous 16-bit pixels, stored row by row; the DLL owns this
        /// buffer after a read, and the managed code owns it for a write.
        /// </summary>
        public IntPtr image;
        public uint fourcc;
        public int format;
    }

    /// <summary>
    /// Filenames marshal as ANSI strings; read and write use stdcall while the free routine uses
    /// cdecl, and a zero return from read or write is treated as failure.
    /// </summary>
    static class Native {
        [DllImport("ipf33.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Ansi, EntryPoint = "IPFDLL_ReadIPF")]
        public static extern int IPFDLL_ReadIPF(string filename, ref ImageInfo info);

        [DllImport("ipf33.dll", CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Ansi, EntryPoint = "IPFDLL_WriteIPF16")]
        public static extern int IPFDLL_WriteIPF16(string filename, ref ImageInfo info,
            string fourcc, int format, IntPtr hwnd);

        [DllImport("ipf33.dll", CallingConvention = CallingConvention.Cdecl,
            EntryPoint = "_plib_free")]
        public static extern void PlibFree(IntPtr mem);
    }

    class Program {
        static void Main(string[] args) {
            // With fewer than two arguments, usage is printed and the process exits with code 2;
            // the output path is optional.
            if (args.Length < 2) {
                Console.Error.WriteLine("Usage:\n  iph_image_tools.exe iph2png in.iph out.png\n  iph_image_tools.exe png2iph in.png out.iph");
                Environment.Exit(2);
            }

            // Command matching ignores case; exceptions from the converters are not caught here,
            // so they end the process unhandled.
            string cmd = args[0].ToLowerInvariant();

            if (cmd == "iph2png") {
                string inFile = args[1];
                // Without a third argument, the output goes beside the input with its extension
                // swapped, so a.iph becomes a.png.
                string outFile = args.Length >= 3 ? args[2] : Path.ChangeExtension(inFile, ".png");
                IphToPng(inFile, outFile);
                return;
            }

            if (cmd == "png2iph") {
                string inFile = args[1];
                string outFile = args.Length >= 3 ? args[2] : Path.ChangeExtension(inFile, ".iph");
                PngToIph(inFile, outFile);
                return;
            }

            Console.Error.WriteLine("Unknown command. Use iph2png or png2iph.");
            Environment.Exit(2);
        }

        static void IphToPng(string iphPath, string pngPath) {
            ImageInfo info = new ImageInfo();

            // A failed read throws before the try block, so PlibFree is never reached on that
            // path.
            if (Native.IPFDLL_ReadIPF(iphPath, ref info) == 0)
                throw new ApplicationException("IPFDLL_ReadIPF failed (bad DLL or file).");

            try {
                int w = info.width, h = info.height;
                if (w <= 0 || h <= 0 || info.image == IntPtr.Zero)
                    throw new ApplicationException("DLL returned invalid image.");

                // The copy assumes the DLL buffer has no row padding, holding exactly w*h shorts.
                int count = w * h;
                short[] pix = new short[count];
                Marshal.Copy(info.image, pix, 0, count);

                using (Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb)) {
                    BitmapData bd = bmp.LockBits(new Rectangle(0, 0, w, h),
                        ImageLockMode.WriteOnly, bmp.PixelFormat);
                    int stride = bd.Stride;
                    byte[] row = new byte[stride];

                    for (int y = 0; y < h; y++) {
                        int si = y * w;
                        int di = 0;
                        for (int x = 0; x < w; x++) {
                            ushort v = (ushort)pix[si + x];
                            // Extracts the channel fields of a 1-5-5-5 word; for example, 0x7FFF
                            // gives r, g and b all equal to 31 with bit 15 clear.
                            int r = (v >> 10) & 0x1F;
                            int g = (v >> 5) & 0x1F;
                            int b = v & 0x1F;
                            // A set bit 15 becomes alpha 128, which PngToIph reads back as the
                            // flag, and a clear bit becomes opaque.
                            byte a = ((v & 0x8000) != 0) ? (byte)128 : (byte)255;

                            // Expands 5 bits to 8 with truncation: 31 maps to 255 and 16 maps to
                            // 4080/31 = 131. Bytes go in B, G, R, A order, matching how
                            // Format32bppArgb lies in memory on little-endian hardware.
                            row[di + 0] = (byte)(b * 255 / 31);
                            row[di + 1] = (byte)(g * 255 / 31);
                            row[di + 2] = (byte)(r * 255 / 31);
                            row[di + 3] = a;
                            di += 4;
                        }
                        Marshal.Copy(row, 0, IntPtr.Add(bd.Scan0, y * stride), stride);
                    }

                    bmp.UnlockBits(bd);
                    bmp.Save(pngPath, ImageFormat.Png);
                }

                Console.WriteLine("[OK] {0} -> {1} ({2}x{3})", iphPath, pngPath, w, h);
            } finally {
                // The DLL-allocated buffer goes back through the library's own free routine, and
                // any exception it raises is swallowed so it cannot replace one already in flight.
                try { Native.PlibFree(info.image); } catch { }
            }
        }

        static void PngToIph(string pngPath, string iphPath) {
            using (Bitmap original = new Bitmap(pngPath)) {
                int w = original.Width;
                int h = original.Height;

                // Redrawing onto a fresh 32bpp ARGB bitmap normalizes whatever pixel format the
                // PNG loaded in, so the loop below can always read 4 bytes per pixel.
                using (Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb)) {
                    using (Graphics g = Graphics.FromImage(bmp)) {
                        g.DrawImageUnscaled(original, 0, 0);
                    }

                    BitmapData bd = bmp.LockBits(new Rectangle(0, 0, w, h),
                        ImageLockMode.ReadOnly, bmp.PixelFormat);
                    int stride = bd.Stride;
                    byte[] row = new byte[stride];

                    byte[] pix = new byte[w * h * 2];
                    int outIndex = 0;

                    for (int y = 0; y < h; y++) {
                        Marshal.Copy(IntPtr.Add(bd.Scan0, y * stride), row, 0, stride);

                        int si = 0;
                        for (int x = 0; x < w; x++) {
                            byte b = row[si + 0];
                            byte g = row[si + 1];
                            byte r = row[si + 2];
                            byte a = row[si + 3];

                            // Rounds 8 bits to 5 to the nearest step: 255 gives 8032/255 = 31 and
                            // 128 gives 4095/255 = 16.
                            int rq = (r * 31 + 127) / 255;
                            int gq = (g * 31 + 127) / 255;
                            int bq = (b * 31 + 127) / 255;

                            // Only middling alpha sets the flag, so the 128 written by IphToPng
                            // round-trips, while both 0 and 255 give a clear bit.
                            int alphaBit = (a > 64 && a < 192) ? 1 : 0;

                            ushort v = (ushort)((alphaBit << 15) | (rq << 10) | (gq << 5) | bq);
                            // Each word is stored low byte first.
                            pix[outIndex++] = (byte)(v & 0xFF);
                            pix[outIndex++] = (byte)(v >> 8);

                            si += 4;
                        }
                    }

                    bmp.UnlockBits(bd);

                    // This unmanaged copy of the pixels is for the native writer and is freed in
                    // the finally block once the write returns, whether it succeeded or not.
                    IntPtr ptr = Marshal.AllocHGlobal(pix.Length);
                    try {
                        Marshal.Copy(pix, 0, ptr, pix.Length);

                        ImageInfo info = new ImageInfo();
                        info.f = 0;
                        info.width = w;
                        info.height = h;
                        info.x = 0;
                        info.y = 0;
                        info.cellWidth = 0;
                        info.cellHeight = 0;
                        info.transparentColor = 0xFFFF;
                        info.image = ptr;
                        info.fourcc = 0x20485049; // "IPH "
                        info.format = 1;

                        // The fourcc and format are passed both inside the struct and again as
                        // separate arguments.
                        if (Native.IPFDLL_WriteIPF16(iphPath, ref info, "IPH ", info.format, IntPtr.Zero) == 0)
                            throw new ApplicationException("IPFDLL_WriteIPF16 failed.");

                        Console.WriteLine("[OK] {0} -> {1} ({2}x{3})", pngPath, iphPath, w, h);
                    } finally {
                        Marshal.FreeHGlobal(ptr);
                    }
                }
            }
        }
    }
}
