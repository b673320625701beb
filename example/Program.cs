// The start: runs a whiteboard session in the working directory (the game folder) from a command
// file, or from standard input. "--no-shower" leaves the vanilla shower out of the game's content.
using System;
using System.IO;
using System.Linq;
using Example;

var runner = new CommandRunner(withShower: !args.Contains("--no-shower"));
string file = args.FirstOrDefault(a => !a.StartsWith("--"));
using var input = file == null ? Console.In : new StreamReader(file);
runner.RunAll(input);
