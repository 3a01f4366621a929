/*
 * Runs the windowless update pass for the --background task. It syncs the user keyboard list, then
 * updates fonts and checks for an app update, logs any exception and returns exit code 0.
 */
using System;
using System.Threading.Tasks;

namespace OsmanlicaKlavye.Core
{
    /// <summary>Does the background update work without UI and returns quietly.</summary>
    public static class BackgroundRunner
    {
        public static int Run()
        {
            try
            {
                KeyboardInstaller.SyncUserList();
                // Waits at most five minutes; after that, Run returns whether or not the work has
                // finished.
                Task.Run(async () =>
                {
                    await FontManager.Shared.AutoUpdate(installs: true);
                    await Updater.Shared.CheckInBackground();
                }).Wait(TimeSpan.FromMinutes(5));
            }
            catch (Exception ex)
            {
                Log.Write("Arka plan: " + ex.Message);
            }
            return 0;
        }
    }
}
