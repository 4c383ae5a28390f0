/*
 * Enforces a single running copy: Main asks IsInstanceRunning for an existing window. If one is
 * found, Main brings it to the front and exits; otherwise it runs the BlueFriendWatch form.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace BlueFriendWatch
{
    static class Program
    {
        [DllImport("coredll.dll")]
        static extern IntPtr FindWindow(string strClassName, string strWindowTitle);

        [DllImport("coredll.dll")]
        static extern int SetForegroundWindow(IntPtr hWnd);
        /// <summary>
        /// Dieses Objekt prüft ob es bereits eine Objektinstanz gibt
        /// </summary>
        public static IntPtr IsInstanceRunning()
        {
            // The class name is null, so FindWindow matches on the window title alone and any
            // top-level window titled "CFormTest" counts as a running copy. A zero handle means no
            // such window was found.
            IntPtr hWnd = FindWindow(null, "CFormTest");

            if (IntPtr.Zero == hWnd)
            {
                return IntPtr.Zero;
            }
            return hWnd;
        }
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [MTAThread]
        static void Main(string[] args)
        {
            IntPtr hWnd = IsInstanceRunning();

            if (IntPtr.Zero != hWnd)
            {
                 
                SetForegroundWindow((IntPtr)((int)hWnd | 0x00000001));
                return;
            }

            //Einzelinstanz

            Application.Run(new BlueFriendWatch());

        }
        
    }
}
