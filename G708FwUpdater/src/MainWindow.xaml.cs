/*
 * Waits for a USB HID device, asks it for its version and CPU with AT commands, and shows the
 * answers beside the details of a firmware file loaded by dialog or drag and drop. The flash
 * button is enabled only when the device's product, hardware and CPU text boxes match the file's.
 * Flashing sends the device into its DFU bootloader, polls for it with the programmer CLI under
 * bin, writes the firmware to an Intel HEX file and runs the CLI on it, streaming its output to
 * the log. The shared port, firmware and gravity fields carry state between these steps.
 * Background callbacks reach the UI only by posting to the context captured in the constructor.
 */
namespace G708FwUpdater
{
    using GFiwLib;
    using ISerialPorts;
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Ports;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Xaml;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Bound to writeLogLine, so background output can be posted to the UI thread and logged as
        /// a line.
        /// </summary>
        protected delegate void TextPublish(string text);

        protected TextPublish textPublish;
        private string workingDir = System.IO.Directory.GetCurrentDirectory();
        private ISerial port = ISerial.Dummy;
        /// <summary>
        /// UI context captured in the constructor and used by the process callbacks, which run off
        /// the UI thread.
        /// </summary>
        SynchronizationContext originalContext = null;
        private string version = " 1.01";
        /// <summary>
        /// Device firmware version as one weighted number; evaluateButtonsState compares it with
        /// the file's GetGravity.
        /// </summary>
        private int gravity = 0;
        private int maj = 0;
        private int min = 0;
        private int build = 0;
        string deviceName = string.Empty;

        GFirmware firmware = new GFirmware();

        public MainWindow()
        {
            InitializeComponent();
            this.Title += version;
            // The constructor runs on the UI thread, so this is the context that later Post calls
            // must target.
            originalContext = SynchronizationContext.Current;
            textPublish = new TextPublish(this.writeLogLine);
            this.Loaded += MainWindow_Loaded;

        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            autodetection();


            this.AllowDrop = true;

            // Add handlers for Drop events.
            this.PreviewDragEnter += new DragEventHandler(MainWindow_PreviewDragEnter);
            // Marking the tunnelling drag-over event handled stops child controls, such as the
            // text boxes, from handling the drag themselves.
            this.PreviewDragOver += new DragEventHandler(MainWindow_PreviewDragOver);
            this.PreviewDrop += new DragEventHandler(MainWindow_PreviewDrop);


        }

        /// <summary>
        /// Runs at load, after a disconnect and after a flash attempt; each run creates a fresh HID
        /// object and subscribes Hid_ConnectionChanged to it.
        /// </summary>
        protected async void autodetection()
        {
            (bool, HID.DeviceRecord) ans = (false, null);
            this.writeLogLine("_______________________________________________________________________________");
            this.writeLogLine("Looking for Soul devices...");
            // Polls every 50 ms on a pool thread so the UI stays responsive, and returns only once
            // a device is found.
            await Task.Run(() =>
            {
                do
                {
                    Thread.Sleep(50);
                    ans = find_hid();
                } while (!ans.Item1);

            });
            HID hid = new HID(ans.Item2);
            hid.Timeout = 250;
            // Synchronous mode with a 250 ms timeout is what the request/reply calls in getVer and
            // getPID run under.
            hid.Mode = RxMode.Synchronous;
            hid.ConnectionChanged += Hid_ConnectionChanged;
            await hid.Open();
        }


        /// <summary>
        /// Splits on CR and LF and drops the empty pieces, so "AT+PID\r\nX_Y_Z\r\n" becomes
        /// "AT+PID\rX_Y_Z\r", the shape parse expects.
        /// </summary>
        protected string cleanString(string str)
        {
            StringBuilder result = new StringBuilder();
            string[] parts = str.Split(new char[] { '\r', '\n' });
            
            for (int i = 0; i < parts.Length; i++)
            {
                if(parts[i].Length > 0)
                {
                    result.Append(parts[i]);
                    result.Append('\r');
                }
            }
            return result.ToString();
        }
        /// <summary>
        /// Uses '\r' as the line break, matching the rest of the log text; focusing and scrolling
        /// keep the newest line visible.
        /// </summary>
        protected void writeLogLine(string line)
        {
            logBox.Focus();
            this.logBox.AppendText(line + "\r");
            logBox.ScrollToEnd();
        }

        protected void writeLog(string line)
        {
            logBox.Focus();
            this.logBox.AppendText(line);
            logBox.ScrollToEnd();
        }

        /// <summary>
        /// Queries the version first and the PID only if the version got any reply, then recomputes
        /// the flash button from the filled-in boxes.
        /// </summary>
        protected async void querySoul(HID hid)
        {
            if(await getVer(hid))
            {
                await getPID(hid); 
                evaluateButtonsState();
            }
            else
            {
                writeLogLine("No Soul response");
            }
        }

        protected  async Task<bool> getVer(HID hid)
        {
            // Sends the command and waits up to 500 ms; an empty buffer is taken as no reply.
            ByteBuffer b = await hid.ReadPacket("AT+VERSTR\r", 500);
            if (b.Count > 0)
            {
                this.parse(this.cleanString(b.ToString()));
                return true;
            }
            return false;
        }
        protected async Task<bool> getPID(HID hid)
        {
            ByteBuffer b = await hid.ReadPacket("AT+PID\r", 500);
            if (b.Count > 0)
            {
                this.parse(this.cleanString(b.ToString()));
                return true;
            }
            return false;
        }


        /// <summary>
        /// Requires an open port and a valid firmware file, then compares device boxes with file
        /// boxes; the first mismatch logs a reason and leaves the button disabled.
        /// </summary>
        protected  void evaluateButtonsState()
        {
            bool enabled = port.IsOpen && firmware.IsValid();
            if(enabled)
            {
                if(!this.productBox.Text.Equals(this.f_productBox.Text))
                {
                    this.writeLogLine("Selected firmware file is not for Soul");
                    enabled = false;
                    flashButton.IsEnabled = enabled;
                    return; 
                }

                if (!this.hwBox.Text.Equals(this.f_hwBox.Text) || !this.cpuBox.Text.Equals(this.f_cpuBox.Text))
                {
                    this.writeLogLine("Selected firmware file is not for this Soul version");
                    enabled = false;
                    flashButton.IsEnabled = enabled;
                    return;
                }

                // An older file version only warns; flashing stays enabled.
                if (gravity > this.firmware.GetGravity())
                {
                    this.writeLog("WARNING, firmware file version is lower than Soul's current one...");
                }
            }


            flashButton.IsEnabled = enabled;
        }
        /// <summary>
        /// Expects the echoed command as the first CR-separated line and the reply as the second,
        /// e.g. "AT+VERSTR\rP_A_B_rev_2.3.15\r" routes "P_A_B_rev_2.3.15" to parseVERSTR.
        /// </summary>
        protected void parse(string data)
        {
            this.writeLog(data);
            string[] parts = data.Split(new char[] { '\r' });
            if(parts.Length > 1)
            {
                string command = parts[0];
                string result = parts[1];
                if(command.Equals("AT+VERSTR"))
                {
                    this.parseVERSTR(result);
                }
                else if(command.Equals("AT+PID"))
                {
                    if(result.Contains("UNKNOWN"))
                    {
                        this.writeLogLine("AT+PID command not recognized");
                        this.writeLogLine("Assuming early Soul RevH L433");
                        this.cpuBox.Text = "L433A";
                        // querySoul calls evaluateButtonsState right after this, which recomputes
                        // the button from the file match.
                        this.flashButton.IsEnabled = true;
                    }
                    else
                    {
                        // The CPU name is taken as the third '_'-separated field of the reply line.
                        string[] cpu = result.Split('_');
                        if(cpu.Length > 2)
                        {
                            this.cpuBox.Text = cpu[2];
                        }
                    }
                }
                else if(command.Equals("AT+DFU"))
                {
                    if(result.Contains("DFU OK"))
                    {
                        this.writeLogLine("DFU Command Invoked");
                    }
                    else
                    {
                        this.writeLogLine("Error invoking DFU");
                    }
                }
                else if(result.Contains("UNKNOWN"))
                {
                    this.writeLogLine("UNKNOWN COMMAND");
                }

            }
            else 
            {
                this.writeLogLine("Unexpected response, can't continue");
            }

        }
        /// <summary>
        /// Expects product_hw1_hw2_rev_major.minor.build; "P_A_B_rev_2.3.15" gives product "P",
        /// hardware "AB" and version 2.3.15.
        /// </summary>
        protected void parseVERSTR(string data)
        {
            string[] parts = data.Split('_');
            if (parts.Length > 4)
            {
                this.productBox.Text = parts[0];
                this.hwBox.Text = parts[1] + parts[2];
                if (parts[3].Equals("rev"))
                {
                    string[] num = parts[4].Split('.');
                    if (num.Length > 2)
                    {
                        // TryParse writes 0 to the field on failure, so a non-numeric part counts as 0.
                        int.TryParse(num[0], out this.maj);
                        int.TryParse(num[1], out this.min);
                        int.TryParse(num[2], out this.build);
                        // Weights the parts into one comparable number as GFirmware.GetGravity does,
                        // so 2.3.15 gives 2000000 + 3000 + 15 = 2003015.
                        this.gravity = this.maj * 1000000 + this.min * 1000 + this.build;
                        this.writeLogLine(String.Format("Firmware version: {0}.{1}.{2} ({3})", this.maj, this.min, this.build, this.gravity));
                        this.fwBox.Text = String.Format("{0}.{1}.{2}", this.maj, this.min, this.build);
                    }
                    else
                    {
                        this.writeLogLine("Expected 3-part version number.");
                    }
                }
                else
                {
                    this.writeLogLine("Version string part 3: " + parts[3] + " expected: rev");
                }
            }
            else if(parts.Length > 2)
            {
                this.writeLogLine("This looks like a Soul Rev H with Rev E firmware");
                this.maj = 3;
                this.min = 0;
                this.build = 0;
                this.gravity = this.maj * 1000000 + this.min * 1000 + this.build;
                this.fwBox.Text = String.Format("{0}.{1}.{2}", this.maj, this.min, this.build);
                this.productBox.Text = "SOUL";
                this.hwBox.Text = "REVH";
            }
            else
            {
                this.writeLogLine("Malformed version string received.");
            }
        }

        /// <summary>
        /// Returns the first device with the fixed ID pair; exceptions are swallowed so the polling
        /// loop in autodetection keeps retrying.
        /// </summary>
        protected  (bool, HID.DeviceRecord)  find_hid()
        {
            try
            {
                List<HID.DeviceRecord> devs = HID.GetHidDevices(0x0483, 0x5750);
                if (devs.Count > 0)
                {
                    HID.DeviceRecord dev = devs[0];
                    return (true, dev);
                }
            }
            catch (Exception)
            {
                Console.WriteLine("Detection exception");
            }

            return (false, null);
        }

        private void Hid_ConnectionChanged(object sender, ConnectionResponse r)
        {

            HID dev = (HID)sender;
            // Set on disconnect too, so port.IsOpen in evaluateButtonsState reflects the latest
            // HID object.
            this.port = dev;

            if (r.Result)
            {
                deviceName = dev.ToString();
                this.portBox.Text = dev.ToString();
                this.writeLogLine(dev.ToString() + " Connected");
                this.querySoul(dev);
            }
            else
            {
                this.portBox.Text = "No Connection";
                productBox.Text = "N/A";
                hwBox.Text = "N/A";
                cpuBox.Text = "N/A";
                fwBox.Text = "N/A";
                this.writeLogLine(dev.ToString() + " Disconnected");
                this.writeLogLine("_______________________________________________________________________________");
                // Detaches this handler from the dead HID object before autodetection subscribes a
                // new one.
                dev.ConnectionChanged -= Hid_ConnectionChanged;
                autodetection();
            }

        }

        private void flashButtonClick(object sender, RoutedEventArgs e)
        {
            flashFirmware();
        }

        private void loadButtonClick(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fd = new OpenFileDialog
            {
                Filter = "Contoso Firmware Files (*.gfw)| *.gfw"
            };

            // ShowDialog returns a nullable bool, so only an explicit confirm loads the file.
            if (fd.ShowDialog() == true)
            {
                this.loadFirmware(fd.FileName);
            }
        }

        protected void loadFirmware(string fname)
        {
            // No line break here, so the result message logged at the end of loadFirmware lands on
            // the same line.
            this.writeLog("Trying to load: " + Path.GetFileName(fname) + "... ");
            // Replaced before loading, so a failed load leaves no earlier file's data in firmware.
            this.firmware = new GFirmware();
            (bool, string) ans = this.firmware.Load(fname);
            if (ans.Item1)
            {
                this.fileBox.Text = fname;
                this.f_cpuBox.Text = firmware.MCU.ToString();
                this.f_fwBox.Text = firmware.Major + "." + firmware.Minor + "." + firmware.Build;
                this.f_productBox.Text = firmware.Product.ToString();
                this.f_hwBox.Text = firmware.Revision;

            }
            else
            {
                this.fileBox.Text = "N/A";
                this.f_cpuBox.Text = "N/A";
                this.f_fwBox.Text = "N/A";
                this.f_productBox.Text = "N/A";
                this.f_hwBox.Text = "N/A";
            }
            // Rechecked on success and failure, so a failed load disables flashing.
            this.evaluateButtonsState();
            writeLogLine(ans.Item2);
        }

        private void MainWindow_PreviewDragOver(object sender, DragEventArgs e)
        {
            e.Handled = true;
        }

        private void MainWindow_PreviewDrop(object sender, DragEventArgs e)
        {
            // Check if the Dataobject contains fileDrop
            var files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
            // Only the first dropped file is used.
            if (files != null && files.Length != 0)
            {
                this.loadFirmware(files[0]);
            }
        }

        private void MainWindow_PreviewDragEnter(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.Copy;
        }
        /// <summary>
        /// The button stays disabled throughout; detection restarts either on failure here or in
        /// Flash_Exited once the programmer exits.
        /// </summary>
        protected async void flashFirmware()
        {
            int retries = 5;
            bool dfuok = false;
            this.writeLogLine("Invoking STM32 DFU Bootloader");
            this.flashButton.IsEnabled = false;
            loadButton.IsEnabled = false;
            // Entering the bootloader drops the HID device, and without this the disconnect
            // handler would restart detection in the middle of flashing.
            this.port.ConnectionChanged -= Hid_ConnectionChanged;
            this.portBox.Text = "No Connection";
            productBox.Text = "N/A";
            hwBox.Text = "N/A";
            cpuBox.Text = "N/A";
            fwBox.Text = "N/A";
            // The reply is ignored; success is judged only by whether a DFU device then answers
            // TestDFU.
            await port.ReadPacket("AT+DFU\r", 200);
            // Post-decrement gives six attempts in all: retries checks 5 down to 1 continue the
            // loop, and the check at 0 ends it, each failed attempt followed by a 750 ms wait.
            do
            {
                dfuok = await this.TestDFU();
                if (dfuok)
                {
                    break;
                }
                this.writeLogLine("Waiting for USB re-enumeration");
                await Task.Delay(750);
            }
            while (retries-- > 0);
            if (dfuok)
            {
                this.writeLogLine("Flashing new firmware");

                string hexfilename = Path.Combine(this.workingDir, "hex.hex");
                // The loaded firmware is written as Intel HEX into the working directory captured
                // at startup, which the programmer reads.
                this.firmware.ToIntelHex(hexfilename);

                string flasher = Path.Combine(this.workingDir, "bin", "STM32_Programmer_CLI.exe");
                StringBuilder cmd = new StringBuilder();
                cmd.Append("-c port=usb1 -q -w ");
                cmd.Append('"').Append(hexfilename).Append('"');
                cmd.Append(" -V -s 0x08000000");
                Process flash = new Process();
                // Only starts the programmer; the await ends once it is running, and its
                // completion is handled in Flash_Exited.
                await Task.Run(() =>
                {
                    flash.StartInfo.FileName = flasher;
                    flash.StartInfo.Arguments = cmd.ToString();
                    flash.StartInfo.CreateNoWindow = true;
                    flash.StartInfo.RedirectStandardOutput = true;
                    flash.StartInfo.RedirectStandardError = true;
                    flash.StartInfo.UseShellExecute = false;
                    // Needed for the Exited event to be raised at all.
                    flash.EnableRaisingEvents = true;

                    flash.OutputDataReceived += Flash_OutputDataReceived;
                    flash.ErrorDataReceived += Flash_OutputDataReceived;
                    flash.Exited += Flash_Exited;

                    flash.Start();
                    // Asynchronous reading works only because both streams were redirected above.
                    flash.BeginOutputReadLine();
                    flash.BeginErrorReadLine();

                });
            }
            else
            {
                this.writeLogLine("Couldn't find a ST DFU device");
                this.writeLogLine("************Maybe DFU Driver is missing************");
                this.writeLogLine("Please:");
                this.writeLogLine("-Disconnect Soul from USB");
                this.writeLogLine("-Close App");
                this.writeLogLine("-Install DFU Driver");
                this.writeLogLine("-Try Again");
                loadButton.IsEnabled = true;
                autodetection();
            }
        }

        /// <summary>
        /// Raised off the UI thread, so handlers are detached here and all UI work, including
        /// restarting detection and the result box, is posted to the captured context.
        /// </summary>
        private void Flash_Exited(object sender, EventArgs e)
        {
            Process flash = (Process)sender;
            flash.OutputDataReceived -= Flash_OutputDataReceived;
            flash.ErrorDataReceived -= Flash_OutputDataReceived;
            Console.WriteLine("Process result " + flash.ExitCode);
            flash.Exited -= Flash_Exited;
            this.originalContext?.Post(s =>
            {

                this.loadButton.IsEnabled = true;
                this.autodetection();
                if(flash.ExitCode == 0)
                {
                    System.Windows.MessageBox.Show(deviceName + "\rupdated suceesfully");
                }
                else
                {
                    System.Windows.MessageBox.Show(deviceName + "\rupdate failed");
                }
                flash.Dispose();
            }, null);

        }

        /// <summary>
        /// Skips null, which marks the end of the stream, and one-character lines; each kept line
        /// is posted to the UI thread.
        /// </summary>
        private void Flash_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            string txt = e.Data;
            if (txt != null && txt.Length > 1)
            {
                this.originalContext?.Post(s =>
                {
                    this.textPublish?.Invoke(e.Data);
                }, null);
            }
        }

        /// <summary>
        /// Runs the programmer with only a connect argument and treats exit code 0 as a DFU device
        /// being present; the 255 default and any exception, such as a missing executable, both
        /// yield false, with the exception message posted to the log.
        /// </summary>
        protected async Task<bool> TestDFU()
        {
            try
            {
                int result = 255;
                using Process dfu = new Process();
                string flasher = Path.Combine(this.workingDir, "bin", "STM32_Programmer_CLI.exe");
                dfu.StartInfo.FileName = flasher;
                dfu.StartInfo.Arguments = "-c port=usb1";
                dfu.StartInfo.CreateNoWindow = true;
                dfu.StartInfo.UseShellExecute = false;
                await Task.Run(() =>
                {
                    dfu.Start();
                    dfu.WaitForExit();
                    result = dfu.ExitCode;
                });
                return result == 0;
            }
            catch (Exception e)
            {
                this.originalContext?.Post(s =>
                {
                    this.textPublish?.Invoke(e.Message + "\r");
                }, null);
            }
            return false;
        }
    }
}
