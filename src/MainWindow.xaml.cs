using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Net;
using System.Net.Http;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Threading;
using SydetoTrainerLib;
using InterfaceTest.Extensions;

namespace InterfaceTest
{
	public partial class MainWindow : Window
	{
        private bool HardwareComm { get; set; } = false;
        private bool SoftwareComm { get; set; } = false;
        private bool Ocx { get; set; } = false;
        private bool Service { get; set; } = false;
        private bool Bugging { get; set; } = false;

        private const int CE_COMMOK = 61;
        private const string DesktopServer = "http://127.0.0.1:8080/interface.aspx";

        public MainWindow()
        {
            Bugging = false;

            // InitializeComponent must preceed any loaded event!
            this.Loaded += loaded;
            InitializeComponent();
        }
        private void loaded(object sender, RoutedEventArgs e)
        {
            try
            {
				// Display app version at head of Windows box
				var ver = Assembly.GetExecutingAssembly().GetName().Version;
                textWindowsResults.AppendText("Interface Test Version: " + ver + "\r\n");

                var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).Replace(" (x86)","");    // On 32-bit Window will be different for 64x
                var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);    // On 32-bit may be null

                // Get computer name
                var key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\ComputerName\\ActiveComputerName");
                textWindowsResults.AppendText("Computer: " + (String)key.GetValue("ComputerName") + "\r\n");
                textWindowsResults.AppendText("User: " + Environment.UserName + "\r\n");

                // OS Version
                key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion");
                textWindowsResults.AppendText("Product: " + (String)key.GetValue("ProductName") + "\r\n");
                textWindowsResults.AppendText("Version: " + (String)key.GetValue("ReleaseId") + "\r\n");
                textWindowsResults.AppendText("Build: " + (String)key.GetValue("CurrentBuild") + "." + (int)key.GetValue("UBR"));
                textWindowsResults.AppendText(",  " + (String)key.GetValue("BuildBranch") + "\r\n");
                textWindowsInfo.Text = (String)key.GetValue("ProductName") + "  " + (String)key.GetValue("ReleaseId");

				// .NET Framework 4.x Version
				String dotNetFullInstalledVersion = "Not detected";
                key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full");
                if (key != null && key.GetValue("Release") != null)
                {
                    int v = (int)key.GetValue("Release");
                    if (v >= 528040)        // .NET Framework 4.8 or later
                        dotNetFullInstalledVersion = "4.8 or later";
                    else if (v >= 461808)  // Windows 10 May 2019 or later
                        dotNetFullInstalledVersion = "4.7.2";
                    else if (v >= 461308)  // Windows 10 Creators Update (version 1703) or later
                        dotNetFullInstalledVersion = "4.7.1";
                    else if (v >= 460798)  // Windows 10 Anniversary Update (version 1607) or later
                        dotNetFullInstalledVersion = "4.7";
                    else if (v >= 394802)  // Other Windows operating systems
                        dotNetFullInstalledVersion = "4.6.2";
                    else if (v >= 394254)  // Windows? 10 November Update version 1511
                        dotNetFullInstalledVersion = "4.6.1";
                    else if (v >= 393295)  // Windows 10 first release
                        dotNetFullInstalledVersion = "4.6";
                    else if (v >= 379893)  // Windows 8.1
                        dotNetFullInstalledVersion = "4.5.2";
                    else if (v >= 378675)  // Windows 8.1
                        dotNetFullInstalledVersion = "4.5.1";
                    else if (v >= 378389)  // Windows 8, Server 2012
                        dotNetFullInstalledVersion = "4.5";
                }
                textWindowsResults.AppendText(".NET Framework: " + dotNetFullInstalledVersion + "\r\n");


				// .NET Core 3.1 and above version. Note,  .NET core versions are folder based and therefore side-by-side installations.
				// This will pull the last highest version number
				String dotNetCoreInstalledVersion = "Not detected";
                var path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\dotnet\\shared\\Microsoft.NetCore.App";
                if (Directory.Exists(path))
                {
                    dotNetCoreInstalledVersion = Directory.GetDirectories(path, "*.*", SearchOption.TopDirectoryOnly).OrderBy(s => s).LastOrDefault();

                    // Remove extended part, beginning with "-" (e.g., C:\Program Files\dotnet\shared\Microsoft.NetCore.App\7.0.13-servicing.23613.12
                    dotNetCoreInstalledVersion = dotNetCoreInstalledVersion.Substring(path.Length + 1);
                    if (dotNetCoreInstalledVersion.IndexOf("-") > 0)
                        dotNetCoreInstalledVersion = dotNetCoreInstalledVersion.Substring(0, dotNetCoreInstalledVersion.IndexOf("-"));
                }
                textWindowsResults.AppendText(".NET Core: " + dotNetCoreInstalledVersion + "\r\n");

				// IE Version
                key = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Internet Explorer");
                String ieVersion = (string)key.GetValue("svcVersion");
                if (ieVersion == null)
                    ieVersion = (string)key.GetValue("Version");
                textWindowsResults.AppendText("IE Version: " + (ieVersion ?? "Not Installed") + "\r\n");

				// Edge version
                String edgeVersion = null;
				key = Registry.LocalMachine.OpenSubKey("Software\\Clients\\StartMenuInternet\\Microsoft Edge\\shell\\open\\command");
				if (key != null)
				{
					var edgePath = ((string)key.GetValue("")).Trim('"');
					if (File.Exists(edgePath))
						edgeVersion = FileVersionInfo.GetVersionInfo(edgePath).FileVersion;
				}
				textWindowsResults.AppendText("Edge Version: " + (edgeVersion ?? "Not Installed") + "\r\n");

				// Edge Dev version
				String edgeDevVersion = null;
				var edgeDevPath = programFilesX86 + "\\Microsoft\\Edge Dev\\Application\\msedge.exe";
				if (File.Exists(edgeDevPath))
				{
					edgeDevVersion = FileVersionInfo.GetVersionInfo(edgeDevPath).FileVersion;

				}
				textWindowsResults.AppendText("Edge Dev Version: " + (edgeDevVersion ?? "Not Installed") + "\r\n");

				// Chrome version
				String chromeVersion = null;
                key = Registry.LocalMachine.OpenSubKey("Software\\Wow6432Node\\Google\\Update\\Clients");
                if (key == null)
                    key = Registry.CurrentUser.OpenSubKey("Software\\Wow6432Node\\Google\\Update\\Clients");
                if (key == null)
                    key = Registry.LocalMachine.OpenSubKey("Software\\Google\\Update\\Clients");
                if (key == null)
                    key = Registry.CurrentUser.OpenSubKey("Software\\Google\\Update\\Clients");
                if (key != null)
                {
                    var names = key.GetSubKeyNames();
                    foreach (String name in names)
                    {
                        var value = key.OpenSubKey(name).GetValue("name");
                        if (value != null && ((string)value).StartsWith("Google Chrome"))
                        {
                            chromeVersion += (chromeVersion == null ? "" : "; ") + ((string)value).Replace("Google Chrome","").Trim() + " " + (string)key.OpenSubKey(name).GetValue("pv");
                        }

                    }
                }
                textWindowsResults.AppendText("Chrome: " + (chromeVersion ?? "Not installed") + "\r\n");

				// Firefox version
				String firefoxVersion = null;
                var firefoxPath = programFiles + "\\Mozilla Firefox\\firefox.exe";
                if (File.Exists(firefoxPath))
                {
                    firefoxVersion = FileVersionInfo.GetVersionInfo(firefoxPath).FileVersion;
                }
                textWindowsResults.AppendText("Firefox Version: " + (firefoxVersion ?? "Not Installed") + "\r\n");


                // OCX installed?
                key = Registry.ClassesRoot.OpenSubKey("CLSID\\{72F9A46E-2B3E-4FD1-82B2-49F1B70832E2}");
                string ocxVersion = "";
                if (key != null) 
                { 
                    ocxVersion = FileVersionInfo.GetVersionInfo((string)key.OpenSubKey("InprocServer32").GetValue("")).FileVersion;
                }
                textWindowsResults.AppendText("Sydeto Trainer OCX: " + (key == null ? "Not installed" : "Installed  " + ocxVersion) + "\r\n");
                Ocx = key != null;

                // Service installed and running?
                var srvc = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == "TrainerService");
                string serviceVersion = "";
                if (srvc != null)
                {
                    var serviceKey = Registry.LocalMachine.OpenSubKey("system\\CurrentControlSet\\services\\" + srvc.ServiceName);
                    serviceVersion = FileVersionInfo.GetVersionInfo(((string)serviceKey.GetValue("ImagePath")).Trim('"')).FileVersion;
                }
                textWindowsResults.AppendText("Sydeto Trainer Service: " + (srvc == null ? "Not installed" : (srvc.Status != ServiceControllerStatus.Running ? "Not running" : "Running") + "  " + serviceVersion) + "\r\n");
                Service = srvc != null && srvc.Status == ServiceControllerStatus.Running; 
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unknown Error [1001]: " + ex.FullMessage());
            }
        }

        private async void buttonTest_Click(object sender, RoutedEventArgs e)
        {
            buttonTest.IsEnabled = false;
            textHardwareResults.Background = null;
            textResults.Clear();
            textSendCode.Clear();

            // Test OCX only? software OCX and Service? Desktop Server and Service? 
            bool useOcx = Ocx;
            bool useService = Service;
            switch ((string)buttonTest.Tag)
            {
                case "ocx":
                    useService = false;
                    break;
                case "service":
                    useOcx = false;
                    break;
                case "both":
                    break;
            }
            try
            {
                // Step 1: Hardware Comm
                HardwareComm = false;
                buttonHardwareTest_Click(null, null);
                if (!HardwareComm)
                    textResults.Text = "Hardware communications failed!";
                else
                {
                    textResults.Text = "Hardware communications succeeded!\r\n";

                    SoftwareComm = false;
                    if (!useOcx && !useService)
                    {
                        textResults.AppendText("No software interface available!");
                    }
                    else
                    {
                        if (useOcx && useService)                    // Use both OCX and Service
                        {
                            var statusOcx = checkOcx() ? 0 : 1;
                            Thread.Sleep(5000);
                            var statusService = await checkService(true);
                            SoftwareComm = statusOcx == 0 && statusService;
                            textResults.AppendText(SoftwareComm ? "OCX and Service Succeeded!" : "Software interface failed!");
                        }
                        else if (useOcx)
                        {
                            SoftwareComm = checkOcx();
                            textResults.AppendText(SoftwareComm ? "OCX succeeded!" : "OCX failed!");
                        }
                        else if (useService)
                        {
                            var statusService = await checkService(true);
                            SoftwareComm = statusService;
                            textResults.AppendText(SoftwareComm ? "Service succeeded!" : "Service failed!");
                        }

                        if (!useService)
                        {
                            var statusService = await checkService(false);
                            SoftwareComm = statusService;
                            textResults.AppendText(SoftwareComm ? "\r\nDesktop Server succeeded!" : "\r\nDesktop Server failed!");
                        }
                    }
                }
                textResults.Background = new SolidColorBrush(HardwareComm && SoftwareComm ? Color.FromRgb(0xee, 0xff, 0xee) : Color.FromRgb(0xff, 0xee, 0xee));

                // Send results
                buttonSend_Click(null, null);
                textSendCode.Text = textCode.Text;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unknown Error [4001]: " + ex.FullMessage());
            }

			buttonTest.IsEnabled = true;
        }

        private void textSendCode_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (buttonTest.IsEnabled)
            {
                var text = "Windows\r\n-------\r\n" + textWindowsResults.Text + "\r\n\r\n" + "HARDWARE\r\n---\r\n" + textHardwareResults.Text + "\r\n\r\n" + "SOFTWARE\r\n---\r\n" + textSoftwareResults.Text + "\r\n\r\n";

                Clipboard.SetText(text);
                MessageBox.Show(text);
            }
        }

        private void enableButtons(bool enable)
        {
            buttonHardwareTest.IsEnabled = enable;
            buttonSoftareTest.IsEnabled = enable;
            buttonCopy.IsEnabled = enable;
            buttonSend.IsEnabled = enable;
        }

        private void buttonHardwareTest_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                enableButtons(false);
                textHardwareResults.Clear();

                // Start with USB port first (Sydeto will get this fist unless others are open
                if (apiCheckPort(0))
                {
                    HardwareComm = true;
                    textHardwareResults.Background = new SolidColorBrush(Color.FromRgb(0xee, 0xff, 0xee));
                    enableButtons(true);
                    return;
                }

                // Check COM ports
                var ports = getPorts(true);
                foreach (String p in ports)
                {
                    var port = int.Parse(p.Substring(3));

                    // Test communications for this port
                    if (apiCheckPort(port))
                    {
                        HardwareComm = true;
                        textHardwareResults.Background = new SolidColorBrush(Color.FromRgb(0xee, 0xff, 0xee));
                        enableButtons(true);
                        return;
                    }
                }

                // Failed to communicate with any port
                textHardwareResults.Background = new SolidColorBrush(Color.FromRgb(0xff, 0xee, 0xee));
                enableButtons(true);
            }
            catch (Exception ex)
            {
                appendText(textHardwareResults, "Unknown Error [2001]: " + ex.FullMessage() + "\r\n");
            }
        }

        private bool apiCheckPort(int port)
        {
            appendText(textHardwareResults, (port == 0 ? "USB" : "COM" + port) + "\r\n");

            var trainerInterface = new TrainerInterface(port);
            if (port == 0)
            {
                appendText(textHardwareResults, "  FindDevice: ");
                if (trainerInterface.FindTrainerDevice(2, 0))
                    appendText(textHardwareResults, "Succeeded! (130 series)\r\n");
                else if (trainerInterface.FindTrainerDevice(3, 0))
                    appendText(textHardwareResults, "Succeeded! (110 series)\r\n");
                else if (trainerInterface.FindTrainerDevice(4, 0))
                    appendText(textHardwareResults, "Succeeded! (360 series)\r\n");
                else
                {
                    appendText(textHardwareResults, "Failed to communicate!\r\n");
                    return false;
                }
            }
            if (!apiCommCheck(trainerInterface.StartCai(), "StartCai"))
                return false;

            apiCommCheck(trainerInterface.EndCai(), "EndCai");
            if (apiCommCheck(trainerInterface.ReadModel(), "ReadModel"))
                appendText(textHardwareResults, "      Model: " + (trainerInterface.SubModel == 5 ? "130ST [" + trainerInterface.VersionEx + "]" : "130E") + "\r\n");

            appendText(textHardwareResults, "\r\n");
            return true;
        }

        private bool apiCommCheck(bool result, string function)
        {
            appendText(textHardwareResults, "  " + function + ": ");
            if (!result)
            {
                appendText(textHardwareResults, "Failed to communicate!\r\n");
                return false;
            }
            appendText(textHardwareResults, "Succeeded!\r\n");
            return true;
        }

        private void appendText(TextBox textBox, String text)
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Render, new Action(() => { textBox.AppendText(text); }));
        }

        private List<String> getPorts(bool asc)
        { 
            List<String> ports = new List<string>();
            var key = Registry.LocalMachine.OpenSubKey("Hardware\\DeviceMap\\SerialComm");
            var names = key.GetValueNames();
            foreach (var name in names)
            {
                if (key.GetValueKind(name) == RegistryValueKind.String)
                {
                    var port = (string)key.GetValue(name);
                    if (port.StartsWith("COM"))
                        ports.Add(port);
                }
            }
            ports =  (asc ? ports.OrderBy(p => p) : ports.OrderByDescending(p => p)).ToList();

            return ports;
        }
        private async void buttonSoftwareTest_Click(object sender, RoutedEventArgs e)
        {
            enableButtons(false);
            textSoftwareResults.Clear();

            var ocxStatus = checkOcx() ? 0 : 1;
            Thread.Sleep(5000);
            var serviceStatus = await checkService(true);
            textSoftwareResults.Background = new SolidColorBrush(ocxStatus == 0 || serviceStatus ? Color.FromRgb(0xee, 0xff, 0xee) : Color.FromRgb(0xff, 0xdd, 0xdd));
            enableButtons(true);

        }
        private bool checkOcx()
        {
            appendText(textSoftwareResults, "OCX\r\n");
            try
            {
                SydetoTrainerLib.Echo ocx = null;
                try
                {
                    ocx = (SydetoTrainerLib.Echo)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("72F9A46E-2B3E-4FD1-82B2-49F1B70832E2")));
                }
                catch (Exception ex)
                {
                    appendText(textSoftwareResults, "Unknown Error [3001]: Unable to load nidatrainer.ocx!  " + ex.FullMessage() + "\r\n");
                    return false;
                }
                try
                {
                    ocx.Address = 0;
                    if (!ocxCommCheck(ocx.HuntPort(), "  HuntPort"))
                        return false;

                    // What port did it hunt?
                    var nidatrainerRegistryKey = Registry.CurrentUser.OpenSubKey("Software\\SydetoCorp\\Controls\\Cai\\SydetoTrainer\\Immediate");
                    var port = (int)nidatrainerRegistryKey.GetValue("M130Port_" + ocx.Address);
                    appendText(textSoftwareResults, "    Port: " + (port == 0 ? "USB" : "COM" + port) + "\r\n");

                    if (!ocxCommCheck(ocx.StartCai(), "  StartCai"))
                        return false;

                    if (!ocxCommCheck(ocx.EndCai(), "  EndCai"))
                        return false;

                    appendText(textSoftwareResults, "  All communications succeeded!\r\n");
                }
                catch (Exception ex)
                {
                    appendText(textSoftwareResults, "  Unknown Error: [3002]:  " + ex.FullMessage() + "\r\n");
                    return false;
                }
            }
            catch (Exception ex)
            {
                appendText(textSoftwareResults, "  Unknown Error: [3006]:  " + ex.FullMessage() + "\r\n");
                return false;
            }
            return true;
        }
        private async Task<bool> checkService(bool serviceVersion)
        {
            appendText(textSoftwareResults, "Service\r\n");
            try
            {
                if (serviceVersion)
                {
                    var srvc = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == "TrainerService");
                    if (srvc == null)
                    {
                        appendText(textSoftwareResults, "  Sydeto Trainer Service was not found!\r\n");
                        return false;
                    }
                    if (srvc.Status != ServiceControllerStatus.Running)
                    {
                        appendText(textSoftwareResults, "  Sydeto Trainer Service is not running!\r\n");
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                appendText(textSoftwareResults, " Unknown Error [3501]:  " + ex.FullMessage() + "\r\n");
                return false;
            }
            try
            {
                var client = new HttpClient();
                var command = "<?xml version=\"1.0\" ?><document><commands type=\"130E\">";
                command += "<command action=\"startcai\" address=\"0\" />";
                command += "</commands></document>";

                // Communications
                var response = await client.PostAsync(DesktopServer, new StringContent(command));

                XElement results = XElement.Parse(await response.Content.ReadAsStringAsync());
                if (!ocxCommCheck(int.Parse(results.Element("response").Value), "  StartCai"))
                {
                    client.Dispose();
                    return false;
                }

                Thread.Sleep(500);
                command = command.Replace("startcai", "endcai");
                response = await client.PostAsync(DesktopServer, new StringContent(command));

                results = XElement.Parse(await response.Content.ReadAsStringAsync());
                if (!ocxCommCheck(int.Parse(results.Element("response").Value), "  EndCai"))
                {
                    client.Dispose();
                    return false;
                }
                appendText(textSoftwareResults, "  All communications succeeded!\r\n");
                client.Dispose();
            }
            catch (Exception ex)
            {
                appendText(textSoftwareResults, "  Unknown Error [3502]: " + ex.FullMessage() + "\r\n");
                return false;
            }
            return true;
        }
        private bool ocxCommCheck(int result, string function)
        {
            appendText(textSoftwareResults, function + ": ");
            if (result != CE_COMMOK)
            {
                appendText(textSoftwareResults, "Failed to communicate!\r\n");
                textSoftwareResults.Background = new SolidColorBrush(Color.FromRgb(0xff, 0xee, 0xee));
                return false;
            }
            appendText(textSoftwareResults, "  Succeeded!\r\n");
            return true;
        }

        private void buttonCopy_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText("Windows\r\n-------\r\n" + textWindowsResults.Text + "\r\n\r\n" + "HARDWARE\r\n---\r\n" + textHardwareResults.Text + "\r\n\r\n" + "SOFTWARE\r\n---\r\n" + textSoftwareResults.Text + "\r\n\r\n");
        }

        private void buttonBrowserTest_Click(object sender, RoutedEventArgs e)
        {
            textBrowserResults.Clear();
            appendText(textBrowserResults, DesktopServer + "\r\n");
            webTest.Navigate(DesktopServer);
        }

        private void webTest_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            // On failure the browser loads its own error page instead of the one asked for
            bool loaded = new Uri(DesktopServer).Equals(e.Uri);
            appendText(textBrowserResults, loaded ? "Succeeded!\r\n" : "Failed to communicate!\r\n");
            textBrowserResults.Background = new SolidColorBrush(loaded ? Color.FromRgb(0xee, 0xff, 0xee) : Color.FromRgb(0xff, 0xee, 0xee));
        }
   
        private void buttonSend_Click(object sender, RoutedEventArgs e)
        {
            // Send results
            var key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\ComputerName\\ActiveComputerName");
            String computerName = (String)key.GetValue("ComputerName");
            string results = "Windows\r\n-------\r\n" + textWindowsResults.Text + "\r\n\r\n" + "HARDWARE\r\n---\r\n" + textHardwareResults.Text + "\r\n\r\n" + "SOFTWARE\r\n---\r\n" + textSoftwareResults.Text + "\r\n\r\n";
            results = results.Replace("<", "&lt;").Replace(">", "&gt;");
            results = results.Replace("\r\n", "\\r\\n");

            HttpWebRequest wb = (HttpWebRequest)WebRequest.Create("https://results.example/interfacetest/collector.aspx?" + DateTime.Now.ToString().Replace("/", "@"));
            wb.Method = "GET";
            wb.Headers.Add("data", results);
            wb.Headers.Add("computername", computerName);
            try
            {
                Stream rs = wb.GetResponse().GetResponseStream();
                StreamReader sr = new StreamReader(rs);
                string content = sr.ReadToEnd();
                textCode.Text = content;
                sr.Close();
                rs.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Send failed! " + ex.FullMessage());
                textCode.Text = "Failed";
            }
        }

        private void buttonTest_MouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            switch ((string)buttonTest.Tag)
            {
                 case "both":
                    buttonTest.Tag = "ocx";
                    buttonTest.Content = "OCX";
                    break;
                case "ocx":
                    buttonTest.Tag = "service";
                    buttonTest.Content = "Service";
                    break;
                case "service":
                    buttonTest.Tag = "both";
                    buttonTest.Content = "Test";
                    break;
            }
        }
    }
}
