/*
 * Runs a hidden form that asks a Windows service to switch performance mode based on which
 * application is in front. Form1_Load first checks the parent process with IsTrustService. It then
 * loads the per-application tables through REGConfig.REG_LoadConfig, kills other processes named
 * ZendaZa and starts an endless background task. Each second that task, under wndLock, reads the
 * foreground process, logs its name when the log file exists, and maps it through REGConfig
 * lookups to a ServiceControl command. GlobalVariable.CurrentState, _LastPID and
 * lastActiveWindowPID carry state from one pass to the next.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Management;
using System.IO;
using ZendaZa;


namespace SmartThrottling
{
    public partial class Form1 : Form
    {
        const UInt32 EVENT_SYSTEM_FOREGROUND = 0x0003;
        const UInt32 WINEVENT_OUTOFCONTEXT = 0;


        /// <summary>
        /// The polling task reads this under wndLock and does nothing in a pass while it is false;
        /// the task itself keeps sleeping and looping.
        /// </summary>
        public static bool _Running = true;

        public static CurrentMode GlobalMode = CurrentMode.AutoMode;

        /// <summary>
        /// Controller for the service on the local machine ("."); ExecuteCommand accepts custom
        /// codes only from 128 to 255 and throws InvalidOperationException when the service is not
        /// found.
        /// </summary>
        static ServiceController service = new ServiceController("EvritraProcessManagement", ".");

        /// <summary>
        /// Pid of the previous foreground process that passed the filters in AutoMode; zero until
        /// the first one, and set to _LastPID by each catch in the loop.
        /// </summary>
        public static int lastActiveWindowPID = 0;
        public static string lastProName = "";
        /// <summary>
        /// Pid the loop last acted on. A pass does work only when the foreground pid differs from
        /// it, so each focus change is handled once; it is set before anything that can throw, so a
        /// failing process is not retried every second.
        /// </summary>
        static uint _LastPID = 0;

        /// <summary>
        /// This process's own id, set in Form1_Load before the task starts; the loop ignores
        /// foreground windows owned by it.
        /// </summary>
        static int Form_ProcessID;

        /// <summary>
        /// Held for the whole body of each polling pass, so the static fields above change only
        /// inside one pass at a time.
        /// </summary>
        static Object wndLock = new Object();

        /// <summary>
        /// Log file that the constructor and the polling loop append to only if it already exists;
        /// Program.InitLog creates it when the registry log flag is non-zero.
        /// </summary>
        const string filePath = @"C:\ProgramData\Evritra\EvritraDispatcher\Logs\ZendaZa.txt";

        const int DEVICE_NOTIFY_WINDOW_HANDLE = 0; // The hRecipient parameter is a window handle.
        const int DEVICE_NOTIFY_SERVICE_HANDLE = 1; // hRecipient is a service status handle.

        // Windows message sent to the service HandlerEx function
        # region
        const int PBT_APMQUERYSUSPEND = 0x0000;
        const int PBT_APMQUERYSTANDBY = 0x0001;
        const int PBT_APMQUERYSUSPENDFAILED = 0x0002;
        const int PBT_APMQUERYSTANDBYFAILED = 0x0003;
        const int PBT_APMSUSPEND = 0x0004;
        const int PBT_APMSTANDBY = 0x0005;
        const int PBT_APMRESUMECRITICAL = 0x0006;
        const int PBT_APMRESUMESUSPEND = 0x0007;
        const int PBT_APMRESUMESTANDBY = 0x0008;
        const int PBT_APMBATTERYLOW = 0x0009;
        const int PBT_APMPOWERSTATUSCHANGE = 0x000A;
        const int PBT_APMOEMEVENT = 0x000B;
        const int PBT_APMRESUMEAUTOMATIC = 0x0012;


        const int PBT_POWERSETTINGCHANGE = 0x8013;
        const int WM_POWERBROADCAST = 0x0218;
        #endregion

        /// <summary>
        /// File name the parent process's executable must have, in the same folder as this
        /// executable, for Form1_Load to go on.
        /// </summary>
        const string TRUST_SERVICE_NAME = "SELNOTRADispatcherService.exe";

        /// <summary>
        /// Codes for ServiceController.ExecuteCommand; only the OEM_ members are sent, and they lie
        /// in the 128 to 255 range custom commands must use.
        /// </summary>
        public enum ServiceControl { SERVICE_CONTROL_STOP  = 0x00000001,
                             SERVICE_CONTROL_PAUSE  = 0x00000002,
                             SERVICE_CONTROL_CONTINUE = 0x00000003,
                             OEM_RESTOREMODE = 144,
                             OEM_LOW_PERFORMANCEMODE = 145,
                             OEM_MEDIUM_HYBIRDPERFORMANCEMODE= 146,
                             OEM_EXTRAME_PERFORMANCEMODE = 148,
                             OEM_Dynamic_PERFORMANCEMODE = 149};


        public enum CurrentMode
        {
            AutoMode = 0
        }
        static Guid GUID_BATTERY_PERCENTAGE_REMAINING = new Guid("A7AD8041-B45A-4CAE-87A3-EECBB468A9E1");
        static Guid GUID_SUB_BATTERY = new Guid("e73a048d-bf27-4f12-9731-8b2076e8891f");
        
        static Guid GUID_SUB_SELNOTRADispatcher = new Guid("6475d9c7-367e-4832-bce2-4c28b9d7e126");


        static Guid GUID_GLOBAL_USER_PRESENCE = new Guid("786E8A1D-B427-4344-9207-09E70BDCBEA9");
        static Guid GUID_IDLE_BACKGROUND_TASK = new Guid("515C31D8-F734-163D-A0FD-11A08C91E8F1");
        static Guid GUID_SESSION_DISPLAY_STATUS = new Guid("2B84C20E-AD23-4ddf-93DB-05FFBD7EFCA5");
        static Guid GUID_MONITOR_POWER_ON = new Guid(0x02731015, 0x4510, 0x4526, 0x99, 0xe6, 0xe5, 0xa1, 0x7e, 0xbd, 0x1a, 0xea);
        static Guid GUID_ACDC_POWER_SOURCE = new Guid(0x5d3e9a59u, 0xe9d5, 0x4b00, 0xa6, 0xbd, 0xff, 0x34, 0xff, 0x51, 0x65, 0x48);
        static Guid GUID_POWERSCHEME_PERSONALITY = new Guid(0x245d8541, 0x3943, 0x4422, 0xb0, 0x25, 0x13, 0xa7, 0x84, 0xf6, 0x79, 0xb7);

        static Guid GUID_MAX_POWER_SAVINGS = new Guid(0xa1841308u, 0x3541, 0x4fab, 0xbc, 0x81, 0xf7, 0x15, 0x56, 0xf2, 0x0b, 0x4a);
        static Guid GUID_MIN_POWER_SAVINGS = new Guid(0x8c5e7fdau, 0xe8bf, 0x4a96, 0x9a, 0x85, 0xa6, 0xe2, 0x3a, 0x8c, 0x63, 0x5c);
        static Guid GUID_TYPICAL_POWER_SAVINGS = new Guid(0x381b4222u, 0xf694, 0x41f0, 0x96, 0x85, 0xff, 0x5b, 0xb2, 0x60, 0xdf, 0x2e);

        delegate void WinEventDelegate(IntPtr hWinEventHook, uint eventType, IntPtr hwnd, int idObject, int idChild, uint dwEventThread, uint dwmsEventTime);

        [DllImport("user32.dll")]
        static extern IntPtr SetWinEventHook(
            uint eventMin, uint eventMax,
            IntPtr hmodWinEventProc,
            WinEventDelegate lpfnWinEventProc,
            uint idProcess, uint idThread,
            uint dwFlags);


        [DllImport("user32.dll")]
        static extern bool UnhookWinEvent(
            IntPtr hWinEventHook);

        
        [DllImport("user32.dll", SetLastError = true)]
        static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("user32.dll")]
        static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int count);


        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern uint GetWindowModuleFileName(
            IntPtr hwnd, StringBuilder lpszFileName, uint cchFileNameMax);


        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();


        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct POWERBROADCAST_SETTING
        {
            public Guid PowerSetting;
            public int DataLength;
            public byte Data;
        }

        [DllImport("User32", SetLastError = true, EntryPoint = "RegisterPowerSettingNotification", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr RegisterPowerSettingNotification(IntPtr hRecipient, ref Guid PowerSettingGuid, Int32 Flags);

        [DllImport("User32", EntryPoint = "UnregisterPowerSettingNotification", CallingConvention = CallingConvention.StdCall)]
        static extern bool UnregisterPowerSettingNotification(IntPtr handle);



        /// <summary>
        /// Returns true only when the parent of process iProID runs TRUST_SERVICE_NAME from the
        /// same folder as iProID's own executable. The parent id comes from a WMI Win32_Process
        /// query, both paths from MainModule.FileName, and ToUpper makes the compare
        /// case-insensitive. For a process at C:\A\app.exe the parent must be C:\A\ followed by
        /// TRUST_SERVICE_NAME. Any exception, such as a parent that has exited or a module that
        /// cannot be read, ends in false.
        /// </summary>
        bool IsTrustService(int iProID)
        {
            bool bret = false;
            try
            {
                string query = String.Format("SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = {0}", iProID);
                var search = new ManagementObjectSearcher("root\\CIMV2", query);
                var results = search.Get().GetEnumerator();
                results.MoveNext();
                var queryObj = results.Current;
                var parentId = (uint)queryObj["ParentProcessId"];
                var parent = Process.GetProcessById((int)parentId);

                string CurF = Process.GetProcessById(iProID).MainModule.FileName;
                string ParF = parent.MainModule.FileName;

                // No backslash, or one only at index 0, leaves no folder to build the expected
                // path from, so the check fails.
                int index = CurF.LastIndexOf(@"\");
                if (index <= 0)
                {
                    return false;
                }
                string Path = CurF.Substring(0, index);
                string TrustApp = Path + "\\" + TRUST_SERVICE_NAME;

                ParF = ParF.ToUpper();
                TrustApp = TrustApp.ToUpper();

                if (ParF == TrustApp)
                {
                    bret = true;
                }


            }
            catch 
            {
                bret = false;
            }

            return bret;
        }

        /// <summary>
        /// Builds the form and restyles its native window; a failure is written to the log, if it
        /// exists, and construction still completes.
        /// </summary>
        public Form1()
        {
            try
            {
                InitializeComponent();
                // Reading Handle creates the native window now, so the popup and tool-window
                // styles are in place before the form is first shown.
                ZendaZa.WindowStyleHelper.SetExPopupStyle(this.Handle);

            }
            catch
            {
                if (System.IO.File.Exists(filePath))
                {
                    using (StreamWriter w = new StreamWriter(filePath, true))
                    {
                        w.WriteLine("InitializeComponent fail");
                        w.Close();
                    }
                }        
            }
        }

        /// <summary>
        /// Without the expected parent this returns at once and leaves an idle hidden form.
        /// Otherwise it loads the tables, removes other instances and starts the polling task; an
        /// exception in these steps sends OEM_RESTOREMODE and the task is not started.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            try
            {
                if (!IsTrustService(Process.GetCurrentProcess().Id))
                {
                    return;
                }

                // Fills REGConfig's tables before the task reads them; it catches its own errors,
                // so a missing key leaves the tables empty and every application takes the
                // unlisted path.
                ZendaZa.REGConfig.REG_LoadConfig();

                Form_ProcessID = Process.GetCurrentProcess().Id;
                Process[] p = Process.GetProcesses();

                // ProcessName has no extension, so this matches every process from an executable
                // named ZendaZa. A Kill that throws, such as on access denied, jumps to the outer
                // catch before the task starts.
                foreach (Process pro in p)
                {
                    //进程名称相同且Id不相同的进程,多余的进程杀死
                    if (pro.ProcessName == "ZendaZa"
                        && pro.Id != Form_ProcessID)
                        pro.Kill();
                }

                System.Windows.Forms.Application.DoEvents();

                this.Refresh();
                // The loop never exits; it runs on a thread-pool thread, which does not keep the
                // process alive after the form closes.
                Task.Run(() =>
                {

                    while (true)
                    {
                        Thread.Sleep(1000);
                        try
                        {
                            lock (wndLock)
                            {
                                if (_Running == true)
                                {
                                    uint Currentpid;
                                    GetWindowThreadProcessId(GetForegroundWindow(), out Currentpid);
                                    // Example: focus moves from pid 100 to pid 200, so _LastPID
                                    // 100 differs and the pass runs, setting _LastPID to 200;
                                    // later passes with 200 in front do nothing until focus moves
                                    // again.
                                    if ((Form_ProcessID != Currentpid) && (_LastPID != Currentpid))
                                    {
                                        _LastPID = Currentpid;

                                        // Throws ArgumentException when the process exited after
                                        // its window was read; the matching catch below takes the
                                        // next pass.
                                        Process foregroundProcess = Process.GetProcessById((int)Currentpid);
                                        
                                        
                                        if (System.IO.File.Exists(filePath))
                                        {
                                            // A log that cannot be written, held open or denied, is
                                            // skipped, so the mode is still chosen below.
                                            try
                                            {
                                                using (StreamWriter w = new StreamWriter(filePath, true))
                                                {
                                                    string now = DateTime.Now.ToString("yyyy-MM-dd HH：mm：ss：ffff");
                                                    w.WriteLine(now + " " + foregroundProcess.ProcessName);
                                                    w.Close();
                                                }
                                            }
                                            catch (IOException e5)
                                            {
                                            }
                                            catch (UnauthorizedAccessException e6)
                                            {
                                            }
                                        }
                                        

                                        // Skips processes with no handles, dwm and names in
                                        // ExcludeAPP. ProcessName has no extension while the
                                        // lookups below add ".EXE", so exclusion entries must be
                                        // stored without one.
                                        if (foregroundProcess.HandleCount > 0 && foregroundProcess.ProcessName != "dwm"
                                            && REGConfig.ExcludeAPP.Contains(foregroundProcess.ProcessName.ToUpper()) == false)
                                        {

                                            if (GlobalMode == CurrentMode.AutoMode)
                                            {
                                                // A process with a non-zero PLx level in REGConfig,
                                                // or one of the two names listed here, takes the
                                                // first branch; any other takes the second. Each
                                                // lookup that hits also writes a registry value,
                                                // before the command is sent. Example: "@FOO.EXE"
                                                // with a PLx nibble and "!FOO.EXE" = 5 send
                                                // OEM_MEDIUM_HYBIRDPERFORMANCEMODE when FOO comes to
                                                // the front.
                                                if (REGConfig.QueryAPPPLx(foregroundProcess.ProcessName + ".EXE") != 0 ||
                                                    foregroundProcess.ProcessName == "msedge"||
                                                    foregroundProcess.ProcessName == "Teams" )
                                                {
                                                    // Turbo commands skip the CurrentState check, so
                                                    // moving between two turbo applications sends the
                                                    // command each time.
                                                    if (REGConfig.QueryTurbo(foregroundProcess.ProcessName + ".EXE") > 0)
                                                    {
                                                        GlobalVariable.CurrentState = GlobalVariable.StateMachine.Hybird;
                                                        service.ExecuteCommand((int)ServiceControl.OEM_MEDIUM_HYBIRDPERFORMANCEMODE);
                                                    }
                                                    else if (GlobalVariable.CurrentState != GlobalVariable.StateMachine.Edge)
                                                    {
                                                        GlobalVariable.CurrentState = GlobalVariable.StateMachine.Edge;
                                                        service.ExecuteCommand((int)ServiceControl.OEM_LOW_PERFORMANCEMODE);
                                                    }

                                                }
                                                else
                                                {
                                                    // Same pattern for the second group: turbo sends
                                                    // OEM_EXTRAME_PERFORMANCEMODE each time, otherwise
                                                    // OEM_Dynamic_PERFORMANCEMODE is sent only if the
                                                    // state was not already None.
                                                    if (REGConfig.QueryTurbo(foregroundProcess.ProcessName + ".EXE") > 0)
                                                    {
                                                        GlobalVariable.CurrentState = GlobalVariable.StateMachine.DCC;
                                                        service.ExecuteCommand((int)ServiceControl.OEM_EXTRAME_PERFORMANCEMODE);
                                                    }
                                                    else if (GlobalVariable.CurrentState != GlobalVariable.StateMachine.None)
                                                    {
                                                        GlobalVariable.CurrentState = GlobalVariable.StateMachine.None;
                                                        service.ExecuteCommand((int)ServiceControl.OEM_Dynamic_PERFORMANCEMODE);
                                                    }

                                                }

                                                if ((lastActiveWindowPID == 0) | ((int)Currentpid == lastActiveWindowPID))
                                                {
                                                    lastActiveWindowPID = (int)Currentpid;
                                                    lastProName = foregroundProcess.ProcessName;

                                                }
                                                else
                                                {
                                                    // If the previous process has exited this throws
                                                    // ArgumentException; the catch then sets
                                                    // lastActiveWindowPID to _LastPID, already the new
                                                    // pid, while lastProName keeps the previous name.
                                                    Process.GetProcessById(lastActiveWindowPID);

                                                    lastActiveWindowPID = (int)Currentpid;
                                                    lastProName = foregroundProcess.ProcessName;
                                                }
                                            }

                                            



                                        }


                                    }


                                }
                            }
                        }
                        catch (Win32Exception e1)
                        {
                            // All four catches point lastActiveWindowPID at _LastPID and go to the
                            // next pass; Win32Exception and InvalidOperationException also cover a
                            // failing ExecuteCommand. Any other exception type ends the task,
                            // since nothing catches it outside the loop.
                            lastActiveWindowPID = (int)_LastPID;
                            continue;
                        }
                        catch (InvalidOperationException e2)
                        {
                            lastActiveWindowPID = (int)_LastPID;
                            continue;
                        }
                        catch (ArgumentException e3)
                        {
                            lastActiveWindowPID = (int)_LastPID;
                            continue;
                        }
                        catch (NullReferenceException e4)
                        {
                            lastActiveWindowPID = (int)_LastPID;
                            continue;
                        }

                    }

                });
                return;
            }
            catch (Win32Exception e1)
            {

                // Reached when a setup step throws before the polling task exists; the service is
                // told to go to its restore mode, as in the catch below.
                service.ExecuteCommand((int)ServiceControl.OEM_RESTOREMODE);

                return;
            }
            catch (Exception e1)
            {
                service.ExecuteCommand((int)ServiceControl.OEM_RESTOREMODE);

                return;
            }

        }


        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {

        }



        private void Form1_Shown(object sender, EventArgs e)
        {
            // Hides the form right after it is first shown; with the designer's settings
            // (disabled, borderless, out of the taskbar, white as transparency key) the message
            // loop keeps running with nothing on screen.
            this.Visible = false;
        }
    }
}
