// Does the part of the native client (a desk band) that calls CSynServer through COM: shows the
// search window, sets the search text (which searches), changes the detail level, focuses the
// window, reads its state and closes it. Each step is printed.
//   MONO_IOMAP=all xvfb-run -a mono bin/SynServerClient.exe [search text]
using System;
using System.Windows.Forms;
using SynServer;

public static class SynServerClient
{
    [STAThread]
    public static void Main(string[] args)
    {
        string text = args.Length > 0 ? args[0] : "search";
        ICSynServer server = new CSynServer();
        string[] steps = { "show", "text", "more", "less", "focus", "read", "close" };
        int step = 0;
        var timer = new Timer { Interval = 1500 };
        timer.Tick += delegate
        {
            switch (steps[step++])
            {
                case "show": server.ShowForm(); break;
                case "text": server.EditBoxText = text; break;
                case "more": server.ShowMoreDetails(); break;
                case "less": server.ShowLessDetails(); break;
                case "focus": server.SetFocusToDotNetForm(); break;
                case "read":
                    Console.WriteLine("visible: " + server.FormIsVisible);
                    Console.WriteLine("text: " + server.EditBoxText);
                    break;
                case "close": server.CloseForm(); timer.Stop(); Application.Exit(); break;
            }
            Console.WriteLine("done: " + steps[step - 1]);
        };
        timer.Start();
        Application.Run();
    }
}
