/*
 * Prints the connected device's screen size, saves a BMP capture of its screen, then flashes the
 * image file named by the first argument and waits until the flash leaves the busy state. The exit
 * code is 0 only when the final flash state is eFLASH_OK, 1 when no device connects or the flash
 * ends in any other state, and 2 when no argument is given.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using DILibClr;

/// <summary>
/// Connects to the device, shows its screen size, saves a capture of its screen and flashes the image
/// file named on the command line.
/// </summary>
static class Program
{
    static unsafe int Main (string[] astrArgs)
    {
        if (astrArgs.Length < 1)
        {
            Console.Error.WriteLine ("usage: DILibExample.exe IMAGE [CAPTURE.bmp]");
            return 2;
        }

        using (Rapi clsRapi = new Rapi ())
        using (ActiveSyncManager clsManager = new ActiveSyncManager ())
        {
            int                 nWidth = 0, nHeight = 0;
            // Without a second argument the capture goes to capture.bmp in the working directory.
            string              strCapture = (astrArgs.Length > 1) ? astrArgs[1] : "capture.bmp";
            // The state handler below sets this, and the main thread blocks on it once the flash
            // has started.
            ManualResetEvent    clsDone = new ManualResetEvent (false);

            if (!clsRapi.OpenConnection ())
            {
                Console.Error.WriteLine ("No device connected (RAPI error {0}).", clsRapi.GetLastRAPIError ());
                return 1;
            }
            Console.WriteLine ("Connected.");

            // When the size can't be read nothing is printed and the run goes on.
            if (clsRapi.GetScreenDimensions (&nWidth, &nHeight))
            {
                Console.WriteLine ("Screen: {0} x {1}", nWidth, nHeight);
            }

            using (Image clsScreen = clsManager.CaptureScreen ())
            {
                // A null image means there was no capture, and the run goes on to the flash
                // anyway.
                if (clsScreen != null)
                {
                    clsScreen.Save (strCapture, ImageFormat.Bmp);
                    Console.WriteLine ("Screen saved to {0}", strCapture);
                }
            }

            // Both handlers are attached before ProgramImage so that no report from the flashing
            // thread is missed.
            clsManager.FlashProgress += delegate (int nPrc) { Console.WriteLine ("Flashing: {0}%", nPrc); };
            clsManager.FlashStateChanged += delegate (ActiveSyncManager.FlashState eState)
            {
                // Busy is reported when the flash starts, so any other state ends the flash.
                if (eState != ActiveSyncManager.FlashState.eFLASH_BUSY)
                {
                    clsDone.Set ();
                }
            };
            clsManager.ProgramImage (astrArgs[0]);
            // This wait has no timeout, so the run ends only once a final state arrives.
            clsDone.WaitOne ();
            Console.WriteLine ("Flash state: {0}", clsManager.GetFlashProgramState ());

            clsRapi.CloseConnection ();
            return (clsManager.GetFlashProgramState () == ActiveSyncManager.FlashState.eFLASH_OK) ? 0 : 1;
        }
    }
}
