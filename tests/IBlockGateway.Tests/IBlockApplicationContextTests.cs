/*
 * Drives the tray application end to end. A class fixture starts a Python HTTP server on a free
 * port, and each test points the registry's service_url at it. Each test also gives the device
 * watcher a fresh temp folder and builds an IBlockApplicationContext. A device is plugged or
 * unplugged by writing or deleting a file in that folder. Private fields and handlers are reached
 * by reflection. Parallel runs are disabled because the tests share the registry key, the
 * USB_DEVICES variable and the UI thread's message loop.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace iBlockGateway.Tests
{
  /// <summary>
  /// Starts the DeviceHive server stand-in on a free port and points the service_url setting at it.
  /// </summary>
  public class ServerFixture : IDisposable
  {
    /// <summary>
    /// The REST base URL; RestfulDeviceService appends "/device/{id}" to it for registration.
    /// </summary>
    public readonly string ServiceUrl;
    private readonly Process server;

    public ServerFixture()
    {
      // Binding port 0 lets the system pick an unused port, which is released again before the
      // server binds it.
      int port = FreePort();
      string root = AppDomain.CurrentDomain.BaseDirectory;
      // Walks up from the test output folder until the script is found; if no ancestor holds it,
      // GetDirectoryName yields null and Path.Combine throws.
      while (!File.Exists(Path.Combine(root, "stubs", "devicehive-server.py"))) { root = Path.GetDirectoryName(root); }
      server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(root, "stubs", "devicehive-server.py") + "\" " + port) { UseShellExecute = false });
      ServiceUrl = "http://127.0.0.1:" + port + "/api/rest";
      // Polls at most 50 times, 100 ms apart, so it waits about 5 seconds; if the server never
      // listens, the constructor still returns and later requests fail.
      for (int i = 0; i < 50 && !Listening(port); i++) { System.Threading.Thread.Sleep(100); }
    }

    public static int FreePort()
    {
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      int port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      return port;
    }

    private static bool Listening(int port)
    {
      try { using (new TcpClient("127.0.0.1", port)) { return true; } }
      catch (SocketException) { return false; }
    }

    public void Dispose()
    {
      server.Kill();
    }
  }

  public class IBlockApplicationContextTests : IClassFixture<ServerFixture>, IDisposable
  {
    private const string DeviceFile = "0483_5740";
    // Mono's registry drops the values of a path's open keys when one of its keys is finalized: keep gateways alive
    private static readonly List<object> KeptAlive = new List<object>();
    private readonly ServerFixture server;
    private readonly string usbDevices = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    /// <summary>
    /// The tests write their settings here under HKLM, the same key that the gateway reads.
    /// </summary>
    private readonly RegistryKey iblockKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\IBlock");
    private IBlockApplicationContext context;

    public IBlockApplicationContextTests(ServerFixture server)
    {
      this.server = server;
      // Resets the URL for each test, because ServerDownShowsTheErrorAsTooltip overwrites it with
      // one nothing listens on.
      iblockKey.SetValue("service_url", server.ServiceUrl);
      // each test watches its own device folder, so that the contexts of other tests hear nothing
      Directory.CreateDirectory(usbDevices);
      // USBClass reads this variable on every lookup and when registering, so the next context
      // sees this test's folder.
      Environment.SetEnvironmentVariable("USB_DEVICES", usbDevices);
    }

    public void Dispose()
    {
      if (context != null) { context.Dispose(); }
      // The context is held even after disposal, and even when it is null.
      KeptAlive.Add(context);
    }

    #region Helpers

    /// <summary>
    /// Reads a private instance field of the runtime type; a wrong name makes GetField return null
    /// and GetValue throw.
    /// </summary>
    private static object Field(object target, string name)
    {
      return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
    }

    private static void Call(object target, string name, params object[] args)
    {
      target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
    }

    private NotifyIcon NotifyIcon { get { return (NotifyIcon)Field(context, "notifyIcon"); } }

    private Gateway Gateway { get { return (Gateway)Field(context, "iblockGateway"); } }

    private StatusForm StatusForm { get { return (StatusForm)Field(context, "statusForm"); } }

    /// <summary>
    /// The file name is VID_PID in hex and its text is the COM port; creating it counts as a device
    /// arrival.
    /// </summary>
    private void Plug(string file, string comPort)
    {
      File.WriteAllText(Path.Combine(usbDevices, file), comPort);
    }

    private void Unplug(string file)
    {
      File.Delete(Path.Combine(usbDevices, file));
    }

    /// <summary>Runs the UI thread's messages until the condition holds or the time is up.</summary>
    private static bool RunMessagesUntil(Func<bool> condition, int seconds = 5)
    {
      // Pumps messages because the watcher's events are marshalled to the form's UI thread and
      // arrive only through the message loop.
      var watch = Stopwatch.StartNew();
      while (!condition() && watch.Elapsed.TotalSeconds < seconds)
      {
        Application.DoEvents();
        System.Threading.Thread.Sleep(20);
      }
      // Checks once more after the loop, so a condition that comes true on the last pass is still
      // reported.
      return condition();
    }

    private static Color IconColor(Icon icon)
    {
      // One sampled pixel serves to tell which resource icon the tray shows.
      return icon.ToBitmap().GetPixel(8, 8);
    }

    private static Color ResourceIconColor(string name)
    {
      return IconColor(new Icon(typeof(Gateway), name));
    }

    private static string Texts(Control control)
    {
      // Collects the text of the control and of all its descendants, one per line, so Contains
      // finds a label at any depth.
      return control.Text + "\n" + string.Join("\n", control.Controls.Cast<Control>().Select(Texts));
    }

    private JObject RegisteredDevice(string guid)
    {
      using (var client = new WebClient { Encoding = System.Text.Encoding.UTF8 })
      {
        // A GET on the same URL that registration PUTs the device to.
        return JObject.Parse(client.DownloadString(server.ServiceUrl + "/device/" + guid));
      }
    }

    #endregion

    [Fact]
    public void StartWithDeviceAttachedRegistersItWithTheServer()
    {
      // The device is present before the context is built, so registration happens during
      // construction and no message pumping is needed.
      Plug(DeviceFile, "COM7");

      context = new IBlockApplicationContext();

      // The gateway stores its generated GUID under the device subkey; the test reads it from
      // there to query the server.
      string guid = (string)Registry.LocalMachine.OpenSubKey(@"SOFTWARE\IBlock\device").GetValue("id");
      JObject device = RegisteredDevice(guid);
      Assert.Equal("iBlock 장치 이름", (string)device["name"]);
      Assert.Equal("<device-key>", (string)device["key"]);
      Assert.Equal("PC 프린팅 및 스캔 서비스", (string)device["network"]["name"]);
      Assert.Equal("등록된 사용자가 없습니다", (string)device["network"]["description"]);
      Assert.Equal("iBlock 서비스 알림", NotifyIcon.Text);
      Assert.Equal(ResourceIconColor("icon_registered.ico"), IconColor(NotifyIcon.Icon));
      Assert.Equal("COM7", Gateway.COMPORT);
      Assert.Equal(115200, Gateway.gatewayService.DeviceConnectionList.Single().SerialPort.BaudRate);
      Assert.True(Gateway.checkStatus());
    }

    [Fact]
    public void DeviceGuidIsGeneratedOnFirstStartAndKept()
    {
      // Removing the id forces the first Gateway to generate a GUID; the second must read back the
      // one stored.
      Registry.LocalMachine.CreateSubKey(@"SOFTWARE\IBlock\device").DeleteValue("id", false);

      var first = new Gateway(new NotifyIcon());
      var second = new Gateway(new NotifyIcon());
      KeptAlive.Add(first);
      KeptAlive.Add(second);

      Assert.NotEqual(Guid.Empty, first.gatewayService.DeviceGuid);
      Assert.Equal(first.gatewayService.DeviceGuid.ToString(), first.getIBlockReg().getDeviceGUID());
      Assert.Equal(first.gatewayService.DeviceGuid, second.gatewayService.DeviceGuid);
    }

    [Theory]
    [InlineData("http://")]
    [InlineData("")] // with no scheme, the error is longer than a tooltip
    public void ServerDownShowsTheErrorAsTooltip(string scheme)
    {
      // A fresh free port has no listener, so registration fails; the empty scheme tests the other
      // error path.
      iblockKey.SetValue("service_url", scheme + "127.0.0.1:" + ServerFixture.FreePort() + "/api/rest");
      Plug(DeviceFile, "COM7");

      context = new IBlockApplicationContext();

      var error = Assert.Throws<WebException>(() => Gateway.start());
      // The tooltip holds the exception message cut to at most 63 characters; Math.Min keeps
      // shorter messages whole.
      Assert.Equal(error.Message.Substring(0, Math.Min(63, error.Message.Length)), NotifyIcon.Text);
      Assert.False(Gateway.checkStatus());
    }

    [Fact]
    public void SuspendStopsTheGatewayAndResumeRegistersAgain()
    {
      Plug(DeviceFile, "COM7");
      context = new IBlockApplicationContext();
      int registrations = 0;
      // Subscribed after construction, so only the re-registration on Resume is counted, and
      // exactly one is expected.
      Gateway.gatewayService.onRegistered += (sender, e) => registrations++;

      // OnPowerChange is called directly with a null sender instead of waiting for a real power
      // event.
      Call(context, "OnPowerChange", null, new PowerModeChangedEventArgs(PowerModes.Suspend));
      Assert.False(Gateway.checkStatus());

      Call(context, "OnPowerChange", null, new PowerModeChangedEventArgs(PowerModes.Resume));
      // Re-registration on Resume is awaited for up to 15 seconds of message pumping.
      Assert.True(RunMessagesUntil(() => Gateway.checkStatus() && registrations == 1, 15));
    }

    [Fact]
    public void PlugAndUnplugUpdateTheIconAndTheStatusWindow()
    {
      context = new IBlockApplicationContext();
      Assert.Equal("iBlock 서비스 오류", NotifyIcon.Text);
      Assert.Empty(Gateway.gatewayService.DeviceConnectionList);
      // Raising Opening fills the tray menu; item 0 then opens the status window.
      Call(NotifyIcon.ContextMenuStrip, "OnOpening", new CancelEventArgs());
      NotifyIcon.ContextMenuStrip.Items[0].PerformClick();
      Assert.Contains("iBlock 서비스 오류", Texts(StatusForm));

      Plug(DeviceFile, "COM9");
      // The file's Created event reaches the context only while messages are pumped.
      Assert.True(RunMessagesUntil(() => Gateway.checkStatus()));
      Assert.Equal(ResourceIconColor("icon_registered.ico"), IconColor(NotifyIcon.Icon));
      Assert.Equal("iBlock 서비스 알림", NotifyIcon.Text);
      Assert.Contains("iBlock 서비스가 start되었습니다 (COM9)", Texts(StatusForm));

      // another device leaving keeps the iBlock
      Plug("1234_5678", "COM3");
      Unplug("1234_5678");
      // For one second the status must stay connected; RunMessagesUntil returns false because the
      // condition never holds.
      Assert.False(RunMessagesUntil(() => !Gateway.checkStatus(), 1));

      Unplug(DeviceFile);
      Assert.True(RunMessagesUntil(() => !Gateway.checkStatus()));
      // After removal the tray shows the start icon and the error text again, and the open window
      // follows.
      Assert.Equal(ResourceIconColor("icon_start.ico"), IconColor(NotifyIcon.Icon));
      Assert.Equal("iBlock 서비스 오류", NotifyIcon.Text);
      Assert.Contains("iBlock 서비스 오류", Texts(StatusForm));
    }

    [Fact]
    public void StatusWindowOpensOnceAndAgainAfterItIsClosed()
    {
      Plug(DeviceFile, "COM7");
      context = new IBlockApplicationContext();

      Call(context, "notifyIcon_DoubleClick", null, EventArgs.Empty);
      StatusForm window = StatusForm;
      string texts = Texts(window);
      Assert.Contains("iBlock 서비스 알림", texts);
      Assert.Contains("iBlock Name: iBlock 장치 이름", texts);
      Assert.Contains("GUID: " + Gateway.getIBlockReg().getDeviceGUID(), texts);
      Assert.Contains("iBlock 서비스가 start되었습니다 (COM7)", texts);

      Call(context, "notifyIcon_DoubleClick", null, EventArgs.Empty);
      // A second double-click reuses the open window instead of creating another one.
      Assert.Same(window, StatusForm);

      window.Close();
      // Closing the window clears the context's reference, so the next double-click builds a new
      // one.
      Assert.Null(StatusForm);
      Call(context, "notifyIcon_DoubleClick", null, EventArgs.Empty);
      Assert.NotSame(window, StatusForm);
      Assert.True(StatusForm.Visible);
    }

    [Fact]
    public void MenuExitClosesTheStatusWindowHidesTheIconAndEnds()
    {
      context = new IBlockApplicationContext();
      bool ended = false;
      context.ThreadExit += (sender, e) => ended = true;

      Call(NotifyIcon.ContextMenuStrip, "OnOpening", new CancelEventArgs());
      ToolStripItemCollection items = NotifyIcon.ContextMenuStrip.Items;
      // The menu has four items, and the separator has empty text.
      Assert.Equal(new[] { "Show &Status", "&Help/About", "", "&Exit" }, items.Cast<ToolStripItem>().Select(item => item.Text));
      Assert.IsType<ToolStripSeparator>(items[2]);
      items[0].PerformClick();
      StatusForm window = StatusForm;

      items[3].PerformClick();

      Assert.True(ended);
      // The window counts as closed when it is disposed or merely hidden.
      Assert.True(window.IsDisposed || !window.Visible);
      Assert.Null(StatusForm);
      Assert.False(NotifyIcon.Visible);
    }
  }
}
