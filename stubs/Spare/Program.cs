// Stand-in for the Spare desktop client, which isn't here: a process named "Spare" that the
// overlay's host check finds. It does nothing and runs until it is ended.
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
