/*
 * Drives the SdpFlashUpdater program end to end against boards described in a temporary boards
 * file, checking the message boxes it shows, its console output and the file it leaves behind. Run
 * writes the file, points SDP_BOARDS at it, starts the program in this process and answers each
 * box from a timer. Each test then asserts on boxes, output and the returned lines. atPrompt lets
 * a test act just before a prompt is answered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class SdpFlashUpdaterTests : IDisposable
{
    const string Old16 = "SDP-A,16,1,0,1,300,Jul 10 2011,09:15:00";
    const string Old256 = "SDP-B,256,1,0,1,340,Mar 14 2012,16:40:10";
    const string Rev349 = "1,0,1,349,Aug 2 2012,11:03:32";
    const string Prompt = "Update Firmware?";
    const string Success = "SdpFlashUpdater: Update was successful!";

    /// <summary>
    /// xUnit builds a fresh instance for each test, so each test gets its own directory, which
    /// Dispose deletes.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly List<string> boxes = new List<string>();
    string output;
    Action atPrompt = delegate { };

    string BoardsFile { get { return Path.Combine(dir, "boards.txt"); } }

    // Starts the program on a boards file of these lines as a user does, answering its prompts in turn
    // with answers (then No) and every other box with OK; boxes gets each box's caption and message.
    string[] Run(string[] lines, string[] args, params string[] answers)
    {
        Directory.CreateDirectory(dir);
        File.WriteAllLines(BoardsFile, lines);
        Environment.SetEnvironmentVariable("SDP_BOARDS", BoardsFile);
        TextWriter stdout = Console.Out, console = new StringWriter();
        // Synchronized because the program's console writes may come from threads other than the
        // test's own.
        Console.SetOut(TextWriter.Synchronized(console));
        int prompts = 0;
        // The timer ticks on the thread running the program's message loop, including the loop
        // inside a modal box, so it sees each box while the program waits on it.
        var timer = new Timer { Interval = 100, Enabled = true };
        timer.Tick += delegate
        {
            foreach (Form box in Application.OpenForms)
            {
                boxes.Add(box.Text + ": " + box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                if (box.Text == Prompt) atPrompt();
                // Answers are used in prompt order, then No. With "No","Yes", the first prompt is
                // declined, the second accepted and any further one declined.
                string answer = box.Text == Prompt ? answers.ElementAtOrDefault(prompts++) ?? "No" : "OK";
                // Ampersands mark access keys in button captions, so "&Yes" still matches "Yes".
                box.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == answer).PerformClick();
                // Only one box is handled per tick, so the next waits at least 100 ms.
                return;
            }
        };
        AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SdpFlashUpdater.exe"), args);
        timer.Dispose();
        Console.SetOut(stdout);
        output = console.ToString();
        // Null when a test deleted the directory during the run.
        return File.Exists(BoardsFile) ? File.ReadAllLines(BoardsFile) : null;
    }

    public void Dispose()
    {
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    [Fact]
    public void UpdatesOnlyAnOldBoardOfAHandledType()
    {
        // Type 32 is not handled and SDP-C already holds revision 349, so neither is prompted for
        // and both lines stay unchanged.
        string[] others = { "SDP-X,32,1,0,1,200,Feb 1 2010,08:00:00", "SDP-C,16," + Rev349 };
        string[] after = Run(new[] { Old16 }.Concat(others).ToArray(), new string[0], "Yes");
        Assert.Equal(2, boxes.Count);
        Assert.Contains("revision 300 Jul 10 2011 09:15:00 to 349 Aug 2 2012 11:03:32", boxes[0]);
        Assert.Equal(Success, boxes[1]);
        Assert.Equal(new[] { "SDP-A,16," + Rev349 }.Concat(others), after);
    }

    [Fact]
    public void NoDeclinesThatBoardAndGoesOnToTheNext()
    {
        string[] after = Run(new[] { Old16, Old256 }, new string[0], "No", "Yes");
        Assert.Equal("SdpFlashUpdater: Firmware update was aborted!", boxes[1]);
        Assert.Contains("revision 340", boxes[2]);
        Assert.DoesNotContain("revision 300", boxes[2]);
        Assert.Equal(Success, boxes[3]);
        Assert.Equal(new[] { Old16, "SDP-B,256," + Rev349 }, after);
    }

    [Fact]
    public void TestModeLeavesTheFlashUntouched()
    {
        Assert.Equal(new[] { Old16 }, Run(new[] { Old16 }, new[] { "/t" }, "Yes"));
        Assert.Equal(Success, boxes[1]);
    }

    [Fact]
    public void BlinksTheLedOfTheBoardPromptedFor()
    {
        // Holding the first prompt for 1.3 s gives the program time to flash LED1, which writes to
        // the console.
        atPrompt = () => System.Threading.Thread.Sleep(1300);
        Run(new[] { Old16 }, new string[0], "No");
        Assert.StartsWith("SDP-A: LED1", output);
    }

    [Fact]
    public void SaysSoWhenNoBoardQualifies()
    {
        Run(new[] { "SDP-C,16," + Rev349, "SDP-D,16,1,0,1,350,Jul 10 2011,09:15:00",
            "SDP-E,256,1,0,1,348,Aug 3 2012,09:00:00", "SDP-X,32,1,0,1,200,Feb 1 2010,08:00:00" }, new string[0]);
        Assert.Equal(new[] { "SdpFlashUpdater: No matching SDP's were found to update!" }, boxes);
    }

    [Fact]
    public void ReportsAFailedUpdateAndStops()
    {
        // A board already at revision 349 but built earlier: its old revision must not pass for success.
        atPrompt = () => Directory.Delete(dir, true);
        // Deleting the directory at the first prompt makes the flash write fail when it reads the
        // boards file. The third box must name the missing file, and no prompt follows for SDP-B.
        Run(new[] { "SDP-A,16,1,0,1,349,Jul 10 2011,09:15:00", Old256 }, new string[0], "Yes", "Yes");
        Assert.Equal(3, boxes.Count);
        Assert.Equal("SdpFlashUpdater: Error occured while updating, your board may not be working!", boxes[1]);
        Assert.Contains("boards.txt", boxes[2]);
    }
}
