/*
 * Tests the connection, screen size, screen capture and flashing against a fresh device folder per
 * test, named through the DILIB_DEVICE environment variable. Each test opens the connection on its
 * own Rapi. The manager's capture and flash depend on that connection: capture gives null and
 * flashing fails while it is closed. Flash attaches recording handlers and waits for a final
 * state, so the tests can compare the exact sequence of progress values and states.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using DILibClr;
using Xunit;

/// <summary>
/// The connection, the screen and the flash, against a device folder that each test makes. They share
/// one collection: there is one native Rapi.
/// </summary>
[Collection ("Device")]
public class DeviceTests : IDisposable
{
    /// <summary>
    /// A new GUID name gives every test its own empty folder, so files from one test never reach
    /// another.
    /// </summary>
    private readonly string m_strDevice = Path.Combine (Path.GetTempPath (), Guid.NewGuid ().ToString ("N"));
    private readonly Rapi   m_clsRapi = new Rapi ();

    public DeviceTests ()
    {
        Directory.CreateDirectory (m_strDevice);
        // Pointing the variable at the new folder is what makes it the connected device.
        Environment.SetEnvironmentVariable ("DILIB_DEVICE", m_strDevice);
    }

    public void Dispose ()
    {
        // Closing here leaves the next test starting disconnected, since the connection state is
        // shared.
        m_clsRapi.CloseConnection ();
        Directory.Delete (m_strDevice, true);
    }

    /// <summary>
    /// The 40 x 30 size and the red pixel at (3, 4) are what ScreenDimensions and CaptureScreen
    /// check.
    /// </summary>
    private void MakeScreen ()
    {
        using (Bitmap clsBmp = new Bitmap (40, 30))
        {
            clsBmp.SetPixel (3, 4, Color.Red);
            clsBmp.Save (Path.Combine (m_strDevice, "screen.bmp"), System.Drawing.Imaging.ImageFormat.Bmp);
        }
    }

    /// <summary>
    /// Flashes strImage and gives the progress and the states as the handlers saw them.
    /// </summary>
    private static List<string> Flash (ActiveSyncManager clsManager, string strImage)
    {
        // Handlers run on the flashing thread and append in the order they fire, so states and
        // percentages interleave as reported.
        List<string>        lstSeen = new List<string> ();
        ManualResetEvent    clsDone = new ManualResetEvent (false);

        clsManager.FlashProgress += delegate (int nPrc) { lstSeen.Add (nPrc.ToString ()); };
        clsManager.FlashStateChanged += delegate (ActiveSyncManager.FlashState eState)
        {
            lstSeen.Add (eState.ToString ());
            if (eState != ActiveSyncManager.FlashState.eFLASH_BUSY)
            {
                clsDone.Set ();
            }
        };
        // True means the flash started. The wait below is capped at ten seconds so that a hung
        // flash fails the test instead of blocking it.
        Assert.True (clsManager.ProgramImage (strImage));
        Assert.True (clsDone.WaitOne (10000));
        return lstSeen;
    }

    [Fact]
    public void Connection ()
    {
        // A folder that doesn't exist makes OpenConnection fail with a nonzero RAPI error.
        Environment.SetEnvironmentVariable ("DILIB_DEVICE", m_strDevice + "-none");
        Assert.False (m_clsRapi.OpenConnection ());
        Assert.NotEqual (0, m_clsRapi.GetLastRAPIError ());

        // After 200 ms the signal ends the 20 s wait early. The stopwatch checks that the wait
        // returned within 10 s.
        new Thread (delegate () { Thread.Sleep (200); m_clsRapi.SignalNoConnection (); }).Start ();
        Stopwatch clsWatch = Stopwatch.StartNew ();
        Assert.False (m_clsRapi.WaitForConnection (20000));
        Assert.True (clsWatch.ElapsedMilliseconds < 10000);

        Environment.SetEnvironmentVariable ("DILIB_DEVICE", m_strDevice);
        Assert.True (m_clsRapi.OpenConnection ());
        Assert.Equal (0, m_clsRapi.GetLastRAPIError ());
        // The folder already exists, so this wait succeeds at once.
        Assert.True (m_clsRapi.WaitForConnection (1000));
        // The signal drops the connection, yet a later OpenConnection still succeeds.
        m_clsRapi.SignalNoConnection ();
        Assert.False (m_clsRapi.IsConnected ());
        Assert.True (m_clsRapi.OpenConnection ());
        m_clsRapi.CloseConnection ();
        Assert.False (m_clsRapi.IsConnected ());
    }

    [Fact]
    public unsafe void ScreenDimensions ()
    {
        int nWidth = 0, nHeight = 0;

        Assert.True (m_clsRapi.OpenConnection ());
        // Connected but without screen.bmp, so the call fails and sets a device error.
        Assert.False (m_clsRapi.GetScreenDimensions (&nWidth, &nHeight));
        Assert.NotEqual (0, m_clsRapi.GetLastDeviceError ());

        MakeScreen ();
        Assert.True (m_clsRapi.GetScreenDimensions (&nWidth, &nHeight));
        Assert.Equal (40, nWidth);
        Assert.Equal (30, nHeight);
        Assert.Equal (0, m_clsRapi.GetLastDeviceError ());
    }

    [Fact]
    public void CaptureScreen ()
    {
        MakeScreen ();
        using (ActiveSyncManager clsManager = new ActiveSyncManager ())
        {
            // The manager reads the device through the shared connection, so before OpenConnection
            // the capture is null.
            Assert.Null (clsManager.CaptureScreen ());

            Assert.True (m_clsRapi.OpenConnection ());
            Bitmap clsScreen = (Bitmap) clsManager.CaptureScreen ();
            Assert.Equal (new Size (40, 30), clsScreen.Size);
            Assert.Equal (Color.Red.ToArgb (), clsScreen.GetPixel (3, 4).ToArgb ());
        }
    }

    [Fact]
    public void ProgramImage ()
    {
        // Worked example: 2 * 65536 + 1000 = 132072 bytes flash in three blocks. The percent after
        // each block is sent * 100 / total: 6553600 / 132072 = 49, 13107200 / 132072 = 99, then
        // 100.
        byte[]  abyImage = new byte[2 * 0x10000 + 1000];
        string  strImage = Path.Combine (m_strDevice, "image.nb0");

        // The fixed seed gives the same bytes on every run.
        new Random (7).NextBytes (abyImage);
        System.IO.File.WriteAllBytes (strImage, abyImage);
        Assert.True (m_clsRapi.OpenConnection ());
        using (ActiveSyncManager clsManager = new ActiveSyncManager ())
        {
            Assert.Equal (new[] { "eFLASH_BUSY", "0", "49", "99", "100", "eFLASH_OK" }, Flash (clsManager, strImage));
            // Blocks are written in order at their offsets, and offset 0 recreates flash.bin, so
            // the file must equal the image byte for byte.
            Assert.Equal (abyImage, System.IO.File.ReadAllBytes (Path.Combine (m_strDevice, "flash.bin")));
            Assert.Equal (ActiveSyncManager.FlashState.eFLASH_OK, clsManager.GetFlashProgramState ());
        }
    }

    [Fact]
    public void ProgramImageStopsOrFails ()
    {
        string strImage = Path.Combine (m_strDevice, "image.nb0");

        System.IO.File.WriteAllBytes (strImage, new byte[3 * 0x10000]);
        Assert.True (m_clsRapi.OpenConnection ());
        using (ActiveSyncManager clsManager = new ActiveSyncManager ())
        {
            // A null file name is refused and no flash starts.
            Assert.False (clsManager.ProgramImage (null));

            // The abort comes at 33 %, the first block of three. The abort flag is checked after
            // each block, so flash.bin holds only 0x10000 bytes and the fourth entry, after busy,
            // 0 and 33, is eFLASH_ABORTED.
            clsManager.FlashProgress += delegate (int nPrc) { if (nPrc > 0) clsManager.AbortProgramImage (); };
            Assert.Equal ("eFLASH_ABORTED", Flash (clsManager, strImage)[3]);
            Assert.Equal (0x10000, new FileInfo (Path.Combine (m_strDevice, "flash.bin")).Length);
        }
        using (ActiveSyncManager clsManager = new ActiveSyncManager ())
        {
            // A fresh manager has no abort handler. An unreadable image ends at once in
            // eFLASH_ERR, right after busy and 0.
            Assert.Equal ("eFLASH_ERR", Flash (clsManager, strImage + ".missing")[2]);
            // With the connection closed every block write fails, so the flash also ends in
            // eFLASH_ERR.
            m_clsRapi.CloseConnection ();
            Assert.Equal ("eFLASH_ERR", Flash (clsManager, strImage)[2]);
        }
    }
}
