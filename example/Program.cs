// The start: does the host's part (see Scene) and runs the scenario file named on the command line.
using StegoExample;
using System;
using System.Globalization;
using System.IO;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <scenario file>");
    return 1;
}
CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
new Scene(Console.Out).Run(File.ReadAllLines(args[0]));
return 0;
