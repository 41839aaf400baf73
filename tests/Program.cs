using System;

// the programs the tests start share one user folder and its logs
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Synopsis.Tests
{
    /// <summary>
    /// A second process for the tests: takes the named Semaphore, says so, and holds it until its
    /// input ends.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var s = new Synopsis.Globals.Semaphore(args[0]);
            s.take(1000);
            Console.WriteLine("taken");
            Console.In.ReadLine();
            s.release();
        }
    }
}
