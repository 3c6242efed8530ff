/*
 * Contract for converters that Program finds by reflection, picks by Name, then runs.
 */
namespace embedconv {
    using System.Collections.Generic;

    //Interface for processes
    internal interface IProcess {

        string Name { get; set; }

        void Process(string input, string output, List<string> arguments);

        string Help();
    }
}
