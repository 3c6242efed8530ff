/*
 * Turns an image into a raw file of packed palette indices. Each pixel's colour is looked up in a
 * palette that may be preloaded from a PSP or GIMP palette file. Its index is stored at 2, 4 or 8
 * bits per pixel, row by row from the top-left. A colour missing from the palette is appended when
 * first met, so without -palette the indices follow first-appearance order. Process reads the
 * options, ProcessImage packs the indices into a MemoryStream, and the bytes are written to the
 * output at the end.
 */
namespace embedconv.Processes {
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using System.Text;

    internal class pngbpp : IProcess {
        public void Process(string input, string output, List<string> arguments) {
            Bitmap img = new System.Drawing.Bitmap(input);

            // The default is 8 bits per pixel, one byte for each pixel.
            int BPP = 8;
            bool SwapNybbles = false;

            MemoryStream ms = new MemoryStream();
            List<Color> Palette = new List<Color>();

            for (int i = 0; i < arguments.Count(); i++) {
                switch (arguments[i].ToLower()) {
                    case "-bpp":
                        // Only 2, 4 and 8 are accepted. Any other depth throws, and int.Parse
                        // throws on a non-numeric value.
                        BPP = int.Parse(arguments[i + 1]);
                        switch (BPP) {
                            case 2: break;
                            case 4: break;
                            case 8: break;
                            default:
                                throw new Exception("Invalid Bits Per Pixel Depth");
                        }
                        break;

                    case "-palette":
                        // Palette entries load in file order, so a colour's index is its position
                        // in the file. A second -palette appends after the first.
                        this.ParsePaletteFile(ref Palette, arguments[i + 1]);
                        break;

                    case "-swap":
                        SwapNybbles = true;
                        break;
                }
            }

            // The whole image is converted as one region starting at (0,0).
            ProcessImage(BPP, ref ms, ref Palette, img, new Point(0, 0), new Size(img.Width, img.Height), SwapNybbles);
            img.Dispose();

            File.WriteAllBytes(output, ms.ToArray());
        }

        public string Help() {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Options:");
            sb.AppendLine();

            sb.AppendLine("  -bpp <bits>");
            sb.AppendLine("        Number of bits per pixel. Supported values are 2, 4, and 8");
            sb.AppendLine();

            sb.AppendLine("  -palette <palette file>");
            sb.AppendLine("        Match colours to the palette to calculate indicies");
            sb.AppendLine();

            sb.AppendLine("  -swap");
            sb.AppendLine("        Swap nybbles in 4bpp mode");

            return sb.ToString();
        }

        /// <summary>
        /// Start and Dimensions select a rectangle. byt and shift carry across row ends, so rows
        /// are packed without padding. For example, a 3-pixel-wide row at 2bpp leaves 6 bits, and
        /// the next row's first pixel completes that byte.
        /// </summary>
        private static void ProcessImage(int BPP, ref MemoryStream Output, ref List<Color> Palette, Bitmap Source, Point Start, Size Dimensions, bool SwapNybbles) {
            byte byt = 0;
            // shift is the bit position for the next pixel, counting down from the high end: 6, 4,
            // 2, 0 at 2bpp and 4, 0 at 4bpp. The first pixel therefore lands in the top bits.
            int shift = 0;
            if (BPP == 2) {
                shift = 6;
            }
            if (BPP == 4) {
                shift = 4;
            }
            for (int y = Start.Y; y < Start.Y + Dimensions.Height; y++) {
                for (int x = Start.X; x < Start.X + Dimensions.Width; x++) {
                    Color clr = Source.GetPixel(x, y);
                    // Colours are compared by ARGB value, alpha included. Palette-file entries are
                    // opaque, so a translucent pixel never matches one and is appended as a new
                    // colour.
                    if (Palette.Where(c => c.ToArgb() == clr.ToArgb()).Count() == 0) {
                        Palette.Add(clr);
                    }
                    // The byte cast keeps the low 8 bits and the masks below keep the low 2 or 4,
                    // so an index beyond the depth wraps. Index 5 at 2bpp is stored as 1.
                    byte clridx = (byte)Palette.IndexOf(clr);
                    bool LastPixel = y == Start.Y + Dimensions.Height - 1 && x == Start.X + Dimensions.Width - 1;

                    switch (BPP) {
                        case 2:
                            // Indices 1, 2, 3, 0 pack as 64 | 32 | 12 | 0, which is 0x6C.
                            byt |= (byte)((clridx & 3) << shift);
                            shift -= 2;
                            // The byte is flushed once full, or after the last pixel, so a
                            // trailing partial byte keeps its pixels in the high bits.
                            if (shift < 0 || LastPixel) {
                                Output.WriteByte(byt);
                                byt = 0;
                                shift = 6;
                            }
                            break;

                        case 4:
                            byt |= (byte)((clridx & 15) << shift);
                            shift -= 4;
                            if (shift < 0 || LastPixel) {
                                // -swap moves the first pixel into the low nybble. Indices 1 then
                                // 2 give 0x12 normally and 0x21 when swapped. The option has no
                                // effect at 2 or 8 bpp.
                                if (SwapNybbles) {
                                    byt = (byte)(((byt & 15) << 4) | ((byt & 240) >> 4));
                                }
                                Output.WriteByte(byt);
                                byt = 0;
                                shift = 4;
                            }
                            break;

                        case 8:
                            // At 8bpp each index is written as a whole byte, with no packing
                            // state.
                            Output.WriteByte(clridx);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// The parser is chosen from the file extension, not from the file's contents.
        /// </summary>
        private void ParsePaletteFile(ref List<Color> Palette, string Filename) {
            FileInfo fiPal = new FileInfo(Filename);
            switch (fiPal.Extension.ToLower()) {
                case ".psppalette":
                    string[] pspdata = File.ReadAllLines(Filename);
                    // A JASC palette must start with the lines "JASC-PAL" and "0100", then a
                    // count, then that many lines of space-separated red, green and blue values.
                    // Lines past the count are ignored.
                    if (pspdata[0] != "JASC-PAL" || pspdata[1] != "0100") {
                        throw new Exception("Unsupported PSP Palette Format");
                    }
                    int pspcount = int.Parse(pspdata[2]);
                    for (int i = 3; i < 3 + pspcount; i++) {
                        string[] val = pspdata[i].Split(' ');
                        // Color.FromArgb throws for a channel outside 0 to 255. Entries are
                        // opaque.
                        Palette.Add(Color.FromArgb(int.Parse(val[0]), int.Parse(val[1]), int.Parse(val[2])));
                    }
                    break;

                case ".gpl":
                    string[] gpldata = File.ReadAllLines(Filename);
                    // Only the first line is checked. Header lines such as "Columns: 16" split
                    // into two fields and are skipped by the three-field test below.
                    if (gpldata[0] != "GIMP Palette") {
                        throw new Exception("Unsupported GIMP Palette Format");
                    }
                    for (int i = 1; i < gpldata.Count(); i++) {
                        // Tabs and runs of spaces collapse to single spaces, so that Split yields
                        // the three channels first. "#" comment lines and lines with fewer than
                        // three fields are skipped, as is the "Name:" header line, whose name may
                        // hold spaces. Any trailing colour name is ignored.
                        gpldata[i] = gpldata[i].Replace("\t", " ").Trim();
                        while (gpldata[i].Contains("  ")) {
                            gpldata[i] = gpldata[i].Replace("  ", " ");
                        }
                        if (!gpldata[i].StartsWith("#") && !gpldata[i].StartsWith("Name:")) {
                            string[] val = gpldata[i].Split(' ');
                            if (val.Count() >= 3) {
                                Palette.Add(Color.FromArgb(int.Parse(val[0]), int.Parse(val[1]), int.Parse(val[2])));
                            }
                        }
                    }
                    break;

                default:
                    // Any other extension stops the conversion with an exception.
                    throw new Exception("Unknown palette format: " + fiPal.Extension.ToLower());
            }
        }

        public string Name { get; set; } = "pngbpp";
    }
}
