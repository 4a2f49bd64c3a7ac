/*
 * Finds connected SDP controllers of the configured type and keeps those whose firmware is old
 * enough or on a listed revision. For each kept board it asks the user to confirm, then writes the
 * firmware image embedded in the assembly. The shared field sdp points at the board being handled.
 * The timer handler blinks that board's LED while the dialog is open, and both the handler and the
 * update step lock on it. Kept boards stay connected until the finally block in run disconnects
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Timers;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using sdpApi1;

namespace SdpFlashUpdater
{
    class SdpFlashUpdater
    {
        private SdpBase sdp;

        /// <summary>
        /// Filter passed to findAllSDPs; only controllers matching it are listed.
        /// </summary>
        private static SdpControllerType TYPES_TO_UPDATE = (SdpControllerType)272;

        /// <summary>
        /// Revisions listed here are updated whatever their date; while it stays empty, no revision
        /// is forced.
        /// </summary>
        private static int[] REVS_TO_UPDATE = { };

        /// <summary>
        /// When true, any board at or below the target revision and built before NEW_FW_DATE is
        /// selected.
        /// </summary>
        private static Boolean UPDATE_ALL_OLDER = true;

        /// <summary>
        /// Target revision; it also builds the resource name, giving SdpFlashUpdater.REV349.ldr.gz,
        /// and is compared with the revision read back after the write.
        /// </summary>
        private static int NEW_FIRMWARE_REV = 349;
        /// <summary>
        /// These fields are filled by readFirmwareVersion and shared between run and programFlash.
        /// </summary>
        private int iMjRev;
        private int iMnRev;
        private int iHost;
        private int iCodeRev;
        private string date;
        private string time;
        /// <summary>
        /// Set when the first argument is /t; programFlash then loads the image into SDRAM instead
        /// of writing flash.
        /// </summary>
        private Boolean testonly;

        /// <summary>
        /// Parsed with en-US so the month name parses the same way under any local culture.
        /// </summary>
        private static DateTime NEW_FW_DATE = DateTime.Parse("Aug 2 2012 11:03:32", new System.Globalization.CultureInfo("en-US", false));
        private List<SdpBase> sdpsToUpdate = new List<SdpBase>();

        private System.Timers.Timer flashLEDTimer = new System.Timers.Timer(1000);

        static void Main(string[] args)
        {
            SdpFlashUpdater updater = new SdpFlashUpdater();
            // Only the first argument is checked, and only an exact match of /t counts.
            if ((args.Length > 0) && (args[0] == "/t"))
            {
                updater.testonly = true;
            }
            updater.run(args);
        }

        private void run(String[] args)
        {
            string[] sdpName;
            DialogResult result;

            StringBuilder builder = new StringBuilder(250);
            DateTime sdpDate = new DateTime();

            try
            {
                flashLEDTimer.Elapsed += new ElapsedEventHandler(flashLEDTimer_Elapsed);
                sdpName = sdpApi1.SdpManager.findAllSDPs(TYPES_TO_UPDATE);
                if (sdpName.Length == 0)
                {
                    throw new sdpApi1.SdpApiWarnEx(SdpApiWarn.SDP_NO_CONTROLLERS_FOUND, "No matching SDP's were found to update!");
                }

                foreach (String checkForOld in sdpName) // checks all connected boards for newer firmware and sees if they should be updated.
                {
                    // Each board is connected so its firmware can be read; unselected ones are
                    // disconnected again.
                    sdpApi1.SdpManager.connect(checkForOld, out sdp, 0);
                    sdp.readFirmwareVersion(out iMjRev, out iMnRev, out iHost, out iCodeRev, out date, out time);
                    sdpDate = DateTime.Parse(date + " " + time, new System.Globalization.CultureInfo("en-US", false));

                    // Example: revision 340 dated 2011 is selected; revision 349 dated exactly Aug
                    // 2 2012 11:03:32 is not, because the date test is strict; revision 350 is
                    // selected only if listed.
                    if ((UPDATE_ALL_OLDER && (iCodeRev <= NEW_FIRMWARE_REV) && (sdpDate < NEW_FW_DATE)) || REVS_TO_UPDATE.Contains(iCodeRev))
                    {
                        sdpsToUpdate.Add(sdp);
                        // Selected boards stay connected, and the list becomes the only holder of
                        // them.
                        sdp = null;
                    }
                    else 
                    {
                        sdp.disconnect();
                        sdp = null;
                    }
                }

                if (sdpsToUpdate.Count == 0) 
                {
                    throw new sdpApi1.SdpApiWarnEx(SdpApiWarn.SDP_NO_CONTROLLERS_FOUND, "No matching SDP's were found to update!");
                }

                for (int i = 0; i < sdpsToUpdate.Count; i++)
                {
                    sdp = sdpsToUpdate[i];
                    // Read again so the dialog shows the board's current revision and date.
                    sdp.readFirmwareVersion(out iMjRev, out iMnRev, out iHost, out iCodeRev, out date, out time);
                    sdpDate = DateTime.Parse(date + " " + time, new System.Globalization.CultureInfo("en-US", false));

                    // The builder is reused for each board, so it is cleared first.
                    builder.Remove(0, builder.Length);
                    builder.AppendFormat("Warning! Running this will update the firmware on your board. Should this operation be interrupted or fail your board may become unusable. Ensure you are connected to a fault tolerant power supply. This process takes approximately 1 minute. Do not disconnect until the process is completed." +
                    "\n\n" + "Please contact support@boardvendor.example in case of any difficulties." + "\n\n" + "Firmware will be updated from firmware revision {0} {1} to {2} {3} on the flashing controller. " + "\n\n" + "Do you wish to continue?", iCodeRev, sdpDate.ToString("MMM d yyyy HH:mm:ss"), NEW_FIRMWARE_REV, NEW_FW_DATE.ToString("MMM d yyyy HH:mm:ss"));

                    // The board's LED blinks once a second while the dialog waits for an answer.
                    flashLEDTimer.Enabled = true;
                    result = MessageBox.Show(builder.ToString(), "Update Firmware?", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

                    // Shares the lock with the timer handler, so a tick already in progress
                    // finishes before blinking stops and programming starts.
                    lock (sdp)
                    {
                        flashLEDTimer.Enabled = false;
                        if (result == DialogResult.Yes)
                        {
                            programFlash();
                        }
                        else
                        {
                            MessageBox.Show("Firmware update was aborted!", "SdpFlashUpdater", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                // Any exception ends the loop here, so boards not yet asked get no dialog.
                MessageBox.Show(e.Message, "SdpFlashUpdater", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Disconnects every selected board, whether it was updated, skipped or never
                // reached.
                foreach (SdpBase selected in sdpsToUpdate)
                {
                    selected.disconnect();
                }
            }
        }

        void flashLEDTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (sdp)
            {
                // Enabled is checked again inside the lock because a tick can already be queued
                // when run disables the timer.
                if(flashLEDTimer.Enabled)
                {
                    sdp.flashLed1();
                }
            }
        }

        private void programFlash()
        {
            SdpReserved reserve;
            // The image is stored gzip-compressed and is decompressed as it is read.
            GZipStream decompressStream = new GZipStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("SdpFlashUpdater.REV" + NEW_FIRMWARE_REV + ".ldr.gz"), CompressionMode.Decompress);
            StreamReader imgStream = new StreamReader(decompressStream);
            // The revision still holds this board's old value, which may already be 349, so it is
            // cleared first: a write that throws before the read-back is then not taken for success.
            this.iCodeRev = 0;
            try
            {
                if (testonly)
                {
                    sdp.programSdram(imgStream, true, true);
                }
                else
                {
                    reserve = new sdpApi1.SdpReserved(this.sdp, "RESERVED_ACCESS_KEY_PLACEHOLDER");
                    reserve.updateSdpFlash(imgStream, true, true);
                }
                sdp.flashLed1();
                sdp.readFirmwareVersion(out iMjRev, out iMnRev, out iHost, out iCodeRev, out date, out time);
            }
            finally 
            {
                imgStream.Dispose();
                // The finally block shows the result even when the write throws, and the exception
                // still reaches the catch in run.
                if (this.iCodeRev == NEW_FIRMWARE_REV)
                {
                    MessageBox.Show("Update was successful!", "SdpFlashUpdater", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                else
                {
                    MessageBox.Show("Error occured while updating, your board may not be working!", "SdpFlashUpdater", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
            }
        }
    }
}
