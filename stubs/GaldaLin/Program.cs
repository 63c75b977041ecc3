// Stand-in for the GaldaLin client, which these machines lack: it names its folder,
// its arguments and its process id, then runs until it is ended, as the client does.
using System;
using System.Diagnostics;
using System.Threading;

internal static class Program {
    private static void Main(string[] args) {
        Console.WriteLine("GaldaLin " + AppDomain.CurrentDomain.BaseDirectory + " [" +
            string.Join(" ", args) + "] " + Process.GetCurrentProcess().Id);
        Thread.Sleep(Timeout.Infinite);
    }
}
