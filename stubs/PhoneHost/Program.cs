// Stand-in for the phone's own part: launches the app with StandIn.Phone, takes one command a line
// from stdin and prints the screen after each.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows;
using StandIn;

namespace PhoneHost
{
    internal static class Program
    {
        private const string Help = "commands: screen, tap NAME [INDEX [CHILD]], doubletap NAME, hold NAME [INDEX], flick NAME left|right, "
            + "menu NAME INDEX HEADER, appbar TEXT, type NAME TEXT, key NAME Enter, select NAME INDEX, check NAME INDEX, back, open URI, "
            + "rotate landscape|portrait, deactivate, activate, wait SECONDS, ok, cancel, quit";

        // stdin lines, read on their own thread so that the UI thread keeps pumping meanwhile; null at the end
        private static readonly BlockingCollection<string> m_Lines = new BlockingCollection<string>();

        private static int Main()
        {
            Thread reader = new Thread(() =>
            {
                string read;
                while ((read = Console.ReadLine()) != null)
                {
                    m_Lines.Add(read);
                }
                m_Lines.Add(null);
            });
            reader.IsBackground = true;
            reader.Start();

            Phone.RethrowUnhandled = false;
            Phone.AnswerMessageBox = AskUser;
            try
            {
                Phone.Launch(typeof(TeldeLor.App).Assembly);
            }
            catch (Exception ex)
            {
                Console.WriteLine("error: the app did not start: " + ex);
                return 1;
            }
            ShowScreen();
            while (Phone.IsRunning)
            {
                string line = NextLine(true);
                if (line == null || line.Trim() == "quit")
                {
                    Run(Phone.Close);
                    ShowScreen();
                    break;
                }
                if (line.Trim().Length > 0)
                {
                    Run(() => Do(line.Trim()));
                    ShowScreen();
                }
            }
            return 0;
        }

        // the next stdin line; while none has come, the UI thread pumps (when allowed)
        private static string NextLine(bool pump)
        {
            string line;
            while (!m_Lines.TryTake(out line, pump ? 0 : -1))
            {
                Run(() => Phone.Wait(0.05));
            }
            if (line == null)
            {
                // the end of input stays for the next reader: a message box answered by it, then the main loop
                m_Lines.Add(null);
            }
            return line;
        }

        private static void Do(string line)
        {
            string[] words = line.Split(' ', 2);
            string rest = words.Length > 1 ? words[1].Trim() : "";
            string[] args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (words[0].ToLowerInvariant())
            {
                case "screen":
                    break;
                case "tap":
                    if (args.Length >= 3)
                    {
                        Phone.Tap(args[0], int.Parse(args[1]), args[2]);
                    }
                    else if (args.Length == 2)
                    {
                        Phone.Tap(args[0], int.Parse(args[1]));
                    }
                    else
                    {
                        Phone.Tap(Arg(args, 0));
                    }
                    break;
                case "doubletap":
                    Phone.DoubleTap(Arg(args, 0));
                    break;
                case "hold":
                    Phone.Hold(Arg(args, 0), args.Length > 1 ? int.Parse(args[1]) : -1);
                    break;
                case "flick":
                    Phone.Flick(Arg(args, 0), Arg(args, 1));
                    break;
                case "menu":
                    string[] menu = rest.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                    Phone.Menu(Arg(menu, 0), int.Parse(Arg(menu, 1)), Arg(menu, 2));
                    break;
                case "appbar":
                    Phone.AppBar(rest);
                    break;
                case "type":
                    string[] typed = rest.Split(' ', 2);
                    Phone.Type(Arg(typed, 0), typed.Length > 1 ? typed[1] : "");
                    break;
                case "key":
                    Phone.Key(Arg(args, 0), Arg(args, 1));
                    break;
                case "select":
                    Phone.Select(Arg(args, 0), int.Parse(Arg(args, 1)));
                    break;
                case "check":
                    Phone.Check(Arg(args, 0), int.Parse(Arg(args, 1)));
                    break;
                case "back":
                    Phone.Back();
                    break;
                case "open":
                    Phone.Open(Arg(args, 0));
                    break;
                case "rotate":
                    Phone.Rotate(Arg(args, 0));
                    break;
                case "deactivate":
                    Phone.Deactivate();
                    break;
                case "activate":
                    Phone.Activate();
                    break;
                case "wait":
                    Phone.Wait(double.Parse(Arg(args, 0), System.Globalization.CultureInfo.InvariantCulture));
                    break;
                case "ok":
                case "cancel":
                    throw new InvalidOperationException("no message box is shown");
                default:
                    throw new ArgumentException("unknown command '" + words[0] + "'; " + Help);
            }
        }

        private static string Arg(string[] args, int index)
        {
            if (index >= args.Length)
            {
                throw new ArgumentException("missing argument; " + Help);
            }
            return args[index];
        }

        // A message box waits for ok or cancel; the UI thread is blocked meanwhile, as on the phone.
        private static MessageBoxResult AskUser(string box)
        {
            ShowScreen();
            while (true)
            {
                string line = NextLine(false);
                string command = line?.Trim().ToLowerInvariant();
                if (command == "ok")
                {
                    return MessageBoxResult.OK;
                }
                if (command == "cancel" || command == null)
                {
                    return MessageBoxResult.Cancel;
                }
                if (command == "screen")
                {
                    ShowScreen();
                }
                else if (command.Length > 0)
                {
                    Console.WriteLine("error: a message box is waiting: ok or cancel");
                }
            }
        }

        // runs a command; errors and the app's unhandled exceptions print as one line each
        private static void Run(Action command)
        {
            try
            {
                command();
            }
            catch (Exception ex)
            {
                Console.WriteLine("error: " + ex.Message.Replace('\n', ' '));
            }
            foreach (Exception ex in Phone.Unhandled)
            {
                Console.WriteLine("unhandled: " + ex.GetType().Name + ": " + ex.Message.Replace('\n', ' ') + " " + FirstAppFrame(ex));
            }
            Phone.Unhandled.Clear();
        }

        private static string FirstAppFrame(Exception ex)
        {
            foreach (string frame in (ex.StackTrace ?? "").Split('\n'))
            {
                if (frame.Contains("TeldeLor."))
                {
                    return "(" + frame.Trim() + ")";
                }
            }
            return "";
        }

        private static void ShowScreen()
        {
            Console.Write(Phone.Screen());
            Console.WriteLine();
            Console.Out.Flush();
        }
    }
}
