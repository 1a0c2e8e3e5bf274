/*
 * Entry point: initialises DeviceInfo before creating the form, takes the device IP from the first
 * argument and the local IP from the second when present, then runs the form.
 */
using System;
using System.Windows.Forms;

namespace PriveLix
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。参数: 设备IP [本机IP]
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            DeviceInfo.Init();
            MainForm mForm = new MainForm();
            if (args.Length > 0)
            {
                mForm.mIPAddress = args[0];
            }
            if (args.Length > 1)
            {
                mForm.mLocalIPAddress = args[1];
            }
            Application.Run(mForm);
        }
    }
}
