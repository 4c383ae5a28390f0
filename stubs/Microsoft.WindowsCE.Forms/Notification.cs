/*
 * Stand-in for the Windows CE assembly Microsoft.WindowsCE.Forms: only the notification's
 * Visible property and the event arguments of its answer, so that the program compiles.
 */
using System;

namespace Microsoft.WindowsCE.Forms
{
    public class Notification
    {
        public bool Visible { get; set; }
    }

    public class ResponseSubmittedEventArgs : EventArgs
    {
    }
}
