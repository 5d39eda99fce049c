/*
 * xUnit tests that drive the client's windows against the stub imaging control. Each test gets a
 * fresh control ic, a temporary state file and a list of forms. Dispose reloads the settings,
 * disposes the forms and deletes the file. Open sets a device and shows a Configuration over ic,
 * while Start saves ic's state and opens a MainForm that loads it into its own control. Private
 * controls and members are reached by name, and modal dialogs are answered by a polling timer.
 * Parallel runs are off because tests share Settings.Default, the Console streams and
 * Application.OpenForms.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using TIS.Imaging;
using TWAINClient;
using TWAINClient.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ClientTests : IDisposable
{
	const string RangeCamera = "Sample Camera 2592", FixedCamera = "Sample Camera 1280", Grabber = "Sample Video Grabber";
	readonly ICImagingControl ic = new ICImagingControl();
	readonly string stateFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
	readonly List<Form> forms = new List<Form>();
	int liveStarts;

	Configuration Open(string device)
	{
		ic.Device = device;
		// The callback counts its calls, so a test can see when the dialog restarted live video.
		var config = new Configuration(ic, () => { liveStarts++; ic.LiveStart(); }, stateFile);
		forms.Add(config);
		config.Show();
		return config;
	}

	/// <summary>
	/// Starts the main window with the device state of ic.
	/// </summary>
	MainForm Start()
	{
		// Saving first makes the MainForm load ic's device, norm, format and rate instead of
		// opening with no device.
		ic.SaveDeviceStateToFile(stateFile);
		var main = new MainForm(stateFile);
		forms.Add(main);
		main.Show();
		return main;
	}

	static T Find<T>(Control parent, string name) where T : Control
	{
		return (T)parent.Controls.Find(name, true).Single();
	}

	static object Member(object target, string name, params object[] args)
	{
		const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
		// The loop walks up the base types, because a private member declared on a base class is
		// found only through that class itself. The first type declaring the name wins, with
		// fields checked before methods.
		for (var type = target.GetType(); ; type = type.BaseType)
		{
			var field = type.GetField(name, flags);
			var method = type.GetMethod(name, flags);
			if (field != null || method != null)
			{
				return field != null ? field.GetValue(target) : method.Invoke(target, args);
			}
		}
	}

	static string[] Names(ComboBox combo)
	{
		return combo.Items.Cast<object>().Select(item => item.ToString()).ToArray();
	}

	/// <summary>
	/// Hands the next modal dialog to act once it is shown.
	/// </summary>
	static void WhenDialogOpens(Action<Form> act)
	{
		// Forms already open are recorded so that only a new visible form counts as the dialog.
		// Polling is needed because ShowDialog blocks the test until the dialog closes, while the
		// dialog's own message loop keeps the timer firing.
		var known = Application.OpenForms.Cast<Form>().ToList();
		var timer = new Timer { Interval = 50 };
		timer.Tick += (s, e) =>
		{
			var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => !known.Contains(form) && form.Visible);
			if (dialog != null)
			{
				// The timer is disposed before act, so act runs at most once.
				timer.Dispose();
				act(dialog);
			}
		};
		timer.Start();
	}

	public void Dispose()
	{
		// Reload discards unsaved changes the test made to Settings.Default, so no setting carries
		// over to the next test.
		Settings.Default.Reload();
		forms.ForEach(form => form.Dispose());
		File.Delete(stateFile);
	}

	[Fact]
	public void LoadSelectsTheOpenDeviceAndDropDownKeepsIt()
	{
		var config = Open(RangeCamera);
		var cameras = Find<ComboBox>(config, "_cmbCamera");
		Assert.Equal(ic.Devices, Names(cameras));
		Assert.Equal(RangeCamera, cameras.SelectedItem);
		Assert.Equal("RGB32 (640x480)", Find<ComboBox>(config, "_cmbFormats").SelectedItem.ToString());
		// 30 is the last rate the range camera offers, which is the rate selected on opening.
		Assert.Equal(30f, Find<ComboBox>(config, "_cmbFPS").SelectedItem);

		// This invokes the drop-down as the user would. The list is refilled with the same three
		// devices, and the open device stays selected and is not reopened.
		Member(cameras, "OnDropDown", EventArgs.Empty);
		Assert.Equal(3, cameras.Items.Count);
		Assert.Equal(RangeCamera, cameras.SelectedItem);
		Assert.Equal(RangeCamera, ic.Device);
	}

	[Fact]
	public void ChoosingACameraOpensItAndAFailedSwitchResetsTheDialog()
	{
		// ForceWDR must still hold after a camera switch; the assertions below check WDR on the
		// new camera.
		Settings.Default.ForceWDR = true;
		var config = Open(RangeCamera);
		var cameras = Find<ComboBox>(config, "_cmbCamera");
		var formats = Find<ComboBox>(config, "_cmbFormats");
		var changes = 0;
		config.DeviceChanged += (s, e) => changes++;
		var starts = liveStarts;

		cameras.SelectedItem = FixedCamera;
		Assert.Equal(FixedCamera, ic.Device);
		Assert.True(liveStarts > starts && ic.LiveVideoRunning);
		Assert.True(ic.WDR);
		Assert.Equal(new[] { "RGB32 (640x480)", "RGB32 (1280x960)" }, Names(formats));
		Assert.Equal(new[] { "15", "30" }, Names(Find<ComboBox>(config, "_cmbFPS")));
		Assert.Equal(1, changes);

		string title = null;
		WhenDialogOpens(dialog => { title = dialog.Text; dialog.Close(); });
		// A name outside ic.Devices makes opening fail. The dialog shows this as an "Error" box,
		// which WhenDialogOpens closes. The dialog then refills the camera list, clears the
		// formats and counts no device change.
		cameras.Items.Add("Unplugged Camera");
		cameras.SelectedItem = "Unplugged Camera";
		Assert.Equal("Error", title);
		Assert.False(ic.LiveVideoRunning);
		Assert.Equal(ic.Devices, Names(cameras));
		Assert.Empty(formats.Items);
		Assert.Equal(1, changes);
	}

	[Fact]
	public void FormatListFollowsTheDescriptionsAndSettings()
	{
		var formats = Find<ComboBox>(Open(RangeCamera), "_cmbFormats");
		// The range camera offers every size from 640x480 to 2592x1944. The list fills stock sizes
		// between those ends, not just the two ends from VideoFormats, and leaves out the binning
		// description while ShowAllFormats is off.
		Assert.Equal(new[] { "RGB32 (640x480)", "RGB32 (1024x768)", "RGB32 (1280x720)", "RGB32 (1600x1200)", "RGB32 (1920x1080)", "RGB32 (2048x1536)", "RGB32 (2560x1440)", "RGB32 (2560x1920)", "RGB32 (2592x1944)" }, Names(formats));

		Assert.Equal(new[] { "RGB32 (640x480)", "RGB32 (1280x960)" }, Names(Find<ComboBox>(Open(FixedCamera), "_cmbFormats")));

		Settings.Default.ShowAllFormats = true;
		Assert.Contains("RGB32 Binning 2x (320x240)", Names(Find<ComboBox>(Open(RangeCamera), "_cmbFormats")));

		// A forced format narrows the list to that one entry, disables the combo and sets the
		// format on the device.
		Settings.Default.ForceVideoFormat = true;
		Settings.Default.ForcedFormatString = "RGB32 (1024x768)";
		formats = Find<ComboBox>(Open(RangeCamera), "_cmbFormats");
		Assert.Equal(new[] { "RGB32 (1024x768)" }, Names(formats));
		Assert.False(formats.Enabled);
		Assert.Equal("RGB32 (1024x768)", ic.VideoFormat);
	}

	[Fact]
	public void ChoosingAFormatKeepsTheRateAndChoosingARateSetsIt()
	{
		var config = Open(RangeCamera);
		Find<ComboBox>(config, "_cmbFPS").SelectedItem = 15f;
		Assert.Equal(15f, ic.DeviceFrameRate);

		// Item 2 of the range camera's list is 1280x720. The 15 rate chosen before survives the
		// format change.
		Find<ComboBox>(config, "_cmbFormats").SelectedItem = Find<ComboBox>(config, "_cmbFormats").Items[2];
		Assert.Equal("RGB32 (1280x720)", ic.VideoFormat);
		Assert.Equal(15f, ic.DeviceFrameRate);
	}

	[Fact]
	public void AGrabberShowsTheNormPanelWhoseNormTheListsFollow()
	{
		var config = Open(RangeCamera);
		var height = config.ClientSize.Height;
		Assert.Empty(config.Controls.Find("_cmbVideoNorm", true));

		Find<ComboBox>(config, "_cmbCamera").SelectedItem = Grabber;
		var norms = Find<ComboBox>(config, "_cmbVideoNorm");
		// Choosing the grabber adds the norm panel below the other controls and grows the dialog
		// by exactly its height.
		Assert.Equal(height + norms.Parent.Height, config.ClientSize.Height);

		norms.SelectedItem = "NTSC_M";
		Assert.Equal("NTSC_M", ic.VideoNorm);
		// NTSC_M brings the grabber's 640x480 and 320x240 formats and its 15 and 30 rates, in
		// place of the PAL_B lists, and selects the device's format.
		Assert.Equal(new[] { "RGB32 (640x480)", "RGB32 (320x240)" }, Names(Find<ComboBox>(config, "_cmbFormats")));
		Assert.Equal(new[] { "15", "30" }, Names(Find<ComboBox>(config, "_cmbFPS")));
		Assert.Equal(ic.VideoFormat, Find<ComboBox>(config, "_cmbFormats").Text);
	}

	[Fact]
	public void AdvancedOpensThePropertyDialogWhereUnpluggingResetsTheDialog()
	{
		var config = Open(Grabber);
		string title = null;
		WhenDialogOpens(dialog =>
		{
			title = dialog.Text;
			// This clicks the property dialog's only button, Unplug, before ShowDialog returns.
			// The Configuration must then react to the lost device by emptying its lists and
			// removing the norm panel.
			dialog.Controls.OfType<Button>().Single().PerformClick();
		});
		Find<Button>(config, "btnAdvanced").PerformClick();

		Assert.Equal(Grabber + " Properties", title);
		Assert.False(ic.DeviceValid);
		Assert.Equal(ic.Devices, Names(Find<ComboBox>(config, "_cmbCamera")));
		Assert.Empty(Find<ComboBox>(config, "_cmbFormats").Items);
		Assert.Empty(Find<ComboBox>(config, "_cmbFPS").Items);
		Assert.Empty(config.Controls.Find("_cmbVideoNorm", true));
	}

	[Fact]
	public void CloseSavesTheDeviceStateAndOnlyHides()
	{
		var config = Open(Grabber);
		ic.VideoNorm = "NTSC_M";
		// OK saves ic's state to stateFile and hides the dialog without disposing it, so it can be
		// shown again.
		Find<Button>(config, "btnOK").PerformClick();
		Assert.False(config.Visible || config.IsDisposed);

		var saved = new ICImagingControl();
		saved.LoadDeviceStateFromFile(stateFile);
		Assert.Equal(new object[] { Grabber, "NTSC_M", ic.VideoFormat, ic.DeviceFrameRate }, new object[] { saved.Device, saved.VideoNorm, saved.VideoFormat, saved.DeviceFrameRate });
		config.Show();
		Assert.True(config.Visible);
	}

	[Fact]
	public void TheProgramStartsWithTheSavedDeviceOrNone()
	{
		ic.Device = Grabber;
		ic.VideoNorm = "NTSC_M";
		ic.DeviceFrameRate = 15f;
		var started = Find<ICImagingControl>(Start(), "icImagingControl");
		// The restored window carries the saved norm and rate, the first NTSC_M format and running
		// live video.
		Assert.Equal(new object[] { Grabber, "NTSC_M", "RGB32 (640x480)", 15f, true }, new object[] { started.Device, started.VideoNorm, started.VideoFormat, started.DeviceFrameRate, started.LiveVideoRunning });

		File.Delete(stateFile);
		// With no state file the window opens no device, and TryStartLive starts nothing.
		var empty = new MainForm(stateFile);
		forms.Add(empty);
		Assert.False(Find<ICImagingControl>(empty, "icImagingControl").DeviceValid);
	}

	[Theory]
	[InlineData(0)]
	[InlineData(50)]
	[InlineData(-50)]
	public void ContrastSpreadsOrPullsInTheSnappedPattern(int contrast)
	{
		ic.Device = FixedCamera;
		var main = Start();
		Find<TrackBar>(main, "trackBarContrast").Value = contrast;
		Find<Button>(main, "btnSnap").PerformClick();

		using (var image = ((ImageServer)Member(main, "_imageServer")).ImageBuffer.Bitmap)
		{
			// Pattern blue rises over 640 columns, so x=160 gives 63 and x=480 gives 191. Positive
			// contrast pushes these away from the middle, negative contrast pulls them in, and
			// zero leaves them. In every case they stay on their side of 128.
			int dark = image.GetPixel(160, 0).B, bright = image.GetPixel(480, 0).B;
			int patternDark = 160 * 255 / 639, patternBright = 480 * 255 / 639;
			Assert.Equal(Math.Sign(contrast), Math.Sign(patternDark - dark));
			Assert.Equal(Math.Sign(contrast), Math.Sign(bright - patternBright));
			Assert.True(dark < 128 && bright > 128);
		}
	}

	[Fact]
	public void GrabHandsTheSnapTurnedFlippedAndCropped()
	{
		ic.Device = FixedCamera;
		var main = Start();
		var server = (ImageServer)Member(main, "_imageServer");
		var file = stateFile + ".png";
		// Before any snap the server holds no image, so grab answers False and writes no file.
		Assert.Equal("False", server.request("grab " + file));
		Assert.False(File.Exists(file));

		var video = Find<ICImagingControl>(main, "icImagingControl");
		Find<Button>(main, "btnSnap").PerformClick();
		Find<Button>(main, "btnRotate").PerformClick();
		Find<Button>(main, "btnFlipHorizontal").PerformClick();
		// The video view is 640x480, so a drag from its centre to its bottom-right corner gives
		// crop (0.5,0.5,0.5,0.5). On the 480x640 turned snap this is region (240,320,240,320),
		// ending at 480x640.
		Member(video, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, video.Width / 2, video.Height / 2, 0));
		Member(video, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, video.Width, video.Height, 0));
		Assert.Equal("True", server.request("grab " + file));

		using (var image = new Bitmap(file))
		{
			// Turned by 90 and flipped horizontally, pixel (u, v) is the pattern's (x = v, y = u).
			var region = server.PixelRegion;
			Assert.InRange(region.X, 239, 241);
			Assert.InRange(region.Y, 319, 321);
			Assert.Equal(region.Size, image.Size);
			Assert.Equal(new Size(480, 640), new Size(region.Right, region.Bottom));
			// The image's top-left pixel comes from the pattern point x = region.Y, y = region.X.
			// Its blue is therefore x*255/639, and its green is y*255/479 over 480 rows.
			Assert.Equal(region.Y * 255 / 639, image.GetPixel(0, 0).B);
			Assert.Equal(region.X * 255 / 479, image.GetPixel(0, 0).G);
		}
		File.Delete(file);

		// A straight drag selects no area: the crop fails, and so does the grab.
		Member(video, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, video.Width / 2, 0, 0));
		Assert.Equal("False", server.request("grab " + file));
		Assert.False(File.Exists(file));
	}

	[Fact]
	public void RequestsRaiseTheMainWindowsEvents()
	{
		var answers = new StringWriter();
		var output = Console.Out;
		// The streams are swapped before Start, so the server's reader thread reads "get" and
		// writes its answer into answers.
		Console.SetIn(new StringReader("get\n"));
		Console.SetOut(answers);
		ic.Device = RangeCamera;
		var main = Start();
		// Each request is run on the UI thread, so messages are pumped until an answer appears or
		// about two seconds (100 x 20 ms) pass.
		for (var i = 0; i < 100 && answers.ToString() == ""; i++)
		{
			Application.DoEvents();
			System.Threading.Thread.Sleep(20);
		}
		Console.SetOut(output);
		// The answer is True, a space and empty setting data.
		Assert.Equal("True " + Environment.NewLine, answers.ToString());

		var server = (ImageServer)Member(main, "_imageServer");
		Assert.Equal("True", server.request("settings"));
		Assert.True(Application.OpenForms.OfType<Configuration>().Single().Visible);

		main.Hide();
		Find<ICImagingControl>(main, "icImagingControl").LiveStop();
		Assert.Equal("OK", server.request("display"));
		Assert.True(main.Visible && Find<ICImagingControl>(main, "icImagingControl").LiveVideoRunning);

		Assert.Equal("NoError", server.request("set anything"));
		// "set" answers NoError whatever the data, and marks the digitizer present.
		Assert.True((bool)Member(server, "m_bDigPresent"));
		Assert.Equal("True ", server.request("get"));
		Assert.StartsWith("error", server.request("bogus"));

		Assert.Equal("OK", server.request("close"));
		// "close" closes the main window, which disposes it.
		Assert.True(main.IsDisposed);
	}
}
