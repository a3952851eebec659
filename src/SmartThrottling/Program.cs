/*
 * Starts the process. It sets the event log source, writes a fresh log file when the registry asks
 * for logging, and starts a thread that gives a camera-usage callback to a native library and
 * connects to it. Application.Run keeps the hidden Form1 alive, and when it returns the library is
 * disconnected. The callback turns a report with arg1 equal to 1 into a boost command for the
 * service Form1 also drives.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.ServiceProcess;
using System.IO;
using System.Runtime.InteropServices;


namespace SmartThrottling
{
    static class Program
    {
        static ServiceController service = new ServiceController("EvritraProcessManagement", ".");


        /// <summary>
        /// Filled by the native library and passed by reference to proc; arg2 is marshalled as an
        /// inline 20-character string buffer.
        /// </summary>
        public struct CallbackData
        {
            public int arg1;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
            public String arg2;
        }

        public enum CameraControl
        {
            OEM_RESTOREMODE = 144,
            OEM_CAMERA_BOOSTMODE = 156
        };

        [DllImport("EvritraCamera.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void RegisterCameraUsage(CallbackFunc callback);

        [DllImport("EvritraCamera.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ConnectCamera();


        [DllImport("EvritraCamera.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void DisconnecteCamera();

        private delegate void CallbackFunc(ref CallbackData callbackdata);

        [STAThread]
        static void Main()
        {
            GlobalVariable._Start();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            InitLog();


            // The native side holds only a function pointer, which does not keep a delegate alive;
            // this local plus GC.KeepAlive at the end keep it reachable until after
            // DisconnecteCamera.
            CallbackFunc callback = proc;

            try
            {
                // Registering and connecting run on their own thread so Application.Run is not
                // held up by them.
                Thread TCamera = new Thread(new ThreadStart(() =>
                {
                    // An exception on this thread never reaches the catch around Start.
                    try
                    {
                        RegisterCameraUsage(callback);
                        ConnectCamera();
                    }
                    catch (Exception e)
                    {
                        service.ExecuteCommand((int)CameraControl.OEM_RESTOREMODE);
                    }

                }));
                TCamera.Start();

            }
            catch (Exception e)
            {
                service.ExecuteCommand((int)CameraControl.OEM_RESTOREMODE);
            }
            Application.Run(new Form1());
            DisconnecteCamera();
            GC.KeepAlive(callback);
        }


        /// <summary>
        /// Only arg1 equal to 1 sends OEM_CAMERA_BOOSTMODE; other values are ignored, and a failing
        /// command leads to OEM_RESTOREMODE instead.
        /// </summary>
        static void proc(ref CallbackData data)
        {
            try
            {
               
                if (data.arg1 == 1)
                {
                    service.ExecuteCommand((int)CameraControl.OEM_CAMERA_BOOSTMODE);
                }
            }
            catch (Exception e)
            {
                service.ExecuteCommand((int)CameraControl.OEM_RESTOREMODE);
            }
        }

        /// <summary>
        /// A zero flag leaves no log file, and Form1 only appends to an existing one, so this flag
        /// turns all logging on or off. Otherwise File.CreateText replaces any earlier file with
        /// one start line; errors are ignored.
        /// </summary>
        static void InitLog()
        {
            var LogFlag = ZendaZa.REGConfig.QueryLog();

            if(LogFlag == 0)
            {
                return;
            }
            string FileRoot = @"C:\ProgramData\Evritra\EvritraDispatcher\Logs";

            string path = Path.Combine(FileRoot, "ZendaZa.txt");

            try
            {
                if (Directory.Exists(FileRoot) == false)
                {
                    Directory.CreateDirectory(FileRoot);
                }


                using (StreamWriter sw = File.CreateText(path))
                {
                    sw.WriteLine("ZendaZa start...");
                    sw.Close();
                }
            }
            catch (Exception e)
            {
                
            }


        }


    }
}
