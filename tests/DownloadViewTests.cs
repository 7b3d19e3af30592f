/*
 * Drives a real DownloadView window through reflection on its private controls, workers and event
 * handlers. A test first sets the BSL_USB_DEVICES variable to comma-separated VID:PID pairs, then
 * opens the window. It then picks a firmware option and starts an upload, and finally reads the
 * status box, label and progress bar. After each step Settle pumps the message loop until both
 * background workers are idle, so the ReportProgress and completion callbacks have run on the UI
 * thread before anything is asserted. Device arrival and removal are simulated by sending the
 * window's WndProc a device-change message.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BSL_USB_GUI;
using Xunit;

// Drives the real window; the devices in BSL mode are the stand-in's setting BSL_USB_DEVICES.
public class DownloadViewTests {

    /// <summary>
    /// The label text is compared exactly, including the two spaces on each side.
    /// </summary>
    const string NoDevice = "  No USB2ANY device found  ";

    static DownloadView Open(string devices) {
        // The variable is set before the window is built and shown, so the device scan that Settle
        // waits for already sees it.
        Environment.SetEnvironmentVariable("BSL_USB_DEVICES", devices);
        DownloadView view = new DownloadView();
        view.Show();
        Settle(view);
        return view;
    }

    static T Get<T>(DownloadView view, string field) {
        // Field names must match DownloadView's private fields exactly; a wrong name makes
        // GetField return null and the call fail.
        return (T)typeof(DownloadView).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(view);
    }

    static void Call(DownloadView view, string method, params object[] args) {
        // Invoke wraps any exception thrown by the handler in a TargetInvocationException.
        typeof(DownloadView).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(view, args);
    }

    // Pumps the message loop until both workers are done
    static void Settle(DownloadView view) {
        // The 20-second deadline ends the wait even if a worker never finishes. The do-while pumps
        // at least once, so queued messages are handled even when no worker is busy.
        DateTime deadline = DateTime.Now.AddSeconds(20);
        do {
            Application.DoEvents();
            Thread.Sleep(10);
        } while ((Get<BackgroundWorker>(view, "backgroundWorker1").IsBusy || Get<BackgroundWorker>(view, "backgroundWorkerCheckDevice").IsBusy) && DateTime.Now < deadline);
    }

    static void Choose(DownloadView view, string radioButton, string filename = "") {
        RadioButton radio = Get<RadioButton>(view, radioButton);
        radio.Checked = true;
        // Setting Checked alone is not relied on; the handler is called directly with the radio
        // button as sender.
        Call(view, "selectedRadioBtn", radio, null);
        Get<TextBox>(view, "filenameTextBox").Text = filename;
    }

    static string Upload(DownloadView view) {
        // The whole status log is returned, so tests can assert on the full sequence of lines.
        Call(view, "btnUpgrade_MouseClick", view, null);
        Settle(view);
        return Get<TextBox>(view, "statusBox").Text;
    }

    static void DeviceChange(DownloadView view, int wParam) {
        // 0x0219 is WM_DEVICECHANGE. The tests pass 0x8000 (device arrival) or 0x8004 (removal
        // complete) as wParam.
        Call(view, "WndProc", Message.Create(view.Handle, 0x0219, (IntPtr)wParam, IntPtr.Zero));
        Settle(view);
    }

    static string FirmwareFile(string text) {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void StartShowsTheVersions() {
        using (DownloadView view = Open(null)) {
            Version version = typeof(DownloadView).Assembly.GetName().Version;
            // The title is built from the assembly's major, minor and build numbers, without the
            // revision.
            Assert.Equal("USB2ANY Firmware Loader v" + version.Major + "." + version.Minor + "." + version.Build, view.Text);
            Assert.Equal("Default Firmware version (v1.0.0.0)", Get<RadioButton>(view, "radioButton1").Text);
        }
    }

    [Fact]
    public void CountsTheDevicesOfTheResourcesVidPid() {
        // Only the two 2047:0200 entries count; 1234:0200 has a different VID.
        using (DownloadView view = Open("2047:0200,2047:0200,1234:0200")) {
            Assert.Equal(" 2 USB2ANY devices are ready ", Get<Label>(view, "labelNumOfDevices").Text);
            Assert.True(Get<Button>(view, "btnUpgrade").Enabled);
        }
    }

    [Fact]
    public void DeviceChangeRescans() {
        using (DownloadView view = Open(null)) {
            Assert.Equal(NoDevice, Get<Label>(view, "labelNumOfDevices").Text);
            Assert.False(Get<Button>(view, "btnUpgrade").Enabled);
            Environment.SetEnvironmentVariable("BSL_USB_DEVICES", "2047:0200");
            DeviceChange(view, 0x8000);
            Assert.Equal(" 1 USB2ANY device is ready ", Get<Label>(view, "labelNumOfDevices").Text);
            Assert.True(Get<Button>(view, "btnUpgrade").Enabled);
            // A device that arrives during an upload is counted once the upload is done
            Environment.SetEnvironmentVariable("BSL_USB_DEVICES", "2047:0200,2047:0200");
            // The click is not settled, so the arrival message that follows reaches the window
            // while the upload worker is still busy.
            Call(view, "btnUpgrade_MouseClick", view, null);
            DeviceChange(view, 0x8000);
            Assert.Contains("Firmware upload done in ", Get<TextBox>(view, "statusBox").Text);
            Assert.Equal(" 2 USB2ANY devices are ready ", Get<Label>(view, "labelNumOfDevices").Text);
            Assert.True(Get<Button>(view, "btnUpgrade").Enabled);
            Environment.SetEnvironmentVariable("BSL_USB_DEVICES", null);
            DeviceChange(view, 0x8004);
            Assert.Equal(NoDevice, Get<Label>(view, "labelNumOfDevices").Text);
        }
    }

    [Fact]
    public void CloseClosesTheWindow() {
        DownloadView view = Open(null);
        Call(view, "btnClose_MouseClick", view, null);
        // Closing disposes the form, not just hides it.
        Assert.True(view.IsDisposed);
    }

    [Fact]
    public void ChoosingTheFirmwareTogglesBrowse() {
        using (DownloadView view = Open(null)) {
            Choose(view, "radioButton4");
            Assert.True(Get<Button>(view, "btnBrowse").Enabled);
            Choose(view, "radioButton1");
            Assert.False(Get<Button>(view, "btnBrowse").Enabled);
        }
    }

    [Fact]
    public void UploadsTheDefaultFirmware() {
        using (DownloadView view = Open("2047:0200")) {
            Assert.Contains("Firmware upload done in ", Upload(view));
            Assert.Equal(100, Get<ProgressBar>(view, "progressBar").Value);
        }
    }

    [Fact]
    public void UploadsAChosenFileOfTwoSegments() {
        // 300 bytes take two blocks
        string bytes = string.Join(" ", Enumerable.Range(0, 300).Select(i => (i % 256).ToString("X2")));
        using (DownloadView view = Open("2047:0200")) {
            // The image holds 300 bytes at 0x4400, plus 00 44 at 0xFFFE, which is the reset vector
            // 0x4400. That makes 302 bytes in two segments.
            Choose(view, "radioButton4", FirmwareFile("@4400\r\n" + bytes + "\r\n@FFFE\r\n00 44\r\nq\r\n"));
            string status = Upload(view);
            Assert.Contains("Writing 300 bytes at 0x4400\r\nWriting 2 bytes at 0xFFFE\r\nFirmware upload done in ", status);
            Assert.Equal(100, Get<ProgressBar>(view, "progressBar").Value);
        }
    }

    [Fact]
    public void InvalidFirmwareFilesAreRefused() {
        // Four files are refused: one has the non-hex byte "4G", one has data before any "@", one
        // has no word at 0xFFFE, and one has no "q" line.
        string[] files = { "@4400\r\n31 4G\r\nq\r\n", "31 40\r\n@FFFE\r\n00 44\r\nq\r\n", "@4400\r\n31 40\r\nq\r\n", "@FFFE\r\n00 44\r\n" };
        using (DownloadView view = Open("2047:0200")) {
            foreach (string file in files) {
                Choose(view, "radioButton4", FirmwareFile(file));
                Assert.Equal("Starting\r\nInvalid firmware file\r\n", Upload(view));
                Assert.True(Get<Button>(view, "btnUpgrade").Enabled);
            }
            // An empty filename gives a different message from a file that cannot be parsed.
            Choose(view, "radioButton4");
            Assert.Equal("Starting\r\nNo file specified\r\n", Upload(view));
        }
    }

    [Fact]
    public void FailedUploadsReportAndRescan() {
        using (DownloadView view = Open("2047:0200")) {
            // 0x100000 lies past the device's 20-bit memory
            Choose(view, "radioButton4", FirmwareFile("@FFFE\r\n00 44\r\n@100000\r\n01\r\nq\r\n"));
            // The reset vector is present, so parsing passes and the failure comes from the write
            // or CRC step of the second segment.
            Assert.EndsWith("Programming failed at address 0x100000\r\n", Upload(view));
            Assert.True(Get<Button>(view, "btnUpgrade").Enabled);
            Choose(view, "radioButton1");
            Environment.SetEnvironmentVariable("BSL_USB_DEVICES", null);
            // With no device listed, the default image parses but opening the device fails.
            Assert.Equal("Starting\r\nUnable to open the USB2ANY device\r\n", Upload(view));
            // After the failed upload the window has rescanned and now shows no device.
            Assert.Equal(NoDevice, Get<Label>(view, "labelNumOfDevices").Text);
        }
    }

}
