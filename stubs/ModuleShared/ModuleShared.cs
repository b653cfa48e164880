// Stand-in for ModuleShared, the shared library of the panel program that loads this plug-in.
// No registry serves it; this holds only the members that RCONPlugin calls.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ModuleShared
{
    public class Logger
    {
        public void Debug(string message) => Write("DEBUG", message);

        public void Info(string message) => Write("INFO", message);

        public void Error(string message) => Write("ERROR", message);

        public void WriteExceptionDebug(Exception exception) => Write("DEBUG", exception.ToString());

        private static void Write(string level, string message)
        {
            Console.Error.WriteLine($"[{level}] {message}");
        }
    }

    public static class Utilities
    {
        public static Logger DefaultLogger { get; } = new Logger();
    }

    public static class Extensions
    {
        public static void InvokeSafe<T>(this EventHandler<T> handler, object sender, T args)
        {
            foreach (EventHandler<T> subscriber in handler.GetInvocationList())
            {
                try
                {
                    subscriber(sender, args);
                }
                catch (Exception e)
                {
                    Utilities.DefaultLogger.WriteExceptionDebug(e);
                }
            }
        }

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (T item in items)
            {
                action(item);
            }
        }

        public static void UnwrapTask(this Task task)
        {
            task.GetAwaiter().GetResult();
        }
    }
}
