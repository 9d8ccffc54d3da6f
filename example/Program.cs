/*
 * Opens a TigerLookup on the database folder in args[0] and looks up every later argument in turn.
 * For each one it prints "not found" when the list is empty, or one line per record with its
 * level, plus4 padded to four digits, tract, block, side, metro codes and coordinates. An
 * exception from one lookup is printed with its argument, and the loop goes on.
 */
using System;

namespace CSTiger.Example
{
    /// <summary>
    /// Looks up each ZIP+4 text given after the database folder and prints what comes back.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            TigerLookup tiger = new TigerLookup(args[0]);

            for (int i = 1; i < args.Length; i++)
            {
                try
                {
                    var recs = tiger.Lookup(args[i]);
                    if (recs.Count == 0)
                        Console.WriteLine(args[i] + ": not found");

                    foreach (TigerRec_t r in recs)
                        Console.WriteLine($"{args[i]}: {r.level} plus4={r.plus4:D4} tract={r.tract} block={r.block} " +
                            $"side={(char)r.side} pmsa={r.pmsa} cmsa={r.cmsa} {r.latitude} {r.longitude} " +
                            $"from=({r.latFrom},{r.lonFrom}) to=({r.latTo},{r.lonTo})");
                }
                catch (Exception e)
                {
                    Console.WriteLine(args[i] + ": error: " + e.Message);
                }
            }
        }
    }
}
