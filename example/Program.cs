// The COM caller's part: calls the IcPodepisPDF method named by the first argument
// with the remaining arguments in order, and prints the string that comes back.
using System;
using System.Linq;
using MelraTra;

IcPodepisPDF podpis = new cPodepisPDF();
object vysledek = typeof(IcPodepisPDF).GetMethod(args[0]).Invoke(podpis, args.Skip(1).ToArray<object>());
Console.WriteLine(vysledek);
