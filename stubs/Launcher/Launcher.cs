// Stand-in for the device's launcher: finds the app's activity marked MainLauncher = true, starts it on
// the stand-in device, then passes each line of input to the device's screen as a touch, until the
// input or the app ends.
using System;
using System.Linq;
using System.Reflection;
using Android.App;
using StandIn;

namespace Launcher
{
    public static class Program
    {
        public const string AppAssembly = "Peltalix.Droid";

        public static Screen Launch()
        {
            Type activity = Assembly.Load(AppAssembly).GetTypes()
                .First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            return Screen.Launch(activity);
        }

        public static void Main()
        {
            Screen screen = Launch();
            string line;
            while (!screen.Closed && (line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0)
                {
                    screen.Do(line);
                }
            }
        }
    }
}
