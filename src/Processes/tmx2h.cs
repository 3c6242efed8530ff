/*
 * Converts a Tiled TMX map into a C header and a source file. For each layer element of the map,
 * the header gets extern declarations of the layer's width, height and a uint16_t tile array, and
 * the .c file defines them from the layer's CSV data. Both texts are built side by side and
 * written at the end. Tile values are stored zero-based, with flags cleared.
 */
namespace embedconv.Processes {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Xml;

    internal class tmx2h : IProcess {
        public void Process(string input, string output, List<string> arguments) {
            FileInfo Source = new FileInfo(input);
            FileInfo Destination = new FileInfo(output);
            // By default the .c path is the header's file name with a .c extension, resolved
            // against the current directory.
            FileInfo CFile = new FileInfo(Destination.Name.Substring(0, Destination.Name.Length - Destination.Extension.Length) + ".c");

            string Name = Regex.Replace(Source.Name.ToLower(), "[^a-z0-9_]", "_");
            if (char.IsDigit(Name[0])) {
                Name = "_" + Name;
            }

            StringBuilder dest = new StringBuilder();
            StringBuilder source = new StringBuilder();

            // Options match case-insensitively, and each value comes from the following argument.
            // -cfile replaces the default .c path.
            for (int i = 0; i < arguments.Count(); i++) {
                switch (arguments[i].ToLower()) {
                    case "-name":
                        Name = arguments[i + 1].ToLower();
                        break;

                    case "-cfile":
                        CFile = new FileInfo(arguments[i + 1]);
                        break;
                }
            }

            XmlDocument xdoc = new XmlDocument();
            xdoc.Load(Source.FullName);

            dest.AppendLine();
            dest.AppendLine("#pragma once");
            dest.AppendLine();
            dest.AppendLine("#include <stddef.h>");
            dest.AppendLine("#include <stdint.h>");
            dest.AppendLine();
            dest.AppendLine("#ifdef __cplusplus");
            dest.AppendLine("extern \"C\" {");
            dest.AppendLine("#endif");
            dest.AppendLine();

            source.AppendLine();
            source.AppendLine("#include \"" + Destination.Name + "\"");
            source.AppendLine();

            // The map element is taken as the document's last top-level node, which in a TMX file
            // comes after the XML declaration.
            XmlNode map = xdoc.LastChild;

            for (int j = 0; j < map.ChildNodes.Count; j++) {
                XmlNode node = map.ChildNodes[j];

                // Children other than layer, such as tilesets and object groups, are skipped.
                if (node.Name == "layer") {
                    // The layer name is lowercased and its spaces become underscores. Other
                    // characters pass through unchanged into the C symbol names.
                    string layername = node.Attributes["name"].Value.ToLower().Replace(" ", "_");
                    int layerwidth = int.Parse(node.Attributes["width"].Value);
                    int layerheight = int.Parse(node.Attributes["height"].Value);

                    // Width and height are declared as uint8_t, which holds 0 to 255.
                    dest.AppendLine("extern const uint8_t " + Name + "_" + layername + "_width;");
                    dest.AppendLine("extern const uint8_t " + Name + "_" + layername + "_height;");
                    dest.AppendLine("extern const uint16_t " + Name + "_" + layername + "_data[];");
                    dest.AppendLine();

                    source.AppendLine("const uint8_t " + Name + "_" + layername + "_width = " + layerwidth.ToString() + ";");
                    source.AppendLine("const uint8_t " + Name + "_" + layername + "_height = " + layerheight.ToString() + ";");
                    source.AppendLine("const uint16_t " + Name + "_" + layername + "_data[] = {");

                    // The "data" child must be CSV-encoded; a "properties" child may come before
                    // it. Line breaks are removed so that Split yields one value per tile.
                    string data = node["data"].InnerText.Replace("\n", "").Replace("\r", "");
                    string[] vals = data.Split(',');
                    // With width 2, the CSV "0,1,2,3" gives " 0x0000, 0x0000," on one line and "
                    // 0x0001, 0x0002," on the next. A line break follows every layerwidth values,
                    // and the trailing comma is valid in a C initializer.
                    for (int i = 0; i < vals.Length; i++) {
                        // The top four bits of a gid are Tiled's flip and rotation flags, and are
                        // cleared so that only the tile id is left.
                        int val = (int)(uint.Parse(vals[i]) & 0x0FFFFFFF);
                        // Gid 0 means an empty cell and gid 1 is the first tile, so both are
                        // stored as 0.
                        if (val > 0) {
                            val--;
                        }

                        // X4 pads each id to at least four hex digits.
                        source.AppendFormat(" 0x{0:X4},", val);
                        if (i % layerwidth == layerwidth - 1) {
                            source.AppendLine();
                        }
                    }

                    source.AppendLine("};");
                    source.AppendLine();
                }
            }

            dest.AppendLine();
            dest.AppendLine("#ifdef __cplusplus");
            dest.AppendLine("}");
            dest.AppendLine("#endif");

            File.WriteAllText(output, dest.ToString());
            // CFile is always set by this point, so the .c file is always written.
            if (CFile != null) {
                File.WriteAllText(CFile.FullName, source.ToString());
            }
        }

        public string Help() {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Options:");
            sb.AppendLine();

            sb.AppendLine("  -name <name>");
            sb.AppendLine("        Give the data a name not derrived from the filename");

            return sb.ToString();
        }

        public string Name { get; set; } = "tmx2h";
    }
}
