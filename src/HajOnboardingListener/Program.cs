/*
 * Redirects incoming HTTP requests to a host chosen at the console. Main prints a numbered menu
 * and waits up to ten seconds for a key. GetSelectedHostKey turns that key into a number from 0 to
 * 9, and GetHost turns the number into a base URL. Main then listens on the prefix read from
 * config.json and answers each request with a redirect to that base URL plus "/mi-callback" and
 * the request's query string. The loop runs until an exception ends it, after which the listener
 * is stopped.
 */
using System;
using System.Diagnostics;
using System.Net;
using Microsoft.Extensions.Configuration;
using System.IO;

namespace MyInfoListener
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Console.WriteLine();
            // The numbers in this menu must match the cases in GetSelectedHostKey and GetHost,
            // because nothing checks that they agree.
            Console.WriteLine("To redirect myinfo/singpass requests");
            Console.WriteLine("Press 1 for dev-portal.example");
            Console.WriteLine("Press 2 for staging.agency.example");
            Console.WriteLine("Press 3 for localhost:5000");
            Console.WriteLine("Press 4 for Release 2");
            Console.WriteLine("Press 5 for Prod");
            Console.WriteLine("Press 6 for Dotnet 6");
            Console.WriteLine("Press 7 for Pre-Prod");
            Console.WriteLine("Press 8 for devbox.example");
            Console.WriteLine("Press 9 for Enhancement");
            Console.WriteLine("Press any other key to redirect to portal.example (default)");

            var stopWatch = new Stopwatch();
            stopWatch.Start();

            Console.WriteLine();

            var timeLimit = TimeSpan.FromSeconds(10);

            // Spins without sleeping, and on each pass rewrites the countdown in place. After 3.4
            // s have passed, 6.6 s remain and the "ss" format prints "06 seconds left.".
            while (!Console.KeyAvailable && stopWatch.Elapsed < timeLimit)
            {
                Console.Write("\r" + $"{timeLimit.Subtract(stopWatch.Elapsed):ss} seconds left.");
            }

            ConsoleKey key;

            var selected = 0;

            if (Console.KeyAvailable)
            {
                // ReadKey echoes the key it reads. The leading "\r" on the next line returns to
                // the start of the line so the message overwrites the countdown.
                key = Console.ReadKey().Key;

                Console.WriteLine("\rYou pressed: {0}", key);
                // Keys outside 1 to 9 give 0, just as a timeout does, so both lead to the default
                // host.
                selected = GetSelectedHostKey(key);
            }
            else
            {
                Console.WriteLine("\rYou didn't press anything!");
            }
            Console.WriteLine();

            var host = GetHost(selected);

            Console.WriteLine();
            Console.WriteLine("redirecting to " + host);
            Console.WriteLine();

            if (!HttpListener.IsSupported)
            {
                Console.WriteLine("Windows XP SP2 or Server 2003 is required to use the HttpListener class.");
                return;
            }

            var listener = new HttpListener();

            try
            {
                // Because optional is false, a missing config.json throws here and the catch below
                // prints the error.
                IConfiguration config = new ConfigurationBuilder()
                    .SetBasePath(Directory.GetCurrentDirectory()) // Sets the base path to the current working directory
                    .AddJsonFile("config.json", optional: false)
                    .Build();

                // If ListenerPrefix is absent this value is null, and Prefixes.Add throws; the
                // catch reports that as well.
                var prefix = config.GetSection("ListenerPrefix").Get<string>();
                
                listener.Prefixes.Add(prefix);
                listener.Start();

                while (true)
                {
                    Console.WriteLine("Listening to : " + prefix);
                    // Note: The GetContext method blocks while waiting for a request.
                    HttpListenerContext? context = listener.GetContext();

                    HttpListenerRequest request = context.Request;
                    HttpListenerResponse response = context.Response;

                    String targetHost = host;
                    targetHost += "/mi-callback" + request.Url?.Query;

                    Console.WriteLine("Redirecting to : " + targetHost);
                    // Sets a 302 status and the Location header. Nothing is sent until Close is
                    // called.
                    response.Redirect(targetHost);

                    response.Close();
                    Console.WriteLine();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception: {0}", e);
                return;
            }
            finally
            {
                // Runs even after the return in the catch, so the listener is stopped on every
                // exit from the try.
                listener.Stop();
            }
        }

        /// <summary>
        /// Treats the top-row digit keys and the numpad digit keys as the same choice.
        /// </summary>
        private static int GetSelectedHostKey(ConsoleKey key)
        {
            switch (key)
            {
                case ConsoleKey.NumPad1: case ConsoleKey.D1:
                    return 1;
                case ConsoleKey.NumPad2: case ConsoleKey.D2:
                    return 2;
                case ConsoleKey.NumPad3: case ConsoleKey.D3:
                    return 3;
                case ConsoleKey.NumPad4: case ConsoleKey.D4:
                    return 4;
                case ConsoleKey.NumPad5: case ConsoleKey.D5:
                    return 5;
                case ConsoleKey.NumPad6: case ConsoleKey.D6:
                    return 6;
                case ConsoleKey.NumPad7: case ConsoleKey.D7:
                    return 7;
                case ConsoleKey.NumPad8: case ConsoleKey.D8:
                    return 8;
                case ConsoleKey.NumPad9: case ConsoleKey.D9:
                    return 9;
                default:
                    return 0;
            }
        }

        private static string GetHost(int selected)
        {
            switch (selected)
            {
                case 1:
                    return "https://dev-portal.example";
                case 2:
                    return "https://staging.agency.example";
                case 3:
                    return "http://localhost:5000";
                case 4:
                    return "https://portal.example/r2-public";
                case 5:
                    return "https://portal.example/prod-public";
                case 6:
                    return "https://portal.example/dotnet-6-public";
                case 7:
                    return "https://portal.example/pre-prod-public";
                case 8:
                    return "https://devbox.example";
                case 9:
                    return "https://portal.example/enhancement-public";
                // Covers 0 and any other number that is not listed, so every input gets a host.
                default:
                    return "https://portal.example/public";
            }
        }
    }
}
