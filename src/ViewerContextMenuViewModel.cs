/*
 * Backs the viewer's context menu with one command that takes a snapshot, optionally at a stage
 * position passed as text. Lock, connection and job-director state events are routed through the
 * dispatcher service to UpdateState, which enables the command only while the microscope is
 * connected, the system is unlocked, the job director is idle and a project is open. SnapshotHere
 * parses the parameter into a position and hands a preempting LaSnapshotJob to the job director,
 * reporting any failure in a message dialog.
 */
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.LA.Manager;
using Maps.Common.PerseusBase;
using Maps.Common.Services.ServiceContainer;
using Maps.Common.Utils.Logging;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.ViewModels;
using System;
using System.Globalization;

namespace Rendario.Applications.Perseus.Plugin.LA.ViewModels
{
    public class ViewerContextMenuViewModel : ViewModelBase
    {
        private readonly IServiceFactory serviceFactory;
        private readonly ILaMicroscopeManager microscopeManager;
        private readonly IPluginDescriptor pluginDescriptor;
        private readonly ISelectionService selectionService;
        private readonly IDispatcherService dispatcherService;
        private readonly ISystemLockService systemLockService;
        private readonly IJobDirector jobDirector;
        private readonly IApplicationService applicationService;

        /// <summary>
        /// Created lazily by SnapshotHereCommand, first during the UpdateState call in the
        /// constructor.
        /// </summary>
        private RelayCommand snapshotHereCommand;

        public ViewerContextMenuViewModel(IServiceFactory serviceFactory, ILaMicroscopeManager microscopeManager, IPluginDescriptor pluginDescriptor) : base()
        {
            this.serviceFactory = serviceFactory;
            this.microscopeManager = microscopeManager;
            this.pluginDescriptor = pluginDescriptor;
            selectionService = serviceFactory.GetService<ISelectionService>();
            dispatcherService = serviceFactory.GetService<IDispatcherService>();
            systemLockService = serviceFactory.GetService<ISystemLockService>();
            jobDirector = serviceFactory.GetService<IJobDirector>();
            applicationService = serviceFactory.GetService<IApplicationService>();

            // These three events all trigger the same full re-evaluation of the command.
            systemLockService.IsLockedChanged += EventHandlerUpdateState;
            microscopeManager.IsConnectedChanged += EventHandlerUpdateState;
            jobDirector.StateChanged += EventHandlerUpdateState;
            UpdateState();
        }

        private void EventHandlerUpdateState(object sender, EventArgs e)
        {
            dispatcherService.BeginInvoke(UpdateState);
        }

        private void UpdateState()
        {
            // Example: connected, unlocked and idle but with no open project gives false, so the
            // menu item stays disabled.
            bool enable = microscopeManager.IsConnected && !systemLockService.IsLocked &&
                jobDirector.State == JobState.Idle && applicationService.CurrentProject != null;
            this.SnapshotHereCommand.SetCanExecute(enable);
        }

        /// <summary>
        /// The parameter is expected as "x;y" in meters. For example, "0.0012;-0.0005" becomes a
        /// position of 1.2 mm and -0.5 mm. Null, empty or incomplete text such as "5;" leaves the
        /// position null.
        /// </summary>
        public void SnapshotHere(string param)
        {
            try
            {
                LaAcquisitionParameters aqParams = new LaAcquisitionParameters();
                Position? pos = null;
                if (!string.IsNullOrEmpty(param))
                {
                    string[] coords = param.Split(';');
                    // Extra fields beyond the second are ignored, so "1;2;3" still uses 1 and 2.
                    if (coords.Length >= 2 && !string.IsNullOrEmpty(coords[0]) && !string.IsNullOrEmpty(coords[1]))
                    {
                        // The coordinates use a dot as decimal separator whatever the culture;
                        // unparsable text is reported through the catch.
                        pos = new Position(Length.FromMeters(float.Parse(coords[0], CultureInfo.InvariantCulture)),
                                           Length.FromMeters(float.Parse(coords[1], CultureInfo.InvariantCulture)));
                    }
                }
                // A null StagePosition is passed through unchanged, so the job gets no stage
                // position.
                LaSnapshotJob job = new LaSnapshotJob() { AcquisitionParameters = aqParams, StagePosition = pos };
                // The job is preempted, not queued, in the same way as the toolbar snapshot.
                jobDirector.PreemptJob(job);
            }
            catch (Exception ex)
            {
                Log.WriteException("Error Grabbing snapshot", "InternalError", "ViewContextMenuViewModel", ex);
                // A parse error and a job-director error produce the same fixed message; the
                // details go only to the log.
                serviceFactory.GetService<IDialogService>().ShowMessage("Error grabbing", "Cannot grab snapshot", ButtonPreset.OK, dialogIcon: DialogIcon.Error);
            }
        }

        public RelayCommand SnapshotHereCommand
        {
            get
            {
                if (snapshotHereCommand == null)
                {
                    // The parameter is cast to string before SnapshotHere is entered, so it must
                    // be a string or null.
                    snapshotHereCommand = new RelayCommand(param => SnapshotHere((string)param));
                }

                return snapshotHereCommand;
            }
        }
    }
}
