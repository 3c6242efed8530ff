/*
 * Converts any binary file into a C header that declares its bytes as a uint8_t array, with a
 * byte-count define and, for images, width and height defines. By default the array's values go
 * into a companion .c file that includes the header, and the header holds only an extern
 * declaration. With -instance the values are written into the header itself instead, and no .c
 * file is written. Options are read first. The header and source texts are then built in two
 * StringBuilders and written to disk at the end.
 */
namespace embedconv.Processes {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;

    class bin2h : IProcess {

        public void Process(string input, string output, List<string> arguments) {
            FileInfo Source = new FileInfo(input);
            FileInfo Destination = new FileInfo(output);
            // The default .c path keeps only the header's file name with its extension swapped, so
            // out/logo.h gives logo.c, resolved against the current directory rather than the
            // header's folder.
            FileInfo CFile = new FileInfo(Destination.Name.Substring(0, Destination.Name.Length - Destination.Extension.Length) + ".c");

            // The default symbol comes from the file name, with every character that a C
            // identifier can't hold replaced, and "_" before a leading digit. Example: Logo.PNG
            // gives logo_png, 8-bit font.bin gives _8_bit_font_bin.
            string Name = Regex.Replace(Source.Name.ToLower(), "[^a-z0-9_]", "_");
            if (char.IsDigit(Name[0])) {
                Name = "_" + Name;
            }

            StringBuilder dest = new StringBuilder();
            StringBuilder source = new StringBuilder();

            bool UseNameDefines = false;
            bool IsImage = false;

            // Options match case-insensitively, and each value is read from the following element.
            // The loop doesn't skip that value. The last of -cfile and -instance wins: -cfile
            // turns inline output back off, and -instance drops the .c file.
            for (int i = 0; i < arguments.Count(); i++) {
                switch (arguments[i].ToLower()) {
                    case "-name":
                        // A -name value is only lowercased, not run through the identifier
                        // replacement used for the derived name.
                        Name = arguments[i + 1].ToLower();
                        break;

                    case "-cfile":
                        CFile = new FileInfo(arguments[i + 1]);
                        UseNameDefines = false;
                        break;

                    case "-instance":
                        UseNameDefines = true;
                        CFile = null;
                        break;

                    case "-image":
                        IsImage = true;
                        break;
                }
            }

            byte[] data = File.ReadAllBytes(input);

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
            // The length define is the file's byte count. For a 1024-byte file named logo.png it
            // reads "#define logo_png_len 1024".
            dest.AppendLine("#define " + Name + "_len " + data.Length.ToString());
            if (IsImage) {
                // With -image the bytes are decoded by System.Drawing only to read the dimensions.
                // The Bitmap constructor throws if the data isn't a format it can decode.
                using (MemoryStream ms = new MemoryStream(data)) {
                    using (System.Drawing.Bitmap img = new System.Drawing.Bitmap(ms)) {
                        dest.AppendLine("#define " + Name + "_width " + img.Width.ToString());
                        dest.AppendLine("#define " + Name + "_height " + img.Height.ToString());
                    }
                }
            }
            dest.AppendLine();

            // With -instance the data is written inline, guarded by #ifdef <name>_instance.
            if (UseNameDefines) {
                dest.AppendLine("#ifdef " + Name + "_instance");
            }
            // CFile is null only with -instance, which takes the inline-array branch below.
            if (CFile != null) {
                // The array is defined in the .c file, which includes the header by its bare file
                // name, so both files are expected to sit together.
                dest.AppendLine("extern const uint8_t " + Name + "[];");

                source.AppendLine();
                source.AppendLine("#include \"" + Destination.Name + "\"");
                source.AppendLine();
                source.AppendLine("const uint8_t " + Name + "[] = {");
                // Values are decimal and padded to width 3, with 16 per line. Continuation lines
                // start with " , " so that the commas line up. Bytes 7 and 200 give "     7, 200".
                for (int i = 0; i < data.Length; i++) {
                    if (i == 0) {
                        source.Append("   ");
                    }
                    else if (i % 16 == 0) {
                        source.AppendLine();
                        source.Append(" , ");
                    }
                    else {
                        source.Append(", ");
                    }
                    string o = data[i].ToString();
                    while (o.Length < 3) {
                        o = " " + o;
                    }
                    source.Append(o);
                }
                source.AppendLine();
                source.AppendLine("};");
            }
            else {
                // The array uses the same 16-per-line layout, written straight into the header.
                dest.AppendLine("const uint8_t " + Name + "[] = {");
                for (int i = 0; i < data.Length; i++) {
                    if (i == 0) {
                        dest.Append("   ");
                    }
                    else if (i % 16 == 0) {
                        dest.AppendLine();
                        dest.Append(" , ");
                    }
                    else {
                        dest.Append(", ");
                    }
                    string o = data[i].ToString();
                    while (o.Length < 3) {
                        o = " " + o;
                    }
                    dest.Append(o);
                }
                dest.AppendLine();
                dest.AppendLine("};");
                // One source file can define <name>_instance before including the header to get
                // the array's definition, and every other includer gets only the extern
                // declaration.
                if (UseNameDefines) {
                    dest.AppendLine("#else");
                    dest.AppendLine("extern const uint8_t " + Name + "[];");
                    dest.AppendLine("#endif");
                }
            }
            dest.AppendLine();
            dest.AppendLine("#ifdef __cplusplus");
            dest.AppendLine("}");
            dest.AppendLine("#endif");

            File.WriteAllText(output, dest.ToString());
            // CFile is null only after -instance, so in every other case the .c file is written
            // next to the header text.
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
            sb.AppendLine();

            sb.AppendLine("  -instance");
            sb.AppendLine("        Use a define to indicate when to include the actual data");
            sb.AppendLine();

            sb.AppendLine("  -image");
            sb.AppendLine("        Indicates source is an image, so image dimensions are added to .h");

            return sb.ToString();
        }

        /// <summary>
        /// Program compares this name with the -process value, ignoring case.
        /// </summary>
        public string Name { get; set; } = "bin2h";
    }
}
