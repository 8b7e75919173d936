/*
 * FileNotFoundException subtype with a fixed message, so catches of that type also take it.
 */
using System.IO;

namespace SybeZo.DeskLink.Exceptions
{
    class ExecutableException : FileNotFoundException
    {
        public ExecutableException() : base("The executable was not found or is not a valid .exe path")
        {
        }
    }
}
