// The host's part, in place of the document-management client that loads the library as a COM
// object: Example.exe METHOD ARG... creates SharedLocations, calls the ISharedLocations method
// named METHOD with the arguments converted to its parameters (string; bool; IntPtr as a number;
// out parameters are left out), and prints each out value and the return value.
using System;
using System.Linq;
using CyviRel.SharedLocations;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var method = typeof(ISharedLocations).GetMethod(args[0]);
            var parameters = method.GetParameters();
            var given = args.Skip(1).GetEnumerator();
            var values = parameters.Select(p =>
                p.IsOut ? null :
                !given.MoveNext() ? throw new ArgumentException("Missing " + p.Name) :
                p.ParameterType == typeof(bool) ? bool.Parse(given.Current) :
                p.ParameterType == typeof(IntPtr) ? new IntPtr(long.Parse(given.Current)) :
                (object)given.Current).ToArray();
            var result = method.Invoke(new SharedLocations(), values);
            foreach (var p in parameters.Where(p => p.IsOut))
            {
                Console.WriteLine(p.Name + " = " + values[p.Position]);
            }
            if (method.ReturnType != typeof(void))
            {
                Console.WriteLine("return = " + result);
            }
        }
    }
}
