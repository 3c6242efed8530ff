/*
 * Cuts an image into fixed-size tiles and stacks them into a PNG strip one tile wide. The source
 * is walked in blocks of Sprite tiles, left to right and then top to bottom, and each block's
 * tiles are taken row by row. A multi-tile sprite's tiles therefore end up consecutive. Tiles are
 * copied into separate bitmaps first and then drawn into the output, tile t starting at row t *
 * Tile.Height.
 */
namespace embedconv.Processes {
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Text;

    class pngtile : IProcess {

        public void Process(string input, string output, List<string> arguments) {
            Bitmap source = new Bitmap(input);

            Size Tile = new Size(8, 8);
            Size Sprite = new Size(1, 1);

            List<Bitmap> tiles = new List<Bitmap>();

            for (int i = 0; i < arguments.Count(); i++) {
                switch (arguments[i].ToLower()) {
                    case "-tile":
                        // -tile and -sprite each read the two following arguments as width and
                        // height.
                        Tile = new Size(int.Parse(arguments[i + 1]), int.Parse(arguments[i + 2]));
                        break;

                    case "-sprite":
                        Sprite = new Size(int.Parse(arguments[i + 1]), int.Parse(arguments[i + 2]));
                        break;
                }
            }

            int x = 0, y = 0;
            // Only whole blocks are taken, and any narrower strip at the right or bottom is
            // dropped. With 8x8 tiles and a 1x1 sprite, a 20-pixel-wide image gives x = 0 and 8,
            // because 16 exceeds 20 - 8 = 12. The last 4 columns are left out.
            while (y <= source.Height - (Tile.Height * Sprite.Height)) {
                while (x <= source.Width - Tile.Width * Sprite.Width) {
                    for (int tly = 0; tly < Sprite.Height; tly++) {
                        for (int tlx = 0; tlx < Sprite.Width; tlx++) {
                            // The 32bpp ARGB format keeps each pixel's alpha through the copy.
                            Bitmap t = new Bitmap(Tile.Width, Tile.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                            for (int ty = 0; ty < Tile.Height; ty++) {
                                for (int tx = 0; tx < Tile.Width; tx++) {
                                    Color c = source.GetPixel(x + (tlx * Tile.Width) + tx, y + (tly * Tile.Height) + ty);
                                    t.SetPixel(tx, ty, c);
                                }
                            }
                            tiles.Add(t);
                        }
                    }
                    x += Tile.Width * Sprite.Width;
                }
                x = 0;
                y += Tile.Height * Sprite.Height;
            }
            source.Dispose();

            // When no block fits, the list is empty and the height is 0, which the Bitmap
            // constructor rejects with an exception.
            Bitmap dest = new Bitmap(Tile.Width, tiles.Count * Tile.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            for (int t = 0; t < tiles.Count; t++) {
                for (int py = 0; py < Tile.Height; py++) {
                    for (int px = 0; px < Tile.Width; px++) {
                        dest.SetPixel(px, (t * Tile.Height) + py, tiles[t].GetPixel(px, py));
                    }
                }
                // Each tile bitmap is disposed as soon as it has been copied into the strip.
                tiles[t].Dispose();
            }

            dest.Save(output, System.Drawing.Imaging.ImageFormat.Png);
            dest.Dispose();
        }

        public string Help() {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Options:");
            sb.AppendLine();

            sb.AppendLine("  -tile <width> <height>");
            sb.AppendLine("        Tile Width and Height. Default 8x8");
            sb.AppendLine();

            sb.AppendLine("  -sprite <width> <height>");
            sb.AppendLine("        Sprite Width and Height. Default 1x1");
            sb.AppendLine();

            sb.AppendLine("Image will be broken down into 'tile' size blocks; and will be ordered left to right, top to bottom");
            sb.AppendLine("Sprite width and height is in number of tiles, and will change the ordering from image to be on a per-sprite range");
            sb.AppendLine("before moving to the next sprite");

            return sb.ToString();
        }

        public string Name { get; set; } = "pngtile";

    }
}
