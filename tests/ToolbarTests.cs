/*
 * Exercises the toolbar's commands against a fresh Host in each test. Host state is toggled one
 * piece at a time (job director state, lock, connection, open project, channel, camera, interlock
 * and custom buttons), and Pump is called before each CanExecute check. Results are read from the
 * host's job queue, the instrument's action log, the progress dialogs the dialog factory created
 * and the message dialogs shown. Several tests also execute a disabled command to check the error
 * it reports.
 */
using System.Linq;
using Rendario.Applications.Perseus.Plugin.LA.Manager;
using Maps.Common.PerseusBase;
using Xunit;

namespace Rendario.Applications.Perseus.Plugin.LA.Tests
{
    public class ToolbarTests
    {
        [Fact]
        public void SnapshotNeedsConnectionUnlockIdleDirectorAndProjectAndPreemptsASnapshotJob()
        {
            var host = new Host();
            var toolbar = host.Plugin.CreateToolbar();
            Assert.True(toolbar.SnapshotCommand.CanExecute(null));

            // A running job director disables the snapshot; each following step restores one
            // condition and breaks another.
            host.Jobs.State = JobState.Running;
            host.Dispatcher.Pump();
            Assert.False(toolbar.SnapshotCommand.CanExecute(null));
            host.Jobs.State = JobState.Idle;
            host.Lock.IsLocked = true;
            host.Dispatcher.Pump();
            Assert.False(toolbar.SnapshotCommand.CanExecute(null));
            host.Lock.IsLocked = false;
            host.Instrument.IsConnected = false;
            host.Dispatcher.Pump();
            Assert.False(toolbar.SnapshotCommand.CanExecute(null));
            // With no open project the snapshot stays disabled, even when connected.
            host.Application.CurrentProject = null;
            host.Instrument.IsConnected = true;
            host.Dispatcher.Pump();
            Assert.False(toolbar.SnapshotCommand.CanExecute(null));
            host.Application.CurrentProject = new object();
            host.Lock.IsLocked = false;
            host.Dispatcher.Pump();
            Assert.True(toolbar.SnapshotCommand.CanExecute(null));

            toolbar.SnapshotCommand.Execute(null);

            // A toolbar snapshot queues exactly one job with acquisition parameters and no stage
            // position, unlike the viewer's snapshot-here.
            var job = Assert.IsType<LaSnapshotJob>(Assert.Single(host.Jobs.QueuedJobs));
            Assert.NotNull(job.AcquisitionParameters);
            Assert.Null(job.StagePosition);
        }

        [Fact]
        public void LiveImagingNeedsACurrentChannelAndTogglesTheStream()
        {
            var host = new Host();
            var toolbar = host.Plugin.CreateToolbar();
            Assert.True(toolbar.ToggleLiveImagingCommand.CanExecute(null));

            // Each execution flips the live stream between running and stopped.
            toolbar.ToggleLiveImagingCommand.Execute(null);
            Assert.True(host.Instrument.LiveStreamIsRunning);
            toolbar.ToggleLiveImagingCommand.Execute(null);
            Assert.False(host.Instrument.LiveStreamIsRunning);

            // Clearing the acquisition channel disables live imaging.
            host.Instrument.SetAcquisitionChannel(this, null);
            host.Lock.IsLocked = false;
            host.Dispatcher.Pump();
            Assert.False(toolbar.ToggleLiveImagingCommand.CanExecute(null));
        }

        [Fact]
        public void NavCamImportShowsProgressUntilTheImageArrives()
        {
            var host = new Host();
            var toolbar = host.Plugin.CreateToolbar();
            Assert.True(toolbar.ImportNavCamCommand.CanExecute(null));

            // The progress dialog is created, shown and closed within the call, has no cancel
            // button, and no message dialog appears.
            toolbar.ImportNavCamCommand.Execute(null);

            Assert.Contains("AcquireNavCamImage", host.Instrument.Actions);
            var dialog = Assert.Single(host.DialogFactory.Created);
            Assert.True(dialog.Shown);
            Assert.True(dialog.Closed);
            Assert.False(dialog.IsCancelVisible);
            Assert.Empty(host.Dialogs.Shown);
        }

        [Fact]
        public void NavCamFailureShowsTheCameraMessageAndAnUnavailableCameraDisablesImport()
        {
            var host = new Host();
            var toolbar = host.Plugin.CreateToolbar();
            // A camera fault makes the import fail with that fault's text.
            host.Instrument.NavCam.Fault = "Door open";

            toolbar.ImportNavCamCommand.Execute(null);

            Assert.True(host.DialogFactory.Created.Single().Closed);
            Assert.Equal(new[] { "Error NavCam Error: Door open" }, host.Dialogs.Shown);

            // An unavailable camera disables import; executing anyway reports an error instead of
            // acquiring.
            host.Instrument.NavCam.IsAvailable = false;
            host.Lock.IsLocked = false;
            host.Dispatcher.Pump();
            Assert.False(toolbar.ImportNavCamCommand.CanExecute(null));
            toolbar.ImportNavCamCommand.Execute(null);
            Assert.Contains("Error Error Importing NavCam: Unable to import image from NavCam", host.Dialogs.Shown);
        }

        [Fact]
        public void ResetInterlockFollowsTheInterlockAndTheCustomButtons()
        {
            var host = new Host();
            var toolbar = host.Plugin.CreateToolbar();
            // The reset is available but hidden while the instrument has custom buttons; clearing
            // them makes it visible.
            Assert.True(toolbar.ResetInterlockAvailable);
            Assert.False(toolbar.ResetInterlockVisible);
            Assert.True(toolbar.ResetInterlockCommand.CanExecute(null));

            host.Instrument.CustomButtons.Clear();
            host.Lock.IsLocked = false;
            host.Dispatcher.Pump();
            Assert.True(toolbar.ResetInterlockVisible);

            toolbar.ResetInterlockCommand.Execute(null);
            Assert.Contains("ResetInterlock", host.Instrument.Actions);

            // Disconnecting makes the reset unavailable, hidden and disabled.
            host.Instrument.IsConnected = false;
            host.Dispatcher.Pump();
            Assert.False(toolbar.ResetInterlockAvailable);
            Assert.False(toolbar.ResetInterlockVisible);
            Assert.False(toolbar.ResetInterlockCommand.CanExecute(null));

            // Executing the reset with no interlock reports the failure as an unexpected error.
            host.Instrument.HasInterlock = false;
            toolbar.ResetInterlockCommand.Execute(null);
            Assert.Equal(new[] { "Unexpected error: Error Resetting Interlock The instrument has no interlock." }, host.Dialogs.Shown);
        }

        [Fact]
        public void CustomButtonsComeFromTheInstrumentAndReachItWithTheirTag()
        {
            var host = new Host(connected: false);
            var buttons = host.Plugin.CreateToolbar().CustomButtons;
            // The buttons take their tags and tooltips from the instrument, and are disabled while
            // disconnected.
            Assert.Equal(new[] { 1, 2 }, buttons.Buttons.Select(button => button.Tag));
            Assert.Equal("Lamp on/off", buttons.Buttons[0].ToolTip);
            Assert.All(buttons.Buttons, button => Assert.False(button.IsEnabled));

            // No Pump is called here, yet the buttons become enabled once the instrument connects.
            host.Instrument.IsConnected = true;
            Assert.All(buttons.Buttons, button => Assert.True(button.IsEnabled));

            // The press reaches the instrument from the thread pool with the button's tag, 2.
            buttons.Buttons[1].CustomButtonPressCommand.Execute(null);
            Host.WaitFor(() => host.Instrument.Actions.Contains("PressCustomButton 2"));

            // A tag with no matching button shows an unexpected-error dialog.
            buttons.PressButton(7);
            Assert.Equal(new[] { "Unexpected error: Error The instrument has no custom button 7" }, host.Dialogs.Shown);
        }
    }
}
