/*
 * Provides a WriteLine that takes any object and discards it.
 */
namespace Calritia.RSS
{
    internal class Debugger
    {
        public static void WriteLine(object s)
        {
        }

    }

}
