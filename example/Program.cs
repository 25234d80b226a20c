/*
 * Boots the example content from command-line options and prints its state. It then reads standard
 * input line by line: each line sets axis values and presses keys, steps the host that many
 * frames, sets those axes back to zero and prints the state again.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Gashappon.Example
{
    /// <summary>
    /// The start: dotnet run --project example -- --level ID --character ID [--in-level],
    /// then typed lines FRAMES [AXIS=VALUE ...] [KEY], each answered with one state line
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // A missing option, or one given last with no value after it, becomes an empty string.
            string Option(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? "";
            ExampleContent.Start(Option("--level"), Option("--character"), args.Contains("--in-level"));
            Console.WriteLine(ExampleContent.Describe());

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || !int.TryParse(words[0], out var frames))
                {
                    Console.WriteLine("usage: FRAMES [AXIS=VALUE ...] [KEY]");
                    continue;
                }
                // A word containing = is an axis; if float.Parse can't read the value, it throws
                // and the program ends.
                var axes = words.Skip(1).Where(w => w.Contains('=')).Select(w => w.Split('=')).ToList();
                axes.ForEach(a => Input.SetAxis(a[0], float.Parse(a[1])));
                foreach (var key in words.Skip(1).Where(w => !w.Contains('=')))
                    Input.PressKey(Enum.Parse<KeyCode>(key));
                for (var i = 0; i < frames; i++)
                    Host.Frame();
                axes.ForEach(a => Input.SetAxis(a[0], 0f));
                Console.WriteLine(ExampleContent.Describe());
            }
        }
    }
}
