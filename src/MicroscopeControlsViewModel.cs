/*
 * Binds microscope focus, focus step size, acquisition mode, channels and autofocus to the UI and
 * keeps them in step with an ILaMicroscopeManager. The constructor resolves services, installs
 * default limits and lists, subscribes to manager and lock events and, when the manager is already
 * connected, pulls the live parameters from it; otherwise that happens on a later
 * IsConnectedChanged. User edits travel through property setters to the manager, while manager
 * events write the backing fields directly and raise PropertyChanged, so an update coming from the
 * device is not sent back. The focus step is held twice, as a Length and as the Guid of the
 * matching AvailableFocusSteps entry, and the setters and handlers that change one also update the
 * other where a match exists.
 */
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.Plugin.LA.Manager;
using Rendario.Types;
using Maps.Common.Services.ServiceContainer;
using Maps.Common.Utils.Logging;
using Maps.Plugins.Interfaces.Services;
using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Manager;
using Maps.Plugins.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Length = Rendario.Types.Length;

namespace Rendario.Applications.Perseus.Plugin.LA.ViewModels
{
    public class MicroscopeControlsViewModel : ViewModelBase
    {
        #region private fields
        private readonly ILaMicroscopeManager laMicroscopeManager;

        private readonly IDispatcherService dispatcherService;

        private readonly IDialogService dialogService;

        private readonly ISelectionService selectionService;

        private readonly ISystemLockService systemLockService;

        private readonly IViewerObjectsService viewerObjectsService;

        /// <summary>
        /// Bounds for AutoFocusStepSize: 5 µm to 500 µm from the constructor until
        /// InitializeMicroscopeParameters replaces them with the manager's limits.
        /// </summary>
        private Limits<Length> focusStepSizeLimits;

        /// <summary>
        /// Bounds for Focus: 1 mm to 20 mm by default, replaced with the manager's limits on each
        /// connection.
        /// </summary>
        private Limits<Length> focusLimits;

        private bool isEditable;

        private ObjectiveControlViewModel objectiveControlViewModel;

        private IList<LaAcquisitionMode> availableAcquisitionModes;

        private LaAcquisitionMode acquisitionMode;

        private bool acquisitionModeEnabled;

        private IList<AcquisitionChannelViewModel> channels;

        private AcquisitionChannelViewModel activeChannelViewModel;

        /// <summary>
        /// Last focus reported by the manager; the Focus setter never writes it, only the
        /// CurrentFocusChanged handler and InitializeMicroscopeParameters do.
        /// </summary>
        private Length focus;

        /// <summary>
        /// Starting step size until the manager reports one on connection or through
        /// FocusStepSizeChanged.
        /// </summary>
        private Length autoFocusStepSize = new Length(1, LinearUnit.Nanometers);

        /// <summary>
        /// Guid of the AvailableFocusSteps entry whose Step equals autoFocusStepSize, or Guid.Empty
        /// when no entry matches.
        /// </summary>
        private Guid currentFocusStepGuid = Guid.Empty;

        /// <summary>
        /// Seven fallback sizes from 100 nm to 100 µm; the same list is rebuilt whenever there is
        /// no current objective.
        /// </summary>
        private IList<LaFocusStepSize> availableFocusSteps = new List<LaFocusStepSize>
        {
            new LaFocusStepSize(new Length(100, LinearUnit.Nanometers)),
            new LaFocusStepSize(new Length(500, LinearUnit.Nanometers)),
            new LaFocusStepSize(new Length(1, LinearUnit.Micrometers)),
            new LaFocusStepSize(new Length(5, LinearUnit.Micrometers)),
            new LaFocusStepSize(new Length(10, LinearUnit.Micrometers)),
            new LaFocusStepSize(new Length(50, LinearUnit.Micrometers)),
            new LaFocusStepSize(new Length(100, LinearUnit.Micrometers))
        };

        /// <summary>
        /// Created on the first read of AutoFocusCommand and reused afterwards.
        /// </summary>
        private RelayCommand autoFocusCommand;

        private bool autoFocusEnabled;

        #endregion private fields

        #region public properties

        public bool IsEditable
        {
            get
            {
                return this.isEditable;
            }

            // Only UpdateIsEditable sets this, from the lock and connection state.
            private set
            {
                if (this.isEditable != value)
                {
                    this.isEditable = value;
                    this.OnPropertyChanged(nameof(this.IsEditable));
                }
            }
        }

        public ObjectiveControlViewModel ObjectiveControlViewModel
        {
            get
            {
                return this.objectiveControlViewModel;
            }

            // Moves the PropertyChanged subscription from the old objective view model to the new
            // one so only the current one can rebuild AvailableFocusSteps, then rebuilds the list
            // at once for the new objective.
            private set
            {
                if (this.objectiveControlViewModel != value)
                {
                    if (this.objectiveControlViewModel != null)
                    {
                        this.objectiveControlViewModel.PropertyChanged -= this.ObjectiveControl_PropertyChanged;
                    }

                    this.objectiveControlViewModel = value;

                    if (this.objectiveControlViewModel != null)
                    {
                        this.objectiveControlViewModel.PropertyChanged += this.ObjectiveControl_PropertyChanged;
                    }

                    // A null view model, or one without a current objective, falls back to the
                    // seven default sizes.
                    if (this.objectiveControlViewModel?.CurrentObjective != null)
                    {
                        var stepSizes = new List<LaFocusStepSize>();
                        foreach (var step in this.ObjectiveControlViewModel.CurrentObjective.FocusSteps)
                        {
                            stepSizes.Add(new LaFocusStepSize(step));
                        }

                        // Assigning through the property keeps the selected step by list position;
                        // see the AvailableFocusSteps setter.
                        this.AvailableFocusSteps = stepSizes;
                    }
                    else
                    {
                        this.AvailableFocusSteps = new List<LaFocusStepSize>
                        {
                            new LaFocusStepSize(new Length(100, LinearUnit.Nanometers)),
                            new LaFocusStepSize(new Length(500, LinearUnit.Nanometers)),
                            new LaFocusStepSize(new Length(1, LinearUnit.Micrometers)),
                            new LaFocusStepSize(new Length(5, LinearUnit.Micrometers)),
                            new LaFocusStepSize(new Length(10, LinearUnit.Micrometers)),
                            new LaFocusStepSize(new Length(50, LinearUnit.Micrometers)),
                            new LaFocusStepSize(new Length(100, LinearUnit.Micrometers))
                        };
                    }

                    this.OnPropertyChanged(nameof(this.ObjectiveControlViewModel));
                }
            }
        }

        /// <summary>
        /// Available acquisition modes of the microscope
        /// </summary>
        public IList<LaAcquisitionMode> AvailableAcquisitionModes
        {
            get { return this.availableAcquisitionModes; }
            set
            {
                if (this.availableAcquisitionModes != value)
                {
                    this.availableAcquisitionModes = value;
                    this.OnPropertyChanged(nameof(this.AvailableAcquisitionModes));
                }
            }
        }

        public LaAcquisitionMode AcquisitionMode
        {
            get { return this.acquisitionMode; }
            // Equal modes are ignored; a new mode goes through ApplyAcqMode, which stores it,
            // rebuilds the channels, selects one and raises PropertyChanged.
            set
            {
                if (this.acquisitionMode != value)
                {
                    this.ApplyAcqMode(value);
                }
            }
        }

        /// <summary>
        /// Whether the acquisition mode can be selected changes
        /// </summary>
        public bool AcquisitionModeEnabled
        {
            get { return this.acquisitionModeEnabled; }
            set
            {
                if (this.acquisitionModeEnabled != value)
                {
                    this.acquisitionModeEnabled = value;
                    this.OnPropertyChanged(nameof(this.AcquisitionModeEnabled));
                }
            }
        }

        /// <summary>
        /// Gets channels available in the current acquisition mode.
        /// </summary>
        public IList<AcquisitionChannelViewModel> Channels
        {
            get { return channels; }
            private set
            {
                if (this.channels != value)
                {
                    this.channels = value;
                    this.OnPropertyChanged(nameof(this.Channels));
                }
            }
        }

        public AcquisitionChannelViewModel ActiveChannel
        {
            get { return this.activeChannelViewModel; }
            set
            {
                if (value != activeChannelViewModel)
                {
                    this.activeChannelViewModel = value;
                    this.OnPropertyChanged(nameof(this.ActiveChannel));
                }
            }
        }

        /// <summary>
        /// Gets or sets the current focus.
        /// </summary>
        public Length Focus
        {
            get { return this.focus; }
            // The setter only requests a move: it neither stores the value nor raises
            // PropertyChanged, so Focus keeps its old value until the manager raises
            // CurrentFocusChanged.
            set
            {
                if (this.focus != value)
                {
                    #region input validation
                    // Null and out-of-range values throw ValidationException back to the caller;
                    // with the default limits 0.5 mm and 25 mm are rejected while 5 mm is sent on.
                    if (value == null)
                    {
                        throw new ValidationException("Input was not valid.");
                    }

                    if (value > this.focusLimits.Max || value < this.focusLimits.Min)
                    {
                        throw new ValidationException($"Focus must be between {this.focusLimits.Min.ToString("0.00")} and {this.focusLimits.Max.ToString("0.00")}");
                    }
                    #endregion

                    //We don't want to stop the UI by setting the focus and waiting for the result.
                    ThreadPool.QueueUserWorkItem(o => this.SetFocusOnThread(value.ToBase()));
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread with the value converted to the base Length type;
        /// exceptions are caught here because an unhandled exception on a pool thread ends the
        /// process, and they are logged and shown as an error dialog instead.
        /// </summary>
        private void SetFocusOnThread(Rendario.Applications.Perseus.Base.Types.Length focus)
        {
            try
            {
                this.laMicroscopeManager.SetCurrentFocus(this, focus);
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception in SetCurrentFocus", "InternalError", nameof(MicroscopeControlsViewModel), ex);
                this.dialogService.ShowUnexpectedError("Error while setting focus", ex);
            }
        }

        public Length AutoFocusStepSize
        {
            get { return this.autoFocusStepSize; }
            // Validated like Focus but against focusStepSizeLimits, and applied at once: the field
            // is stored, sent to the manager, and then the matching list entry's Guid is looked
            // up.
            set
            {
                if (this.autoFocusStepSize != value)
                {
                    #region input validation
                    if (value == null)
                    {
                        throw new ValidationException("Input was not valid.");
                    }

                    if (value > this.focusStepSizeLimits.Max || value < this.focusStepSizeLimits.Min)
                    {
                        throw new ValidationException($"Focus step size must be between {this.focusStepSizeLimits.Min.ToString("0.00")} and {this.focusStepSizeLimits.Max.ToString("0.00")}");
                    }
                    #endregion

                    this.autoFocusStepSize = value;

                    if (this.autoFocusStepSize != null)
                    {
                        this.laMicroscopeManager.SetFocusStepSize(this.autoFocusStepSize.ToBase());
                    }

                    this.OnPropertyChanged(nameof(this.AutoFocusStepSize));

                    if (this.AvailableFocusSteps != null && this.autoFocusStepSize != null)
                    {
                        // Matching is by Length equality; with the default list, 10 µm selects the
                        // 10 µm entry while 7 µm finds none and clears the Guid.
                        LaFocusStepSize step = this.AvailableFocusSteps.FirstOrDefault(obj => obj.Step == this.autoFocusStepSize);
                        if (step != null)
                        {
                            // The field is written instead of the CurrentFocusStepGuid property so
                            // the step size is not sent to the manager a second time.
                            this.currentFocusStepGuid = step.Guid;
                        }
                        else
                        {
                            this.currentFocusStepGuid = Guid.Empty;
                        }
                    }
                    else
                    {
                        this.currentFocusStepGuid = Guid.Empty;
                    }

                    this.OnPropertyChanged(nameof(this.CurrentFocusStepGuid));
                }
            }
        }

        public IList<LaFocusStepSize> AvailableFocusSteps
        {
            get { return this.availableFocusSteps; }
            // Keeps the selection by position rather than by size: the index of the current step
            // is taken from the old list before that list is replaced.
            set
            {
                if (this.availableFocusSteps != value)
                {
                    Length previousStep = null;
                    int index = -1;

                    if (this.autoFocusStepSize != null)
                    {
                        previousStep = this.autoFocusStepSize;
                        // This still reads the old list because the field is assigned only below;
                        // a step absent from it gives index -1 and clears the selection.
                        LaFocusStepSize currentFocusStep = this.AvailableFocusSteps.FirstOrDefault(obj => obj.Step == previousStep);
                        index = this.AvailableFocusSteps.IndexOf(currentFocusStep);
                    }

                    this.availableFocusSteps = value;
                    this.OnPropertyChanged(nameof(this.AvailableFocusSteps));

                    if (this.availableFocusSteps != null && index >= 0)
                    {
                        // Example: 1 µm is index 2 of the default list, so a new list of 2 µm, 4
                        // µm and 8 µm selects 8 µm, while a two-entry list clears the Guid.
                        if (index < this.availableFocusSteps.Count)
                        {
                            // Goes through the property, so a found entry is also sent to the
                            // manager as the new step size.
                            this.CurrentFocusStepGuid = this.availableFocusSteps[index].Guid;
                        }
                        else
                        {
                            this.CurrentFocusStepGuid = Guid.Empty;
                        }
                    }
                    else
                    {
                        this.CurrentFocusStepGuid = Guid.Empty;
                    }
                }
            }
        }


        public Guid CurrentFocusStepGuid
        {
            get { return this.currentFocusStepGuid; }
            // Used when an entry is picked by Guid; a Guid found in AvailableFocusSteps updates
            // the step size field, the manager and AutoFocusStepSize, while an unknown Guid or
            // Guid.Empty leaves the step size as it was.
            set
            {
                if (this.currentFocusStepGuid != value)
                {
                    this.currentFocusStepGuid = value;
                    this.OnPropertyChanged(nameof(this.CurrentFocusStepGuid));

                    LaFocusStepSize focusStep = null;

                    if (this.AvailableFocusSteps != null)
                    {
                        focusStep = this.AvailableFocusSteps.FirstOrDefault(obj => obj.Guid == this.currentFocusStepGuid);
                    }

                    if (focusStep != null)
                    {
                        // Written to the field rather than through the AutoFocusStepSize setter,
                        // which skips the limit check and avoids recomputing the Guid just set.
                        this.autoFocusStepSize = focusStep.Step;
                        this.laMicroscopeManager.SetFocusStepSize(focusStep.Step.ToBase());
                        this.OnPropertyChanged(nameof(this.AutoFocusStepSize));
                    }
                }
            }
        }

        /// <summary>
        /// Gets start autofocus command.
        /// </summary>
        public RelayCommand AutoFocusCommand
        {
            get
            {
                if (this.autoFocusCommand == null)
                {
                    // The command parameter is ignored.
                    this.autoFocusCommand = new RelayCommand(
                        param =>
                        {
                            this.AutoFocus();
                        });
                }

                return this.autoFocusCommand;
            }
        }

        public bool AutoFocusEnabled
        {
            get { return this.autoFocusEnabled; }
            // Only UpdateAutoFocusEnabled sets this.
            set
            {
                if (this.autoFocusEnabled != value)
                {
                    this.autoFocusEnabled = value;
                    this.OnPropertyChanged(nameof(this.AutoFocusEnabled));
                }
            }
        }

        /// <summary>
        /// Gets InfoBoards view model.
        /// </summary>
        public InfoBoardsOperatorViewModel InfoBoards { get; private set; }
        #endregion public properties

        /// <summary>
        /// Initializes a new instance of the <see cref="MicroscopeControlsViewModel" /> class.
        /// </summary>
        /// <param name="serviceFactory">Service factory for retrieving dependent services.</param>
        /// <param name="mm">Microscope manager.</param>
        /// <param name="tileLayerDataCache">The tile layer data cache</param>
        public MicroscopeControlsViewModel(
            IServiceFactory serviceFactory,
            ILaMicroscopeManager mm,
            ILayerDataCache<LaAcquisitionParameters> tileLayerDataCache)
        {
            // Services come from the factory; the microscope manager is passed in directly.
            this.dispatcherService = serviceFactory.GetService<IDispatcherService>();
            this.dialogService = serviceFactory.GetService<IDialogService>();
            this.selectionService = serviceFactory.GetService<ISelectionService>();
            this.systemLockService = serviceFactory.GetService<ISystemLockService>();
            this.viewerObjectsService = serviceFactory.GetService<IViewerObjectsService>();

            this.laMicroscopeManager = mm;

            // Default limits let the Focus and AutoFocusStepSize setters validate before any
            // connection.
            this.focusStepSizeLimits = new Limits<Length> { Max = new Length(500, LinearUnit.Micrometers), Min = new Length(5, LinearUnit.Micrometers) };
            this.focusLimits = new Limits<Length> { Max = new Length(20, LinearUnit.Millimeters), Min = new Length(1, LinearUnit.Millimeters) };

            // Until connected, only the Default acquisition mode is offered.
            this.AvailableAcquisitionModes = new List<LaAcquisitionMode> { LaAcquisitionMode.Default };

            // Created before the manager events are hooked; its setter fills AvailableFocusSteps
            // from the current objective or the defaults.
            this.ObjectiveControlViewModel = new ObjectiveControlViewModel(serviceFactory, this.laMicroscopeManager);

            this.laMicroscopeManager.CurrentFocusChanged += this.laMicroscopeManager_CurrentFocusChanged;
            this.systemLockService.IsLockedChanged += this.systemLockService_IsLockedChanged;

            // When not yet connected, the parameters are loaded later by
            // laMicroscopeManager_IsConnectedChanged.
            if (this.laMicroscopeManager.IsConnected)
            {
                this.InitializeMicroscopeParameters();
            }

            this.laMicroscopeManager.IsConnectedChanged += this.laMicroscopeManager_IsConnectedChanged;
            this.laMicroscopeManager.FocusStepSizeChanged += this.laMicroscopeManager_FocusStepSizeChanged;
            this.laMicroscopeManager.LiveSteamIsRunningChanged += this.laMicroscopeManager_LiveSteamIsRunningChanged;
            this.laMicroscopeManager.CurrentCryoModeChanged += this.laMicroscopeManager_CurrentCryoModeChanged;
            // A second handler for this event: the one subscribed in
            // InitializeMicroscopeParameters re-syncs the acquisition mode, while this one
            // refreshes ActiveChannel.
            this.laMicroscopeManager.CurrentAcquisitionChannelChanged += LaMicroscopeManager_CurrentAcquisitionChannelChanged;
            this.InfoBoards = new InfoBoardsOperatorViewModel(this.dispatcherService, mm);

            // Sets the initial IsEditable from the current lock and connection state.
            this.UpdateIsEditable();
        }

        private void LaMicroscopeManager_CurrentAcquisitionChannelChanged(object sender, EventArgs<IAcquisitionChannel> e)
        {
            // Runs directly on the thread that raised the event, not through the dispatcher as the
            // cryo handler does.
            RefreshActiveChannel();
        }

        private void laMicroscopeManager_CurrentCryoModeChanged(object sender, EventArgs e)
        {
            // The channel list is filtered by cryo mode, so it is rebuilt, queued on the UI
            // dispatcher.
            this.dispatcherService.BeginInvoke(this.RefreshChannels);
        }

        private void laMicroscopeManager_LiveSteamIsRunningChanged(object sender, EventArgs<bool> e)
        {
            // Autofocus is available only while the live stream runs, and the acquisition mode
            // cannot be changed while it runs.
            this.UpdateAutoFocusEnabled();
            this.AcquisitionModeEnabled = !e.Data;
        }


        private void laMicroscopeManager_CurrentFocusChanged(object sender, EventArgs<Rendario.Applications.Perseus.Base.Types.Length> e)
        {
            // Writes the field, bypassing the Focus setter, so a value reported by the device is
            // neither validated nor sent back; this is how a move requested through Focus reaches
            // the UI.
            this.focus = e.Data.ToRendarioType();
            this.OnPropertyChanged(nameof(this.Focus));
        }

        private void laMicroscopeManager_IsConnectedChanged(object sender, EventArgs e)
        {
            //InitializeMicroscopeParameters makes changes that affect system state. Only perform these changes when connect exists.
            if (this.laMicroscopeManager.IsConnected)
            {
                this.InitializeMicroscopeParameters();
            }

            // IsEditable is recomputed on both connect and disconnect.
            this.UpdateIsEditable();
        }

        private void systemLockService_IsLockedChanged(object sender, EventArgs e)
        {
            // The lock affects both editing and autofocus.
            this.UpdateIsEditable();
            this.UpdateAutoFocusEnabled();
        }

        private void laMicroscopeManager_CurrentAcquisitionChannelChanged(object sender, EventArgs<IAcquisitionChannel> e)
        {
            // When the manager switches to a channel of another mode, the mode is taken from the
            // manager's CurrentAcquisitionMode through the AcquisitionMode setter.
            if (e.Data.AcquisitionMode != this.AcquisitionMode)
            {
                this.AcquisitionMode = this.laMicroscopeManager.CurrentAcquisitionMode;
            }
        }

        private void ObjectiveControl_PropertyChanged(object s, PropertyChangedEventArgs e)
        {
            // Only a change of CurrentObjective rebuilds the focus step list, in the same way as
            // the ObjectiveControlViewModel setter.
            if (e.PropertyName == nameof(ObjectiveControlViewModel.CurrentObjective))
            {
                if (this.ObjectiveControlViewModel.CurrentObjective != null)
                {
                    var stepSizes = new List<LaFocusStepSize>();
                    foreach (var step in this.ObjectiveControlViewModel.CurrentObjective.FocusSteps)
                    {
                        stepSizes.Add(new LaFocusStepSize(step));
                    }

                    this.AvailableFocusSteps = stepSizes;
                }
                else
                {
                    this.AvailableFocusSteps = new List<LaFocusStepSize>
                        {
                            new LaFocusStepSize(new Length(100, LinearUnit.Nanometers)),
                            new LaFocusStepSize(new Length(500, LinearUnit.Nanometers)),
                            new LaFocusStepSize(new Length(1, LinearUnit.Micrometers)),
                            new LaFocusStepSize(new Length(5, LinearUnit.Micrometers)),
                            new LaFocusStepSize(new Length(10, LinearUnit.Micrometers)),
                            new LaFocusStepSize(new Length(50, LinearUnit.Micrometers)),
                            new LaFocusStepSize(new Length(100, LinearUnit.Micrometers))
                        };
                }
            }
        }

        private void laMicroscopeManager_FocusStepSizeChanged(object sender, EventArgs e)
        {
            // Written to the field without validation or a call back to the manager, then the Guid
            // is matched again as in the AutoFocusStepSize setter.
            this.autoFocusStepSize = this.laMicroscopeManager.FocusStepSize.ToRendarioType();
            this.OnPropertyChanged(nameof(this.AutoFocusStepSize));

            if (this.AvailableFocusSteps != null)
            {
                LaFocusStepSize step = this.AvailableFocusSteps.FirstOrDefault(obj => obj.Step == this.autoFocusStepSize);

                if (step != null)
                {
                    this.currentFocusStepGuid = step.Guid;
                }
                else
                {
                    this.currentFocusStepGuid = Guid.Empty;
                }
            }
            else
            {
                this.currentFocusStepGuid = Guid.Empty;
            }
            this.OnPropertyChanged(nameof(this.CurrentFocusStepGuid));
        }


        private void UpdateAutoFocusEnabled()
        {
            // True only while the live stream runs and the system is unlocked.
            this.AutoFocusEnabled = this.laMicroscopeManager.LiveStreamIsRunning && !this.systemLockService.IsLocked;
        }

        private void UpdateIsEditable()
        {
            // True only while connected and unlocked.
            this.IsEditable = !this.systemLockService.IsLocked && this.laMicroscopeManager.IsConnected;
        }

        /// <summary>
        /// Runs on construction when already connected and on each later connection, replacing the
        /// default limits and lists with the manager's values.
        /// </summary>
        private void InitializeMicroscopeParameters()
        {
            // Focus
            this.focusStepSizeLimits = new Limits<Length>
            {
                Max = this.laMicroscopeManager.FocusStepSizeLimits.Max.ToRendarioType(),
                Min = this.laMicroscopeManager.FocusStepSizeLimits.Min.ToRendarioType()
            };

            // Limits are replaced before AutoFocusStepSize is set below, because that setter
            // validates against focusStepSizeLimits and throws if the manager's step lies outside
            // them.
            this.focusLimits = new Limits<Length>
            {
                Max = this.laMicroscopeManager.FocusLimits.Max.ToRendarioType(),
                Min = this.laMicroscopeManager.FocusLimits.Min.ToRendarioType()
            };

            //Acquisition Mode
            this.AvailableAcquisitionModes = this.laMicroscopeManager.AvailableAcquisitionModes;

            //Channels
            this.ApplyAcqMode(this.laMicroscopeManager.CurrentAcquisitionMode);

            //Live Stream
            this.AcquisitionModeEnabled = !this.laMicroscopeManager.LiveStreamIsRunning;

            // Focus
            this.focus = this.laMicroscopeManager.CurrentFocus.ToRendarioType();
            // Focus is written to its field and announced rather than assigned through the setter,
            // so no move is requested and no limit check runs.
            this.OnPropertyChanged(nameof(this.Focus));

            //Focus step
            this.AutoFocusStepSize = this.laMicroscopeManager.FocusStepSize.ToRendarioType();

            // Runs on every connection, so the handler is removed first to keep one subscription.
            laMicroscopeManager.CurrentAcquisitionChannelChanged -= laMicroscopeManager_CurrentAcquisitionChannelChanged;
            laMicroscopeManager.CurrentAcquisitionChannelChanged += laMicroscopeManager_CurrentAcquisitionChannelChanged;
            // ApplyAcqMode above has already rebuilt the channels; this rebuild creates fresh
            // channel view models once more.
            this.RefreshChannels();
            // Overrides the IsActive pick from RefreshChannels with the first channel marked
            // IsEnabled, which is the manager's current channel; when none is marked,
            // ActiveChannel becomes null.
            this.ActiveChannel = this.Channels.FirstOrDefault(item => item.IsEnabled);
        }

        /// <summary>
        /// Rebuilds the channel view models from scratch for the current mode and cryo mode, then
        /// picks the active one.
        /// </summary>
        private void RefreshChannels()
        {
            var channelsForMode = new List<AcquisitionChannelViewModel>();
            if (this.laMicroscopeManager.AvailableAcquisitionChannels != null)
            {
                foreach (var channel in this.laMicroscopeManager.AvailableAcquisitionChannels)
                {
                    // Cryo is a flag set: a channel is kept when it shares at least one flag with
                    // the current cryo mode, so a channel allowing two cryo modes appears under
                    // either of them.
                    if (channel.AcquisitionMode == this.AcquisitionMode && (channel.Cryo & this.laMicroscopeManager.CurrentCryoMode) != CryoOption.None)
                    {
                        var vm = new AcquisitionChannelViewModel(channel, this.laMicroscopeManager, this.dialogService);
                        channelsForMode.Add(vm);
                        // Only the manager's current channel is marked IsEnabled, which
                        // InitializeMicroscopeParameters uses to choose ActiveChannel.
                        if (this.laMicroscopeManager.CurrentAcquisitionChannel == channel)
                        {
                            vm.IsEnabled = true;
                        }
                    }
                }
            }
            // A new list each time, so the Channels setter always raises PropertyChanged; a null
            // channel list from the manager yields an empty list.
            this.Channels = channelsForMode.AsReadOnly();
            this.RefreshActiveChannel();
        }

        private void RefreshActiveChannel()
        {
            // Takes the first channel reporting IsActive; when none does, ActiveChannel keeps its
            // previous value, which may belong to an older list.
            foreach (var vm in Channels)
            {
                if (vm.IsActive)
                {
                    ActiveChannel = vm;
                    break;
                }
            }
        }

        private void ApplyAcqMode(LaAcquisitionMode newMode)
        {
            // The field is set first so the rebuilt channels are filtered by the new mode.
            this.acquisitionMode = newMode;
            // The channels are rebuilt through the dispatcher before the loop below selects from
            // them.
            this.dispatcherService.Invoke(this.RefreshChannels);
            foreach (AcquisitionChannelViewModel channel in Channels)
            {
                // Every rebuilt channel already has this mode, so the first channel in the list is
                // selected; an empty list selects none.
                if (channel.Channel.AcquisitionMode == this.acquisitionMode)
                {
                    channel.Select();
                    break;
                }
            }

            // Raised only after the channels are rebuilt and one is selected.
            this.OnPropertyChanged(nameof(this.AcquisitionMode));
        }

        private void AutoFocus()
        {
            // Runs on the caller's thread; a failure is logged with its message and shown in an OK
            // error dialog instead of being propagated to the command.
            try
            {
                this.laMicroscopeManager.StartAutofocus(this);
            }
            catch (Exception ex)
            {
                string logMessage = "Error starting auto focus: " + ex.Message;
                Log.WriteException(logMessage, "InternalError", nameof(MicroscopeControlsViewModel), ex);
                this.dialogService.ShowMessage("Error", logMessage, MessageDialog.ButtonPreset.OK, MessageDialog.DialogIcon.Error);
            }
        }
    }
}
