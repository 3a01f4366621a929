/*
 * Registers or removes a hidden Windows scheduled task that runs this executable with
 * --background, once two minutes after logon and then every six hours. Register builds the task
 * definition as XML, writes it to a temporary UTF-16 file and hands it to schtasks.exe, which
 * replaces any existing task of the same name. Sync registers only once the setup-completed
 * setting is true. Register logs failures and Run ignores them, so callers never receive an error.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;

namespace OsmanlicaKlavye.Core
{
    public static class BackgroundAgent
    {
        /// <summary>
        /// The backslash makes this a task path, placing the task inside a folder of the Task
        /// Scheduler library; create and delete both use it.
        /// </summary>
        private const string TaskName = "Osmanlıca Klavye\\Güncelleyici";

        /// <summary>Kurulum tamamlandıysa arka plan görevini kaydet.</summary>
        public static void Sync()
        {
            if (Settings.GetBool(Keys.SetupCompleted, false)) Register();
        }

        public static void Register()
        {
            try
            {
                // A null process path becomes an empty string, so Contains and
                // SecurityElement.Escape below never receive null.
                var exe = Environment.ProcessPath ?? "";
                // A development build must not register the agent.
                if (exe.Contains(@"\bin\Debug\", StringComparison.OrdinalIgnoreCase)) return;

                // Bind the task to the current user.
                var user = Environment.UserDomainName + "\\" + Environment.UserName;
                // A full task definition, so only the logon trigger carries the 2-minute delay.
                var xml = $"""
                    <?xml version="1.0" encoding="UTF-16"?>
                    <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
                      <RegistrationInfo><Author>Example Software</Author><Description>Osmanlıca Klavye fontlarını ve uygulamayı güncel tutar.</Description></RegistrationInfo>
                      <Triggers>
                        <LogonTrigger><Enabled>true</Enabled><UserId>{System.Security.SecurityElement.Escape(user)}</UserId><Delay>PT2M</Delay></LogonTrigger>
                        <TimeTrigger><Repetition><Interval>PT6H</Interval></Repetition><StartBoundary>2026-01-01T00:00:00</StartBoundary><Enabled>true</Enabled></TimeTrigger>
                      </Triggers>
                      <Principals><Principal id="Author"><UserId>{System.Security.SecurityElement.Escape(user)}</UserId><LogonType>InteractiveToken</LogonType><RunLevel>LeastPrivilege</RunLevel></Principal></Principals>
                      <Settings>
                        <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
                        <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries><StartWhenAvailable>true</StartWhenAvailable>
                        <RunOnlyIfNetworkAvailable>true</RunOnlyIfNetworkAvailable><ExecutionTimeLimit>PT10M</ExecutionTimeLimit><Hidden>true</Hidden>
                      </Settings>
                      <Actions Context="Author"><Exec><Command>{System.Security.SecurityElement.Escape(exe)}</Command><Arguments>--background</Arguments></Exec></Actions>
                    </Task>
                    """;

                // A GUID in the file name keeps concurrent registrations from writing to the same
                // temporary file.
                var path = Path.Combine(Path.GetTempPath(), $"osmanlica-task-{Guid.NewGuid():N}.xml");
                // Encoding.Unicode writes UTF-16, which matches the encoding declared in the XML
                // header.
                File.WriteAllText(path, xml, System.Text.Encoding.Unicode);
                // Because of /f, calling Register again replaces the task instead of failing. Run
                // waits up to 15 seconds for schtasks to finish.
                Run($"/create /tn \"{TaskName}\" /xml \"{path}\" /f");
                File.Delete(path);
            }
            catch (Exception ex)
            {
                // Only the message is logged; the exception goes no further.
                Log.Write("Arka plan görevi: " + ex.Message);
            }
        }

        /// <summary>
        /// /f suppresses the confirmation prompt; Run ignores any failure, including a task that
        /// does not exist.
        /// </summary>
        public static void Unregister() => Run($"/delete /tn \"{TaskName}\" /f");

        private static void Run(string args)
        {
            try
            {
                // UseShellExecute must be false for the output redirection; CreateNoWindow keeps a
                // console from appearing.
                var psi = new ProcessStartInfo("schtasks.exe", args) { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                using var p = Process.Start(psi);
                // Process.Start may return null, hence the null check. The exit code is never
                // read, so success is not reported.
                p?.WaitForExit(15000);
            }
            catch { }
        }
    }
}
