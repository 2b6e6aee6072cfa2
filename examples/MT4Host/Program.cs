/*
 * Reads calls from standard input until it ends. For each line it finds the named public static
 * method of Functions by reflection, converts the remaining words into that method's parameters,
 * invokes it, and prints the name with the result. A StringBuilder parameter takes no word; it
 * gets a fresh buffer, and that buffer's text is printed instead of the return value.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace Renvotia.Feed.MT4.To.Dortanex.Library
{
    // Plays MT4's part: reads one call a line, "Name arg1 arg2 ...", and calls that function of the bridge.
    class Program
    {
        static void Main()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(' ');
                MethodInfo function = typeof(Functions).GetMethod(words[0], BindingFlags.Public | BindingFlags.Static);
                if (function == null)
                {
                    Console.WriteLine("{0}: no such function", words[0]);
                    continue;
                }

                ParameterInfo[] parameters = function.GetParameters();
                object[] arguments = new object[parameters.Length];
                StringBuilder buffer = null;
                int word = 1;
                try
                {
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        // A StringBuilder parameter consumes no word. If there are several, only
                        // the last buffer created is printed.
                        if (parameters[i].ParameterType == typeof(StringBuilder))
                            arguments[i] = buffer = new StringBuilder();
                        else
                            arguments[i] = Convert.ChangeType(words[word++], parameters[i].ParameterType, CultureInfo.InvariantCulture);
                    }
                }
                catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is OverflowException)
                {
                    word = -1;
                }
                // The arguments fit only when every word was used. For "AddInt 2 3", word ends at
                // 3, which equals words.Length. Too few words throw and set word to -1, and extra
                // words leave word short of the length.
                if (word != words.Length)
                {
                    Console.WriteLine("{0}: arguments don't fit {1}", words[0], function);
                    continue;
                }

                object result = function.Invoke(null, arguments);
                Console.WriteLine("{0}: {1}", words[0], buffer != null ? buffer.ToString() : result);
            }
        }
    }
}
