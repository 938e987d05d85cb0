// Stand-in for the Spare desktop client, which isn't here: a process named "Spare" that idles until ended.
using System.Threading;

namespace Spare
{
    static class Program
    {
        static void Main()
        {
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
