/*
 * Entry point. It parses the command line case-insensitively, picks an IProcess by its Name
 * through reflection, and runs that process with the input path, the output path and every
 * argument it didn't recognise. When no process was chosen, or -help was given, it first prints
 * usage and the name of each process it finds. -help with a process prints that process's help
 * instead of running it.
 */
namespace embedconv {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    internal class Program {
        private static void Main(string[] args) {
            string Input = string.Empty;
            string Output = string.Empty;

            List<string> Arguments = new List<string>();

            IProcess Process = null;

            bool Wait = false;
            bool Help = false;

            // -in and -out skip their value with i++. -process doesn't, so the process name also
            // reaches Arguments through the default case.
            for (int i = 0; i < args.Count(); i++) {
                switch (args[i].ToLower()) {
                    case "-in":
                        Input = args[i + 1];
                        i++;
                        break;

                    case "-out":
                        Output = args[i + 1];
                        i++;
                        break;

                    case "-process":
                        // Every type in the assembly whose interfaces include IProcess by full
                        // name is instantiated and its Name compared ignoring case. If several
                        // types match, the last one wins.
                        Type[] self = System.Reflection.Assembly.GetExecutingAssembly().GetTypes();

                        for (int j = 0; j < self.Length; j++) {
                            Type t = self[j];
                            if (t.GetInterfaces().Where(f => f.FullName == "embedconv.IProcess").Count() > 0) {
                                IProcess proc = (IProcess)System.Reflection.Assembly.GetExecutingAssembly().CreateInstance(t.FullName);
                                if (args[i + 1].ToUpper() == proc.Name.ToUpper()) {
                                    Process = proc;
                                }
                            }
                        }
                        break;

                    case "-wait":
                        Wait = true;
                        break;

                    case "-help":
                        Help = true;
                        break;

                    default:
                        // Process options and their values pass through in their original order,
                        // so a process can read each value at the index after its option.
                        Arguments.Add(args[i]);
                        break;
                }
            }

            Console.WriteLine("Embedded Converter");
            Console.WriteLine("");
            if (Process == null || Help) {
                Console.WriteLine(" embedconv [process options] -process <name> -in <file> -out <file> [-wait]");
                Console.WriteLine("");
                Console.WriteLine("Processes:");
                Type[] self = System.Reflection.Assembly.GetExecutingAssembly().GetTypes();
                foreach (Type t in self) {
                    if (t.GetInterfaces().Where(f => f.FullName == "embedconv.IProcess").Count() > 0) {
                        IProcess proc = (IProcess)System.Reflection.Assembly.GetExecutingAssembly().CreateInstance(t.FullName);
                        Console.WriteLine("  " + proc.Name);
                    }
                }
                Console.WriteLine("");
            }
            if (Process != null) {
                Console.WriteLine("Process     : " + Process.Name);
                if (Help) {
                    Console.WriteLine("");
                    Console.WriteLine(Process.Help());
                }
                else {
                    Console.WriteLine("Source      : " + Input);
                    Console.WriteLine("Destination : " + Output);
                    // Input or Output is passed as an empty string when -in or -out was missing.
                    Process.Process(Input, Output, Arguments);
                }
            }

            if (Wait) {
                // -wait holds the console open for one key press, after help output too.
                Console.ReadKey();
            }
        }
    }
}
