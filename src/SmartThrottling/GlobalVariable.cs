/*
 * Static state shared by the hidden form's polling loop: the mode it last sent to the service,
 * plus an event log set up at start.
 */
using System;
using System.Collections.Generic;
using ZendaZa;
using System.Diagnostics;
using ZendaZa.Properties;

namespace SmartThrottling
{
    static class GlobalVariable
    {
        public enum StateMachine
        {
            None = 0,
            Edge = 1,
            Teams = 2,
            DCC = 3,
            Hybird = 4
        };

        public static Guid _PowerPlan_Default = new Guid("381b4222-f694-41f0-9685-ff5bb260df2e");
        public static Guid _PowerPlan_SELNOTRA_LongBatteryLife = new Guid("5965be6e-3964-4d11-a1b8-c776ee7bf576");



        /// <summary>
        /// Starts as None, the enum default, so a non-turbo application outside the PLx group sends
        /// no command until another mode has been set.
        /// </summary>
        public static StateMachine CurrentState { get; set; }




        public static Dictionary<int, string> Controll_PIDs = new Dictionary<int, string>();
        public static Dictionary<int, string> Suspend_PIDs = new Dictionary<int, string>();

        public class proStru
        {
            public int pid { get; set; }
            public string proName { get; set; }

            public proStru(int pid, string proName)

            {
                this.pid = pid;
                this.proName = proName;
            }

        }


        public static EventLog myLog = new EventLog();
        /// <summary>
        /// Called first in Main; it points myLog at the Application event log source and returns
        /// true.
        /// </summary>
        public static bool _Start()
        {
            GlobalVariable.myLog.Source = "Application";

            return true;
        }


    }
}
