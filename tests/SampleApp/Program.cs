/*
 * Main prints Add(2, 3) and a greeting from Calculator, runs Excluded.Skip, then hands Echo(5) to
 * Check.
 */
using System;

namespace SampleApp
{
    public class Calculator
    {
        public int Add(int a, int b)
        {
            // Overflow wraps silently unless checked arithmetic is enabled; for example,
            // int.MaxValue + 1 gives int.MinValue.
            return a + b;
        }

        public string Greet(string name)
        {
            // A null name concatenates as empty, giving "Hello ".
            return "Hello " + name;
        }
    }

    public class Excluded
    {
        public void Skip()
        {
            Console.WriteLine("skipped");
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            Calculator calc = new Calculator();
            Console.WriteLine(calc.Add(2, 3));
            Console.WriteLine(calc.Greet("world"));
            new Excluded().Skip();
            Check(Echo(5));
        }

        // A generic parameter that takes a value type.
        public static T Echo<T>(T value)
        {
            return value;
        }

        // The early return branches to the method's one ret.
        public static void Check(int sum)
        {
            // Only zero or negative sums reach the print below, so Echo(5) prints nothing.
            if (sum > 0)
                return;
            Console.WriteLine(sum);
        }
    }
}
