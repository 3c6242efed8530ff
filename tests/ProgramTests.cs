/*
 * Tests run embedconv's real entry point in-process, with each test working in its own new
 * temporary folder as the current directory. Parallel runs are turned off because the current
 * directory and Console.Out are shared by the whole process, and Run swaps Console.Out for the
 * length of each call. Each test builds its inputs with File and SaveImage, calls Run with a
 * command line, then checks the returned text or reads the files written back. The constructor
 * must run before any relative path is used, and Dispose puts the folder back and deletes the
 * files.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace embedconv.Tests {
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Reflection;
    using System.Runtime.ExceptionServices;
    using Xunit;

    /// <summary>
    /// Runs embedconv's own Main with a real command line in a fresh working folder, on inputs
    /// made there, and reads what it printed and wrote.
    /// </summary>
    public class ProgramTests : IDisposable {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own unique folder name.
        /// </summary>
        private readonly string Folder = Path.Combine(Path.GetTempPath(), "embedconv-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// This is read at field initialisation, before the constructor changes the current
        /// directory, so Dispose can restore the folder the runner started in.
        /// </summary>
        private readonly string StartFolder = Environment.CurrentDirectory;

        public ProgramTests() {
            Directory.CreateDirectory(Folder);
            Environment.CurrentDirectory = Folder;
        }

        public void Dispose() {
            Environment.CurrentDirectory = StartFolder;
            // The recursive delete removes everything the test and the program wrote, including
            // subfolders such as out and gen.
            Directory.Delete(Folder, true);
        }

        private static string Run(params string[] args) {
            TextWriter Original = Console.Out;
            StringWriter Captured = new StringWriter();
            Console.SetOut(Captured);
            try {
                // The args array is wrapped as the single element of the invoke array, so Main
                // receives it as its string[]; Run() with no arguments passes an empty array.
                Assembly.Load("embedconv").EntryPoint.Invoke(null, new object[] { args });
            }
            catch (TargetInvocationException e) {
                // Reflection wraps whatever Main throws, so this rethrows the program's own
                // exception with its first stack trace, and tests can assert on messages such as
                // "Invalid Bits Per Pixel Depth".
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            finally {
                // Restoring in finally keeps later tests and the runner from writing into a
                // discarded StringWriter when Main throws.
                Console.SetOut(Original);
            }
            return Captured.ToString();
        }

        private static string Read(string file) {
            // Expected strings use \n, so CRLF line ends are folded to match on any platform.
            return File.ReadAllText(file).Replace("\r\n", "\n");
        }

        /// <summary>
        /// Each pixel is set from the colour callback in a 32-bit ARGB bitmap and saved as PNG, so
        /// tests can state exact pixel values by coordinates.
        /// </summary>
        private static void SaveImage(string file, int width, int height, Func<int, int, Color> colour) {
            using (Bitmap img = new Bitmap(width, height, PixelFormat.Format32bppArgb)) {
                for (int y = 0; y < height; y++) {
                    for (int x = 0; x < width; x++) {
                        img.SetPixel(x, y, colour(x, y));
                    }
                }
                img.Save(file, ImageFormat.Png);
            }
        }

        /// <summary>
        /// Four distinct opaque colours; their order fixes the indices pngbpp gives them by first
        /// appearance.
        /// </summary>
        private static readonly Color[] Colours = {
            Color.FromArgb(200, 10, 10), Color.FromArgb(10, 200, 10), Color.FromArgb(10, 10, 200), Color.FromArgb(250, 250, 250)
        };

        // 8x1 pixels: colours 0, 1, 2, 3, 0, 1, 2, 3.
        private static void SaveStripe(string file) {
            // x % 4 cycles the four colours, so indices repeat every four pixels.
            SaveImage(file, 8, 1, (x, y) => Colours[x % 4]);
        }

        [Fact]
        public void NoArgumentsPrintsUsageWithEveryProcess() {
            string Output = Run();

            Assert.Contains("embedconv [process options] -process <name> -in <file> -out <file> [-wait]", Output);
            foreach (string Name in new[] { "bin2h", "pngbpp", "pngtile", "tmx2h" }) {
                // Console output is not normalised here, so each process name is expected on its
                // own line, indented two spaces, with the platform line end.
                Assert.Contains("\n  " + Name + Environment.NewLine, Output);
            }
        }

        [Fact]
        public void HelpPrintsTheNamedProcessOptionsAndConvertsNothing() {
            SaveImage("tiles.png", 8, 8, (x, y) => Colours[0]);

            // The process name is given in capitals yet reported as "pngtile", so names are
            // matched without regard to case; -help comes before -in and -out and still stops any
            // conversion.
            string Output = Run("-process", "PNGTILE", "-help", "-in", "tiles.png", "-out", "strip.png");

            Assert.Contains("Process     : pngtile", Output);
            Assert.Contains("-sprite <width> <height>", Output);
            Assert.DoesNotContain("Source      :", Output);
            Assert.False(File.Exists("strip.png"));
        }

        [Fact]
        public void Bin2hWritesLengthHeaderAndByteRowsOfSixteen() {
            byte[] Data = new byte[20];
            for (int i = 0; i < Data.Length; i++) {
                // Values run 0, 13, … 247, all within a byte, so the expected rows can be read off
                // directly.
                Data[i] = (byte)(i * 13);
            }
            File.WriteAllBytes("data.bin", Data);
            Directory.CreateDirectory("out");

            Run("-process", "bin2h", "-in", "data.bin", "-out", "out/data.h");

            string Header = Read("out/data.h");
            // The identifier comes from the input file name with the dot turned into an
            // underscore, and _len is the byte count.
            Assert.Contains("#define data_bin_len 20\n", Header);
            Assert.Contains("extern const uint8_t data_bin[];\n", Header);
            // Without -image no width or height defines are written.
            Assert.DoesNotContain("_width", Header);
            // The .c file takes the header's base name in the working folder.
            Assert.Equal("\n#include \"data.h\"\n\nconst uint8_t data_bin[] = {\n"
                + "     0,  13,  26,  39,  52,  65,  78,  91, 104, 117, 130, 143, 156, 169, 182, 195\n"
                + " , 208, 221, 234, 247\n};\n", Read("data.c"));

            SaveImage("logo.png", 5, 3, (x, y) => Colours[x % 4]);
            Directory.CreateDirectory("gen");

            // -name Logo gives lower-case identifiers, -image adds the PNG's width and height, and
            // -cfile sends the array to gen/logo_data.c instead of logo.c.
            Run("-process", "bin2h", "-in", "logo.png", "-out", "logo.h", "-name", "Logo", "-image", "-cfile", "gen/logo_data.c");

            Header = Read("logo.h");
            // With -image, _len is still the size of the PNG file on disk, not the pixel count 15.
            Assert.Contains("#define logo_len " + new FileInfo("logo.png").Length + "\n#define logo_width 5\n#define logo_height 3\n", Header);
            Assert.Contains("extern const uint8_t logo[];\n", Header);
            Assert.Contains("const uint8_t logo[] = {\n", Read("gen/logo_data.c"));
            Assert.False(File.Exists("logo.c"));
        }

        [Fact]
        public void Bin2hInstanceGuardsInlineDataAndWritesNoCFile() {
            File.WriteAllBytes("data.bin", new byte[] { 1, 20, 255 });

            Run("-process", "bin2h", "-instance", "-in", "data.bin", "-out", "data.h");

            // -instance puts the array in the header behind an #ifdef on data_bin_instance, with
            // an extern declaration in the #else branch.
            Assert.Contains("#define data_bin_len 3\n\n#ifdef data_bin_instance\nconst uint8_t data_bin[] = {\n"
                + "     1,  20, 255\n};\n#else\nextern const uint8_t data_bin[];\n#endif\n", Read("data.h"));
            Assert.False(File.Exists("data.c"));
        }

        [Fact]
        public void PngbppPacksIndicesInFirstSeenOrder() {
            SaveStripe("stripe.png");

            Run("-process", "pngbpp", "-in", "stripe.png", "-out", "stripe8.bin");
            Run("-process", "pngbpp", "-in", "stripe.png", "-out", "stripe2.bin", "-bpp", "2");
            Run("-process", "pngbpp", "-in", "stripe.png", "-out", "stripe4.bin", "-bpp", "4", "-swap");

            // At the default depth each pixel is one byte holding its colour's index in order of
            // first appearance: red 0, green 1, blue 2, white 3.
            Assert.Equal(new byte[] { 0, 1, 2, 3, 0, 1, 2, 3 }, File.ReadAllBytes("stripe8.bin"));
            // At 2 bpp four pixels fill a byte from the high bits down: 00 01 10 11 is 0x1B.
            Assert.Equal(new byte[] { 0x1B, 0x1B }, File.ReadAllBytes("stripe2.bin"));
            // At 4 bpp -swap puts the first pixel in the low nibble: pixels 0 and 1 give 0x10,
            // pixels 2 and 3 give 0x32.
            Assert.Equal(new byte[] { 0x10, 0x32, 0x10, 0x32 }, File.ReadAllBytes("stripe4.bin"));

            // 7 pixels: the last byte is written part full, high bits first.
            SaveImage("odd.png", 7, 1, (x, y) => Colours[x % 4]);
            Run("-process", "pngbpp", "-in", "odd.png", "-out", "odd2.bin", "-bpp", "2");
            Run("-process", "pngbpp", "-in", "odd.png", "-out", "odd4.bin", "-bpp", "4", "-swap");
            // The second byte holds indices 0, 1, 2 in its top six bits: 00 01 10 00 is 0x18.
            Assert.Equal(new byte[] { 0x1B, 0x18 }, File.ReadAllBytes("odd2.bin"));
            // With -swap the lone seventh pixel, index 2, lands in the low nibble, giving 0x02.
            Assert.Equal(new byte[] { 0x10, 0x32, 0x10, 0x02 }, File.ReadAllBytes("odd4.bin"));
        }

        [Fact]
        public void PngbppPaletteFixesTheFirstIndices() {
            SaveStripe("stripe.png");
            // The GIMP file has a name line, a "#" comment line, and triples split by mixed tabs
            // and spaces with a trailing colour name; the JASC file has a version line and a count
            // before its triples.
            File.WriteAllText("fixed.gpl", "GIMP Palette\nName: fixed colours\n#\n250\t250  250\tWhite\n 10  10 200\tBlue\n");
            File.WriteAllText("fixed.psppalette", "JASC-PAL\n0100\n2\n250 250 250\n10 10 200\n");

            Run("-process", "pngbpp", "-in", "stripe.png", "-out", "gpl.bin", "-palette", "fixed.gpl");
            Run("-process", "pngbpp", "-in", "stripe.png", "-out", "psp.bin", "-palette", "fixed.psppalette");

            // Palette entries take indices 0 (white) and 1 (blue); the colours left over follow by
            // first appearance, red 2 and green 3, so the stripe reads 2, 3, 1, 0.
            byte[] Expected = { 2, 3, 1, 0, 2, 3, 1, 0 };
            Assert.Equal(Expected, File.ReadAllBytes("gpl.bin"));
            Assert.Equal(Expected, File.ReadAllBytes("psp.bin"));
        }

        [Fact]
        public void PngbppRejectsBadDepthAndPalettesBeforeWriting() {
            SaveStripe("stripe.png");
            // The .act file is rejected by its extension alone, so its content does not matter.
            File.WriteAllText("colours.act", "");
            // The extension selects the PSP reader, which then rejects the file because its first
            // line is not JASC-PAL.
            File.WriteAllText("plain.psppalette", "GIMP Palette\n0100\n1\n1 2 3\n");

            Exception Depth = Assert.ThrowsAny<Exception>(() => Run("-process", "pngbpp", "-in", "stripe.png", "-out", "a.bin", "-bpp", "3"));
            Exception Extension = Assert.ThrowsAny<Exception>(() => Run("-process", "pngbpp", "-in", "stripe.png", "-out", "b.bin", "-palette", "colours.act"));
            Exception Header = Assert.ThrowsAny<Exception>(() => Run("-process", "pngbpp", "-in", "stripe.png", "-out", "c.bin", "-palette", "plain.psppalette"));

            Assert.Equal("Invalid Bits Per Pixel Depth", Depth.Message);
            Assert.Equal("Unknown palette format: .act", Extension.Message);
            Assert.Equal("Unsupported PSP Palette Format", Header.Message);
            // None of the three output files exist, so each check fails before anything is
            // written.
            Assert.False(File.Exists("a.bin") || File.Exists("b.bin") || File.Exists("c.bin"));
        }

        [Fact]
        public void PngtileStacksTilesSpriteBySprite() {
            // Red is x*15 and green is y*30, so every pixel is unique and shows where it came from
            // in the sheet.
            SaveImage("sheet.png", 16, 8, (x, y) => Color.FromArgb(x * 15, y * 30, 90));

            // 4x4 tiles in 2x2-tile sprites make 8x8 sprites, so the 16x8 sheet holds two, and the
            // output is one tile wide with eight tiles stacked: 4x32.
            Run("-process", "pngtile", "-in", "sheet.png", "-out", "strip.png", "-tile", "4", "4", "-sprite", "2", "2");

            // Two 2x2-tile sprites: the left one's tiles, then the right one's, each left to right
            // then top to bottom. Entries are tile origins in the sheet.
            int[,] Order = { { 0, 0 }, { 4, 0 }, { 0, 4 }, { 4, 4 }, { 8, 0 }, { 12, 0 }, { 8, 4 }, { 12, 4 } };
            using (Bitmap Strip = new Bitmap("strip.png")) {
                Assert.Equal(new Size(4, 32), Strip.Size);
                for (int t = 0; t < 8; t++) {
                    for (int y = 0; y < 4; y++) {
                        for (int x = 0; x < 4; x++) {
                            // For example, t = 4 is the right sprite's first tile at (8, 0), so
                            // its pixel (1, 2) should be red 135, green 60.
                            Color Expected = Color.FromArgb((Order[t, 0] + x) * 15, (Order[t, 1] + y) * 30, 90);
                            // Only the packed ARGB values are compared, not the Color structs
                            // themselves.
                            Assert.Equal(Expected.ToArgb(), Strip.GetPixel(x, t * 4 + y).ToArgb());
                        }
                    }
                }
            }
        }

        [Fact]
        public void Tmx2hWritesEachLayerAsArrays() {
            // Layer names are lower-cased with spaces turned into underscores after the prefix
            // level_tmx, and the properties block leaves the arrays as they are.
            File.WriteAllText("level.tmx", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n"
                + "<map version=\"1.10\" orientation=\"orthogonal\" width=\"3\" height=\"2\" tilewidth=\"8\" tileheight=\"8\">\n"
                + " <tileset firstgid=\"1\" source=\"tiles.tsx\"/>\n"
                + " <layer id=\"1\" name=\"Back Ground\" width=\"3\" height=\"2\">\n  <data encoding=\"csv\">\n1,2,3,\n0,5,300\n</data>\n </layer>\n"
                + " <layer id=\"2\" name=\"top\" width=\"3\" height=\"2\">\n  <properties>\n   <property name=\"solid\" value=\"1\"/>\n  </properties>\n"
                + "  <data encoding=\"csv\">\n0,0,3,\n2147483652,0,0\n</data>\n </layer>\n"
                + "</map>\n");

            Run("-process", "tmx2h", "-in", "level.tmx", "-out", "level.h");

            string Header = Read("level.h");
            Assert.Contains("extern const uint8_t level_tmx_back_ground_width;\n"
                + "extern const uint8_t level_tmx_back_ground_height;\n"
                + "extern const uint16_t level_tmx_back_ground_data[];\n", Header);
            Assert.Contains("extern const uint16_t level_tmx_top_data[];\n", Header);
            // Each tile value shown is one less than its CSV id, with 0 staying 0: 300 gives
            // 0x012B. 2147483652 has its top bit set over 4 and gives 0x0003.
            Assert.Equal("\n#include \"level.h\"\n\n"
                + "const uint8_t level_tmx_back_ground_width = 3;\n"
                + "const uint8_t level_tmx_back_ground_height = 2;\n"
                + "const uint16_t level_tmx_back_ground_data[] = {\n 0x0000, 0x0001, 0x0002,\n 0x0000, 0x0004, 0x012B,\n};\n\n"
                + "const uint8_t level_tmx_top_width = 3;\n"
                + "const uint8_t level_tmx_top_height = 2;\n"
                + "const uint16_t level_tmx_top_data[] = {\n 0x0000, 0x0000, 0x0002,\n 0x0003, 0x0000, 0x0000,\n};\n\n", Read("level.c"));
        }
    }
}
