/*
 * Drives the LA plugin toolbar through four lazily created relay commands: NavCam import,
 * snapshot, live-imaging toggle and interlock reset. It also exposes two reset-interlock flags.
 * Connection, system-lock, job-director state and queued-job events all go to
 * EventHandlerUpdateState, which hands UpdateState to the dispatcher service. UpdateState then
 * recomputes every command's enabled state from current service values. Snapshot gives the job
 * director a preempting job. NavCam import starts an acquisition and shows a progress dialog, and
 * the completion event closes that dialog and reports any failure.
 */
using Rendario.Applications.Perseus.Plugin.LA.Manager;
using Rendario.Types;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Common.Services.ServiceContainer;
using Maps.Common.Utils.Logging;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Services.LicenseService;
using Maps.Plugins.ViewModels;
using System;
using System.Linq;
using System.Windows;

namespace Rendario.Applications.Perseus.Plugin.LA.ViewModels
{
    public class ToolbarViewModel : ViewModelBase
    {
        private readonly ILaMicroscopeManager laMicroscopeManager;
        private readonly INavCamAcquisition navCamAcquisition;
        private readonly IJobDirector jobDirector;
        private readonly ILicenseService licenseService;
        private readonly IDialogService dialogService;
        private readonly IDispatcherService dispatcherService;
        private readonly ILiveImagingSource liveImaging;
        private readonly ISystemLockService systemLockService;
        private readonly IApplicationService applicationService;
        private bool resetInterlockVisible;
        private bool resetInterlockAvailable;

        private RelayCommand importNavCamCommand, snapshotCommand, toggleLiveImagingCommand, resetInterlockCommand;
        /// <summary>
        /// The progress dialog shown while a NavCam import runs; it is non-null only between
        /// ImportNavCam assigning it and CloseNavCamWorkingDialog clearing it.
        /// </summary>
        private IProgressDialogViewModel<IProgressContentViewModel> navCamWorkingDialog;

        /// <summary>
        /// A constructor that takes a service factory and a microscope manager.
        /// </summary>
        /// <param name="services">An abstraction to the Maps services subsystem</param>
        /// <param name="mm">An abstraction to the LC instrument.</param>
        public ToolbarViewModel(IServiceFactory services, ILaMicroscopeManager mm, ILiveImagingSource liveImaging, INavCamAcquisition navCamAcquisition)
        {
            this.jobDirector = services.GetService<IJobDirector>();
            this.licenseService = services.GetService<ILicenseService>();
            this.dialogService = services.GetService<IDialogService>();
            this.dispatcherService = services.GetService<IDispatcherService>();
            this.systemLockService = services.GetService<ISystemLockService>();
            this.applicationService = services.GetService<IApplicationService>();
            this.liveImaging = liveImaging;
            this.navCamAcquisition = navCamAcquisition;

            this.laMicroscopeManager = mm;
            // The connection event is subscribed through the IMicroscopeManager view of the same
            // manager object that is stored as ILaMicroscopeManager.
            var microscopeManager = mm as IMicroscopeManager;
            microscopeManager.IsConnectedChanged += EventHandlerUpdateState;
            systemLockService.IsLockedChanged += EventHandlerUpdateState;
            // NavCam acquisition is optional; with no acquisition object the completion handler is
            // never attached and UpdateState keeps ImportNavCamCommand disabled.
            if (navCamAcquisition != null)
            {
                navCamAcquisition.NavCamAcquisitionComplete += NavCamAcquisition_NavCamAcquisitionComplete;
            }

            // Now we add some Events
            jobDirector.StateChanged += EventHandlerUpdateState;
            jobDirector.QueuedJobsChanged += EventHandlerUpdateState;

            // The custom buttons share the same manager and dialog service; their count also
            // decides whether the reset-interlock button is shown.
            this.CustomButtons = new CustomButtonsOperatorViewModel(mm, dialogService);

           // The initial evaluation sets every command's enabled state before any event has fired.
           UpdateState();
        }

        private void NavCamAcquisition_NavCamAcquisitionComplete(object sender, NavCamAcquisitionCompleteEventArgs e)
        {
            // The completion event's arguments are captured and processed later through the
            // dispatcher, not inside the event source's call.
            dispatcherService.BeginInvoke(() => NavCamAcquisitionComplete(e));
        }

        /// <summary>
        /// Handle the StateChanged events.
        /// </summary>
        /// <param name="sender">The object sending the event.</param>
        /// <param name="e">The event arguments.</param>
        private void EventHandlerUpdateState(object sender, EventArgs e)
        {
            // Every subscribed event uses this one handler, so any connection, lock or job change
            // triggers a full recomputation of all commands.
            dispatcherService.BeginInvoke(UpdateState);
        }

        /// <summary>
        /// Called when the Chamber state or microscope connection state changes to update the commands.
        /// </summary>
        private void UpdateState()
        {
            try
            {
                // Each condition is read fresh on every call; nothing is cached between updates.
                bool jobDirectorIdle = jobDirector.State == JobState.Idle;
                bool isConnected = laMicroscopeManager.IsConnected;
                bool hasAcquisitionChannel = laMicroscopeManager.CurrentAcquisitionChannel != null;
                bool systemLocked = systemLockService.IsLocked;
                bool isProjectOpen = applicationService.CurrentProject != null;
                // Example: connected with HasInterlock true and 2 custom buttons gives Available
                // true but Visible false, so the reset button is hidden although the command can
                // still run when unlocked.
                ResetInterlockAvailable = isConnected && laMicroscopeManager.HasInterlock;
                this.ResetInterlockVisible = ResetInterlockAvailable && laMicroscopeManager.CustomButtons.Count == 0;
                // Uses the field just updated through ResetInterlockAvailable, so it reflects this
                // call's value.
                this.ResetInterlockCommand.SetCanExecute(resetInterlockAvailable && !systemLocked);
                this.ToggleLiveImagingCommand.SetCanExecute(isConnected && !systemLocked && hasAcquisitionChannel);
                // A fresh, unconfigured LaSnapshotJob is built only to ask whether a snapshot job
                // could be queued; it is never submitted.
                this.SnapshotCommand.SetCanExecute(isConnected && !systemLocked && jobDirectorIdle && jobDirector.CanPreemptJob() && jobDirector.CanQueueJob(new LaSnapshotJob()) && isProjectOpen);
                // The null check must precede IsAvailable so that an absent NavCam acquisition
                // simply disables the command.
                this.ImportNavCamCommand.SetCanExecute(isConnected && !systemLocked && navCamAcquisition != null && navCamAcquisition.IsAvailable && isProjectOpen);
            }
            catch (Exception ex)
            {
                // On any exception the remaining SetCanExecute calls are skipped, so commands not
                // yet updated keep their previous enabled state.
                Log.WriteException("Error updating toolbar state", "InternalError", "ToolbarViewModel", ex);
            }
        }

        private void NavCamAcquisitionComplete(NavCamAcquisitionCompleteEventArgs e)
        {
            // The dialog is closed whether or not the acquisition succeeded; only failures show a
            // message, using the text carried in the event.
            this.CloseNavCamWorkingDialog();
            if (!e.Success)
            {
                dialogService.ShowMessage("NavCam Error", e.ErrorMessage, ButtonPreset.OK, DialogIcon.Error);
            }
        }
        /// <summary>
        /// Grab a snapshot.
        /// </summary>
        private void Snapshot()
        {
            try
            {
                // Default acquisition parameters are used, and no stage position is set on the
                // job, unlike the context-menu snapshot.
                LaAcquisitionParameters aqParams = new LaAcquisitionParameters();
                LaSnapshotJob job = new LaSnapshotJob() { AcquisitionParameters = aqParams };
                // The job is preempted rather than queued, matching the CanPreemptJob check in
                // UpdateState.
                jobDirector.PreemptJob(job);
            }
            catch (Exception ex)
            {
                Log.WriteException("Error Grabbing Snapshot", "InternalError", "ToolbarViewModel", ex);
                // Errors are logged and then shown to the user; nothing is retried.
                dialogService.ShowUnexpectedError("Cannot grab snapshot:", ex);
            }
        }

        /// <summary>
        /// Start or stop live imaging on the microscope.
        /// </summary>
        private void ToggleLiveImaging()
        {
            try
            {
                // The current running state decides the direction, so the same command both starts
                // and stops live imaging.
                if (liveImaging.IsRunning)
                {
                    liveImaging.Stop();
                }
                else
                {
                    liveImaging.Start();
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Error Toggling Live Imaging", "InternalError", "ToolbarViewModel", ex);
                dialogService.ShowUnexpectedError("Error Toggling Live Imaging", ex);
            }
        }

        private void ResetInterlock()
        {
            try
            {
                // Failures from the manager are caught, logged and shown, leaving the interlock
                // state to the manager.
                this.laMicroscopeManager.ResetInterlock();
            }
            catch (Exception ex)
            {
                Log.WriteException("Error Resetting Interlock", "InternalError", "ToolbarViewModel", ex);
                dialogService.ShowUnexpectedError("Error Resetting Interlock", ex);
            }
        }

        public bool ResetInterlockVisible
        {
            get
            {
                return resetInterlockVisible;
            }
            set
            {
                // Change notification is raised only when the value actually changes, so repeated
                // UpdateState calls do not flood bindings.
                if (this.resetInterlockVisible != value)
                {
                    this.resetInterlockVisible = value;
                    this.OnPropertyChanged("ResetInterlockVisible");
                }
            }
        }

        public bool ResetInterlockAvailable
        {
            get
            {
                return resetInterlockAvailable;
            }
            set
            {
                if (this.resetInterlockAvailable != value)
                {
                    this.resetInterlockAvailable = value;
                    this.OnPropertyChanged("ResetInterlockAvailable");
                }
            }
        }

        /// <summary>
        /// Safe to call when no dialog is open; clearing the field prevents a second Close on a
        /// later completion.
        /// </summary>
        private void CloseNavCamWorkingDialog()
        {
            if (navCamWorkingDialog != null)
            {
                navCamWorkingDialog.Close();
                navCamWorkingDialog = null;
            }
        }

        private void ImportNavCam()
        {
            try
            {
                // Availability is checked again here because it may have changed since UpdateState
                // last enabled the command.
                if (!navCamAcquisition.IsAvailable)
                {
                    throw new NotSupportedException("NavCam not supported.");
                }
                // Acquisition is started before the dialog exists; the completion event later
                // closes whatever dialog the field then holds.
                navCamAcquisition.AcquireNavCamImage();
                // The dialog factory is resolved through the static MapsServices container rather
                // than the injected service factory.
                navCamWorkingDialog = MapsServices.GetService<IDialogFactoryService>().CreateProgressDialog("Please wait", "Importing NavCam image ...");
                // Hiding cancel leaves the completion event as the only path that closes this
                // dialog.
                navCamWorkingDialog.IsCancelVisible = false;
                navCamWorkingDialog.ShowDialog();
                // Re-evaluates commands once the dialog call returns, since NavCam availability
                // may have changed.
                UpdateState();
            }
            catch (Exception ex)
            {
                // Any failure, including the NotSupportedException above, is reported with the
                // same fixed message rather than the exception text.
                Log.WriteException("Error Acquiring NavCam image", "InternalError", "ToolbarViewModel", ex);
                dialogService.ShowMessage("Error Importing NavCam", "Unable to import image from NavCam", ButtonPreset.OK, DialogIcon.Error);
            }
        }

        public CustomButtonsOperatorViewModel CustomButtons { get; private set; }

        public RelayCommand ImportNavCamCommand
        {
            get
            {
                if (importNavCamCommand == null)
                {
                    // The command parameter is ignored; each of these command properties creates
                    // its command on first access, which happens in UpdateState during
                    // construction.
                    importNavCamCommand = new RelayCommand(param => ImportNavCam());
                }

                return importNavCamCommand;
            }
        }

        public RelayCommand SnapshotCommand
        {
            get
            {
                if (snapshotCommand == null)
                {
                    snapshotCommand = new RelayCommand(param => Snapshot());
                }

                return snapshotCommand;
            }
        }

        public RelayCommand ToggleLiveImagingCommand
        {
            get
            {
                if (toggleLiveImagingCommand == null)
                {
                    toggleLiveImagingCommand = new RelayCommand(param => ToggleLiveImaging());
                }

                return toggleLiveImagingCommand;
            }
        }

        public RelayCommand ResetInterlockCommand
        {
            get
            {
                if (resetInterlockCommand == null)
                {
                    resetInterlockCommand = new RelayCommand(param => ResetInterlock());
                }

                return resetInterlockCommand;
            }
        }
    }
}
