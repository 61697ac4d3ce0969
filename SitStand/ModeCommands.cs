/*
 * Exposes two shared WPF routed UI commands that the static constructor creates once, before first
 * use, and that read-only properties return; the command from EnergyMode has "ErgonomicsMode" as
 * its name and text.
 */
using System.Windows;
using System.Windows.Input;

namespace SitStand
{
   public class ModeCommands
   {
		static ModeCommands()
      {
			_caloriesMode = new RoutedUICommand("CaloriesMode", "CaloriesMode", typeof(ModeCommands));
			_energyMode   = new RoutedUICommand("ErgonomicsMode", "ErgonomicsMode", typeof(ModeCommands));
      } 

        private static readonly RoutedUICommand _caloriesMode;
        public static RoutedUICommand CaloriesMode
        {
            get { return _caloriesMode; }
        }

        private static readonly RoutedUICommand _energyMode;
        public static RoutedUICommand EnergyMode
        {
            get { return _energyMode; }
        }


    }


}
