/*
 * Contract for parsing command-line arguments and running the chosen verb.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace EvroBex.CLI;

public interface IArgumentsParsingService
{
    Task ParseAndRun(IEnumerable<string> args);
}
