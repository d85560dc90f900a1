/*
 * Runs the png2iph executable under mono as a separate process and checks its conversions between
 * PNG and IPH files. Each test makes a fresh temporary folder, builds its input there (a PNG
 * through System.Drawing or a raw IPH through WriteIph), calls Run, then reads the output back,
 * IPH pixels through ReadIphWords and PNG pixels through Bitmap. The cases cover both directions,
 * a round trip that keeps bit 15 of each word, input that is not IPH, and usage errors.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

namespace DorleLor {
    public class ProgramTests {
        // Main ends a usage error with Environment.Exit, so the program runs in its own process,
        // the way a user starts it, and never inside the test host.
        static int Run(out string stderr, params string[] args) {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "png2iph.exe");
            // Each argument, the exe path included, is wrapped in double quotes so paths with
            // spaces stay one argument.
            string quoted = string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\""));
            var psi = new ProcessStartInfo("mono", quoted) {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process p = Process.Start(psi)) {
                // Both pipes are drained so that the child never blocks on a full one.
                var err = p.StandardError.ReadToEndAsync();
                p.StandardOutput.ReadToEnd();
                stderr = err.Result;
                // Waiting for exit makes ExitCode valid to read.
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        static string NewFolder() {
            // A GUID folder name keeps tests from sharing or overwriting each other's files.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // An uncompressed IPH file: the 0x58-byte header, then the pixel words.
        static void WriteIph(string path, int w, int h, params ushort[] words) {
            // Words are written at 0x58 in row-major order, two bytes each, in the machine's byte
            // order as BitConverter gives it.
            byte[] file = new byte[0x58 + words.Length * 2];
            Action<int, string> text = (at, s) => System.Text.Encoding.ASCII.GetBytes(s).CopyTo(file, at);
            Action<int, int> word = (at, v) => BitConverter.GetBytes((ushort)v).CopyTo(file, at);
            text(0x00, "RIFF");
            word(0x04, 0x38);
            text(0x08, "IPH fmt ");
            word(0x10, 0x24);
            word(0x14, 1);
            word(0x16, 2);
            text(0x38, "bmp ");
            // This field is 0x20 plus the pixel byte count, so for six words it is 0x2C.
            word(0x3C, 0x20 + words.Length * 2);
            word(0x40, w);
            word(0x42, h);
            word(0x50, 16);
            word(0x54, 0xFFFF);
            for (int i = 0; i < words.Length; i++)
                word(0x58 + i * 2, words[i]);
            File.WriteAllBytes(path, file);
        }

        static ushort[] ReadIphWords(string path) {
            byte[] file = File.ReadAllBytes(path);
            // Everything after the 0x58-byte header is read as words; an odd trailing byte is
            // dropped by the integer division.
            return Enumerable.Range(0, (file.Length - 0x58) / 2)
                .Select(i => BitConverter.ToUInt16(file, 0x58 + i * 2)).ToArray();
        }

        [Fact]
        public void Png2IphWritesFlaggedWordsBesideTheInput() {
            string dir = NewFolder();
            Color[] colours = { Color.FromArgb(255, 0, 0), Color.FromArgb(0, 255, 0),
                Color.FromArgb(0, 0, 255), Color.FromArgb(255, 255, 255),
                Color.FromArgb(128, 128, 128), Color.FromArgb(128, 255, 0, 0) };
            using (Bitmap bmp = new Bitmap(colours.Length, 1, PixelFormat.Format32bppArgb)) {
                for (int x = 0; x < colours.Length; x++)
                    bmp.SetPixel(x, 0, colours[x]);
                bmp.Save(Path.Combine(dir, "in.png"), ImageFormat.Png);
            }

            string stderr;
            // With no output path given, the result is expected as in.iph in the input's folder.
            Assert.Equal(0, Run(out stderr, "png2iph", Path.Combine(dir, "in.png")));

            ushort[] words = ReadIphWords(Path.Combine(dir, "in.iph"));
            // Each channel keeps its top five bits, red in bits 10 to 14, green in 5 to 9, blue in
            // 0 to 4; grey 128 gives 16 per channel, so 0x4210.
            Assert.Equal(new ushort[] { 0x7C00, 0x03E0, 0x001F, 0x7FFF, 0x4210 }, words.Take(5));
            // Only bit 15 is checked for the half-transparent red pixel.
            Assert.NotEqual(0, words[5] & 0x8000);
        }

        [Fact]
        public void Iph2PngExpandsColoursBesideTheInput() {
            string dir = NewFolder();
            WriteIph(Path.Combine(dir, "in.iph"), 3, 2, 0x7C00, 0x4210, 0x03E0, 0x001F, 0x7FFF, 0x0000);

            string stderr;
            Assert.Equal(0, Run(out stderr, "iph2png", Path.Combine(dir, "in.iph")));

            // Five-bit 16 expands to 131, which is 16*255/31 in integer division; 31 gives 255.
            Color[] expected = { Color.FromArgb(255, 0, 0), Color.FromArgb(131, 131, 131),
                Color.FromArgb(0, 255, 0), Color.FromArgb(0, 0, 255),
                Color.FromArgb(255, 255, 255), Color.FromArgb(0, 0, 0) };
            using (Bitmap png = new Bitmap(Path.Combine(dir, "in.png"))) {
                Assert.Equal(3, png.Width);
                Assert.Equal(2, png.Height);
                for (int i = 0; i < expected.Length; i++)
                    Assert.Equal(expected[i].ToArgb(), png.GetPixel(i % 3, i / 3).ToArgb());
            }
        }

        [Fact]
        public void FlagsAndColoursSurviveIph2PngAndBack() {
            string dir = NewFolder();
            // Every colour occurs with and without bit 15, so the round trip must carry the flag
            // through the PNG.
            ushort[] words = { 0x8000, 0x7C00, 0xFC00, 0x03E0, 0x83E0, 0x801F, 0x4210, 0xC210 };
            WriteIph(Path.Combine(dir, "in.iph"), 4, 2, words);

            string stderr;
            Assert.Equal(0, Run(out stderr, "iph2png", Path.Combine(dir, "in.iph")));
            // The second path names the output, so back.iph does not overwrite in.iph.
            Assert.Equal(0, Run(out stderr, "png2iph", Path.Combine(dir, "in.png"),
                Path.Combine(dir, "back.iph")));

            Assert.Equal(words, ReadIphWords(Path.Combine(dir, "back.iph")));
        }

        [Fact]
        public void Iph2PngFailsOnAFileThatIsNotIph() {
            string dir = NewFolder();
            File.WriteAllText(Path.Combine(dir, "in.iph"), "not an image");

            string stderr;
            Assert.NotEqual(0, Run(out stderr, "iph2png", Path.Combine(dir, "in.iph")));
            Assert.Contains("IPFDLL_ReadIPF failed", stderr);
            // A failed read must leave no PNG behind.
            Assert.False(File.Exists(Path.Combine(dir, "in.png")));
        }

        [Fact]
        public void UsageErrorsExitWithCodeTwo() {
            string stderr;
            // With no arguments at all, the usage message is expected.
            Assert.Equal(2, Run(out stderr));
            Assert.Contains("Usage:", stderr);

            Assert.Equal(2, Run(out stderr, "convert", "in.png"));
            Assert.Contains("Unknown command", stderr);
        }
    }
}
