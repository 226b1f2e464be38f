// Stand-in for Windows' notepad.exe, which 004's monitor demo starts: a process that stays open until it is ended.
using System.Threading;

static class Program
{
    static void Main()
    {
        Thread.Sleep(Timeout.Infinite);
    }
}
