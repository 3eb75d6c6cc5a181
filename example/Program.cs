using System;
using System.Collections.Generic;
using NoteCaddy.Business;
using RennoRio.Business;

namespace NoteCaddy.Example
{
    /// <summary>
    /// Does the host's part: creates CaddyModel, answers its requests for the licence key and the
    /// host's stats, says the user has bought neither game, prints its events, starts note taking
    /// and terminates the model when the user presses Enter.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: NoteCaddy.Example.exe <definitions> <output> <password> [licence key] [embedded|standalone]");
                return 2;
            }
            string licenseKey = args.Length > 3 ? args[3] : "";
            bool isEmbedded = args.Length > 4 && args[4] == "embedded";

            CaddyModel model = new CaddyModel(args[0], args[1], isEmbedded, args[2]);

            // The constructor swallows its errors; Settings is set only once the launch check
            // has passed and the settings have loaded.
            if (model.Settings == null)
            {
                Console.Error.WriteLine(model.ActiveNoteDefinitions == null
                    ? "The launch check refused the password: the model was not built."
                    : "The model was not built: see \"NoteCaddy error_log.txt\" in " + args[1] + ".");
                return 1;
            }

            model.licenseRequested += (s, e) => e.LicenseKey = licenseKey;
            model.statsTypesRequested += (s, e) => e.Stats = new List<HM2Stat>();
            model.requestStatValue += (s, e) => e.IsFound = false;
            model.handProcessed += (s, e) => Console.WriteLine("hand processed: " + e.Hand.HandNumber);
            model.noteProcessStarted += (s, e) => Console.WriteLine("note taking started");
            model.handProcessingStopped += (s, e) => Console.WriteLine("hand processing stopped");
            model.globalLogRequested += (s, e) => Console.WriteLine("log: " + e.Message);

            // A billing stand-in: the user has bought neither Hold'em nor Omaha.
            model.SetHoldemPermission(false);
            model.SetOmahaPermission(false);

            model.StartMainNoteTaking(false);
            Console.WriteLine("NoteCaddy is running (" + (isEmbedded ? "embedded" : "stand-alone") + "); press Enter to stop.");
            Console.ReadLine();
            model.Terminate();
            return 0;
        }
    }
}
