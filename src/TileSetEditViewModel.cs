/*
 * Edits the acquisition settings of one tile set. It keeps the per-layer LaAcquisitionParameters
 * from the layer data cache in step with the user's channel, objective, focus, z-stack and
 * shading-correction choices. Channel view models are built from the microscope manager's channels
 * and filtered by acquisition mode and cryo mode, and their selection is written back to the
 * parameters' channel list. Property setters write straight to the parameters. Changes to the
 * parameters, the channels, the microscope manager, the job director and the lock service flow
 * back into descriptions, option lists and state updates. The constructor attaches these handlers
 * in a fixed order and Dispose detaches them, while validation rules, the z-stack view model's
 * errors and a channel check make up the published errors.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.La.Interfaces;
using Rendario.Applications.Perseus.Plugin.LA.Manager;
using Rendario.Types;
using Maps.Common.PerseusBase;
using Maps.Common.Services.ServiceContainer;
using Maps.Common.Utils;
using Maps.Common.Utils.Logging;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Manager;
using Maps.Plugins.ViewModels;
using Maps.Plugins.ViewModels.Messaging;
using Maps.Plugins.ViewModels.Validation;
using EventArgs = System.EventArgs;
using Length = Rendario.Types.Length;

namespace Rendario.Applications.Perseus.Plugin.LA.ViewModels
{
    /// <summary>
    /// Most properties read and write LaAcquisitionParameters directly, so they expect the view
    /// model to have been built with a tile layer, which is what makes those parameters exist.
    /// </summary>
    public class TileSetEditViewModel : Maps.Plugins.ViewModels.TileSetEditViewModel
    {
        private ILaMicroscopeManager microscopeManager;
        private readonly IServiceFactory serviceFactory;
        private readonly IDialogService dialogService;
        private readonly IApplicationService applicationService;
        private readonly ISelectionService selectionService;
        private readonly ILayerDataCache<LaAcquisitionParameters> tileLayerDataCache;
        private readonly ISystemLockService systemLockService;
        private readonly IDispatcherService dispatcherService;
        private readonly IViewerObjectsService viewerObjectsService;
        private readonly IJobDirector jobDirector;
        private Guid pluginGuid;
        private LaAcquisitionParameters laAcquisitionParameters;
        private string focusOptionDescription;
        private string channelDescription;
        private IList<string> stitchingChannelChoices;
        private int stitchingChannelIndex;
        private bool shadingCorrectionEnabled;
        private string shadingCorrectionDescription;
        /// <summary>
        /// Holds every channel view model built from the microscope. The Channels property filters
        /// this list on each read, so channel indexes stored in the parameters refer to the
        /// filtered list, not to this one.
        /// </summary>
        private IList<ChannelViewModel> availableChannels = new List<ChannelViewModel>();
        private IList<LaObjective> availableObjectives = new List<LaObjective>();
        private IList<LaAcquisitionMode> currentAcquisitionModeOptions = new List<LaAcquisitionMode>();
        private RelayCommand setFixedFocusCommand;
        private RelayCommand setFocus1Command;
        private RelayCommand setFocus2Command;
        private RelayCommand setFocus3Command;
        private bool autoFocusEnabled;
        /// <summary>
        /// Holds the names of selected channels the microscope cannot shading-correct. UpdateState
        /// rebuilds it and UpdateShadingCorrectionDescription lists it.
        /// </summary>
        private List<string> shadingCorrectionDisallowedChannels = new List<string>();
        private IList<LaFocusOption> availableFocusOptions;
        private ObservableCollection<ChannelViewModel> availableAutoFocusChannels;
        /// <summary>
        /// Guid.Empty here means the current step size matches no entry of AvailableFocusSteps.
        /// </summary>
        private Guid currentFocusStepGuid = Guid.Empty;
        /// <summary>
        /// This value is the step size only while there are no acquisition parameters; the
        /// constructor replaces it with the stored value when parameters exist.
        /// </summary>
        private Length autoFocusStepSize = new Length(1, LinearUnit.Nanometers);
        /// <summary>
        /// These are the step choices until an objective is chosen while the microscope is
        /// connected; UpdateAutoFocusStepSizes then replaces them with that objective's z steps.
        /// </summary>
        private IList<LaFocusStepSize> availableFocusSteps = new List<LaFocusStepSize>
        {
            new LaFocusStepSize( new Length(100, LinearUnit.Nanometers)),
            new LaFocusStepSize( new Length(500, LinearUnit.Nanometers)),
            new LaFocusStepSize( new Length(1, LinearUnit.Micrometers)),
            new LaFocusStepSize( new Length(5, LinearUnit.Micrometers)),
            new LaFocusStepSize( new Length(10, LinearUnit.Micrometers)),
            new LaFocusStepSize( new Length(50, LinearUnit.Micrometers)),
            new LaFocusStepSize( new Length(100, LinearUnit.Micrometers))
        };

        /// <summary>
        /// The base constructor gets limits computed from the tile layer by the tile layer manager.
        /// The body then fetches services, sets defaults, loads parameters, builds the derived text
        /// and attaches handlers. After that it loads microscope data, applies the stored objective
        /// and mode, and creates the validation rules.
        /// </summary>
        public TileSetEditViewModel(ILaMicroscopeManager microscopeManager, ITileLayerManager tileLayerManager, 
            IServiceFactory serviceFactory, ITileLayer tileLayer, ILayerDataCache<LaAcquisitionParameters> tileLayerDataCache, 
            Guid pluginGuid)
            : base(serviceFactory, microscopeManager, tileLayer, tileLayerManager.GetLimits(tileLayer))
        {
            this.pluginGuid = pluginGuid;
            this.microscopeManager = microscopeManager;
            this.serviceFactory = serviceFactory;
            this.tileLayerDataCache = tileLayerDataCache;
            dialogService = serviceFactory.GetService<IDialogService>();
            applicationService = serviceFactory.GetService<IApplicationService>();
            selectionService = serviceFactory.GetService<ISelectionService>();
            systemLockService = serviceFactory.GetService<ISystemLockService>();
            dispatcherService = serviceFactory.GetService<IDispatcherService>();
            viewerObjectsService = serviceFactory.GetService<IViewerObjectsService>();

            // Only None is offered until UpdateAvailableFocusOptions runs with a microscope
            // manager.
            AvailableFocusOptions = new List<LaFocusOption> {LaFocusOption.None};

            // The second AutoFocusStepSize rule checks against this range of 50 nm to 500 µm; the
            // notification lets a bound view re-validate the step size against it.
            FocusStepSizeLimits = new Limits<Length>
            {
                Max = new Length(500, LinearUnit.Micrometers),
                Min = new Length(50, LinearUnit.Nanometers)
            };
            OnPropertyChanged("AutoFocusStepSize");

            // A fallback range of 1 to 15 mm, replaced further down by the microscope's own focus
            // limits when a microscope manager is present.
            FocusLimits = new Limits<Length>
            {
                Max = new Length(15.0, LinearUnit.Millimeters),
                Min = new Length(1.0, LinearUnit.Millimeters)
            };
            OnPropertyChanged("Focus");

            FocusMarkerPen = Pens.AliceBlue;
            FocusLabelBrush = Brushes.AliceBlue;

            // With no tile layer, LaAcquisitionParameters stays null, and the constructor skips
            // what reads it.
            if (tileLayer != null)
            {
                // Assigning through the property attaches acquisitionParameters_PropertyChanged to
                // the cached parameters object.
                LaAcquisitionParameters = tileLayerDataCache.GetOrCreateParameters(tileLayer);
                // Copies the layer's reference channel into the stitching index; that setter
                // writes it back to the layer only when the value differs.
                StitchingChannelIndex = CurrentTileLayer.ReferenceChannelIndex;
                // The focus point commands and the interpolated focus description read
                // WDInterpolationData members, so parameters without it get an empty object here.
                if (LaAcquisitionParameters.WDInterpolationData == null)
                {
                    LaAcquisitionParameters.WDInterpolationData = new LaWdInterpolationData();
                }
            }

            // The z-stack view model is created whether or not parameters exist, because Dispose
            // and UpdateState call into ZStackVM.
            ZStackVM = new ZStackConfigViewModel(microscopeManager, dialogService, LaAcquisitionParameters);
            ZStackVM.ErrorsChanged += ZStackVM_ErrorsChanged;

            // Runs before channels are loaded from the microscope. availableChannels is still
            // empty, so the Channels filter never evaluates its predicate (which reads
            // microscopeManager), and these calls only build text and stitching choices from the
            // saved parameters.
            ReadFocusOptionsFromLaAcquisitionParameters();
            ReadChannelsFromLaAcquisitionParameters();
            UpdateShadingCorrectionDescription();

            // Loads the stored step size into the field, so that the AutoFocusStepSize setter
            // compares new values against it.
            if (LaAcquisitionParameters != null)
            {
                autoFocusStepSize = LaAcquisitionParameters.AutoFocusStepSize;
            }

            // Job director and lock events all lead to the inherited Debounce call.
            jobDirector = serviceFactory.GetService<IJobDirector>();
            jobDirector.CurrentJobChanged += DebounceEventHandler;
            jobDirector.QueuedJobsChanged += DebounceEventHandler;
            jobDirector.StateChanged += DebounceEventHandler;
            systemLockService.IsLockedChanged += DebounceEventHandler;

            // Update the UI if needed when the microscope manager state changes.
            if (microscopeManager != null)
            {
                microscopeManager.CurrentCryoModeChanged += microscopeManager_CurrentCryoModeChanged;
                microscopeManager.IsConnectedChanged += microscopeManager_ConnectionStateChanged;
                microscopeManager.LiveSteamIsRunningChanged += laMicroscopeManager_LiveSteamIsRunningChanged;
                microscopeManager.AvailableFocusOptionsChanged += microscopeManager_AvailableFocusOptionsChanged;

                // First loads the focus options, then the channel view models, copying exposure,
                // intensity and contrast method from the saved channels. Last come the auto-focus
                // choices, which depend on the channels just loaded.
                UpdateAvailableFocusOptions();

                LoadChannelsFromMicroscope(true);
                RefreshAvailableFocusChannels();

                // Both lists are kept as the microscope manager returns them; without a manager
                // they stay empty.
                availableObjectives = microscopeManager.AvailableObjectives;
                currentAcquisitionModeOptions = microscopeManager.AvailableAcquisitionModes;

                // Replaces the 1–15 mm fallback with the microscope's range, converted to Length.
                FocusLimits = new Limits<Length>
                {
                    Max = microscopeManager.FocusLimits.Max.ToRendarioType(),
                    Min = microscopeManager.FocusLimits.Min.ToRendarioType()
                };

            }

            if (LaAcquisitionParameters != null)
            {
                // Must run after AvailableObjectives is filled, because the lookup searches that
                // list. If no objective matches, the CurrentObjective setter ignores the null and
                // nothing changes.
                ReadCurrentObjectiveFromLaAcquisitionParameters();
                CurrentAcquisitionMode = LaAcquisitionParameters.AcquisitionMode;
            }

            // Locks the tile horizontal field width before the first state update.
            TileHFWLocked = true;
            UpdateState();
            CreateValidationRules();
        }

        /// <summary>
        /// The setter moves the PropertyChanged subscription from the old parameters object to the
        /// new one, so only the current object drives this view model. Assigning the same instance
        /// does nothing, and assigning null, as Dispose does, only detaches.
        /// </summary>
        private LaAcquisitionParameters LaAcquisitionParameters
        {
            get { return laAcquisitionParameters; }
            set
            {
                if (laAcquisitionParameters != value)
                {
                    if (laAcquisitionParameters != null)
                    {
                        laAcquisitionParameters.PropertyChanged -= acquisitionParameters_PropertyChanged;
                    }
                    laAcquisitionParameters = value;
                    if (laAcquisitionParameters != null)
                    {
                        laAcquisitionParameters.PropertyChanged += acquisitionParameters_PropertyChanged;
                    }
                }
            }
        }

        /// <summary>
        /// Starts from the microscope's focus options. Any z-stack option other than NoAdjustment
        /// writes None as the current option and offers only None; for example, options [None,
        /// Fixed, AutoFocus] with a z-stack option set become [None].
        /// </summary>
        private void UpdateAvailableFocusOptions()
        {
            var focusOptions = new List<LaFocusOption>(microscopeManager.AvailableFocusOptions);
            if (laAcquisitionParameters != null && laAcquisitionParameters.ZStackOption != ZStackOption.NoAdjustment)
            {
                CurrentFocusOption = LaFocusOption.None;
                // The following line is kind of an odd construct, but this is what we have to do because of the
                // odd way this gets used to generate the UI options
                focusOptions = new List<LaFocusOption> { LaFocusOption.None };
            }
            AvailableFocusOptions = focusOptions;
        }

        private void CreateValidationRules()
        {
            // Each rule's predicate returns true when the value is valid.
            Rules.Add("AutoFocusStepSize",
                () => "Focus step size value is not valid",
                () => AutoFocusStepSize != null);

            // Passes when either limit is missing; otherwise the step must lie in the inclusive
            // range, so 50 nm and 500 µm pass and 10 nm fails.
            Rules.Add("AutoFocusStepSize",
                () => "Focus step size value is not valid",
                () => FocusStepSizeLimits.Max == null || FocusStepSizeLimits.Min == null ||
                      (AutoFocusStepSize <= FocusStepSizeLimits.Max && AutoFocusStepSize >= FocusStepSizeLimits.Min));

            Rules.Add("Focus",
                () => "Focus value is not valid",
                () => Focus != null);

            // The message is built when it is requested, so it reflects the microscope's range
            // once that has replaced the fallback.
            Rules.Add("Focus",
                () => String.Format("Focus must be between {0} and {1}", FocusLimits.Min.ToString("0.00"), FocusLimits.Max.ToString("0.00")),
                () => Focus != null && FocusLimits.Max != null && FocusLimits.Min != null && Focus <= FocusLimits.Max && Focus >= FocusLimits.Min);
        }

        /// <summary>
        /// The microscope manager raises this when its option list changes; the z-stack restriction
        /// is then applied again to the new list.
        /// </summary>
        void microscopeManager_AvailableFocusOptionsChanged(object sender, EventArgs<IList<LaFocusOption>> e)
        {
            UpdateAvailableFocusOptions();
        }

        /// <summary>
        /// Clean up used controls
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Base disposal runs first. The handlers are then detached so that the services and
            // the microscope manager no longer hold this view model through their events.
            base.Dispose(disposing);
            if (disposing)
            {
                // Removes the working-distance interpolation overlay from the viewer.
                HideWDInterpolation(viewerObjectsService);
                
                ZStackVM.ErrorsChanged -= ZStackVM_ErrorsChanged;
                ZStackVM.Dispose();

                jobDirector.CurrentJobChanged -= DebounceEventHandler;
                jobDirector.QueuedJobsChanged -= DebounceEventHandler;
                jobDirector.StateChanged -= DebounceEventHandler;
                systemLockService.IsLockedChanged -= DebounceEventHandler;

                if (microscopeManager != null)
                {
                    microscopeManager.CurrentCryoModeChanged -= microscopeManager_CurrentCryoModeChanged;
                    microscopeManager.IsConnectedChanged -= microscopeManager_ConnectionStateChanged;
                    microscopeManager.LiveSteamIsRunningChanged -= laMicroscopeManager_LiveSteamIsRunningChanged;
                    microscopeManager.AvailableFocusOptionsChanged -= microscopeManager_AvailableFocusOptionsChanged;
                }
                // The property setter detaches acquisitionParameters_PropertyChanged from the
                // parameters object.
                LaAcquisitionParameters = null;
            }
        }

        /// <summary>
        /// Recomputes whether shading correction is allowed for the selected visible channels, then
        /// resets the saved choice to None when it is not. UpdateStateCompleted is raised at the
        /// end even when there is no tile layer.
        /// </summary>
        protected override void UpdateState()
        {
            base.UpdateState();
            if (CurrentTileLayer != null)
            {
                ZStackVM.CanEditAcquisitionParameters = CanEditAcquisitionParameters;

                // The flag starts false and only turns true when at least one visible channel is
                // selected and every selected one can be corrected. For example, selected channels
                // A (correctable) and B (not) give the list [B], the flag false and a description
                // ending in "B".
                ShadingCorrectionEnabled = false;
                if (microscopeManager != null && microscopeManager.ShadingCorrectionSupported && CanEditAcquisitionParameters)
                {
                    // When the microscope lacks support or editing is disabled, this branch is
                    // skipped and the list keeps the names from the last pass.
                    shadingCorrectionDisallowedChannels.Clear();
                    if (Channels.Where(item => item.Selected).ToList().Count > 0)
                    {
                        ShadingCorrectionEnabled = true;
                        foreach (ChannelViewModel item in Channels)
                        {
                            if (item.Selected && !microscopeManager.CanCorrectAcquisitionChannel(item.Name))
                            {
                                shadingCorrectionDisallowedChannels.Add(item.Name);
                                ShadingCorrectionEnabled = false;
                            }
                        }
                    }
                    // The flag's setter rebuilds the text only when the flag changes, so the text
                    // is rebuilt here from the full list.
                    UpdateShadingCorrectionDescription();
                }

                // Must follow the flag update, because it reads ShadingCorrectionEnabled to decide
                // whether the saved choice may stay.
                EnsureCorrectShadingCorrection();

                // Lets a bound view re-read the channel selection message after the selection may
                // have changed.
                OnPropertyChanged("ChannelError");
            }

            UpdateStateCompleted?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler UpdateStateCompleted;

        /// <summary>
        /// Keeps the stitching index in step when the tile layer's reference channel is changed
        /// elsewhere. The index setter writes back to the layer, and its equality check ends the
        /// round trip there.
        /// </summary>
        protected override void OnCurrentTileLayerPropertyChanged(string propertyName)
        {
            base.OnCurrentTileLayerPropertyChanged(propertyName);

            if (propertyName.Equals("ReferenceChannelIndex"))
            {
                StitchingChannelIndex = CurrentTileLayer.ReferenceChannelIndex;
            }
        }

        /// <summary>
        /// The notification is marshalled through the dispatcher service rather than raised on the
        /// event's thread.
        /// </summary>
        void microscopeManager_ConnectionStateChanged(object sender, EventArgs e)
        {
            dispatcherService.BeginInvoke(() =>
                {
                    OnPropertyChanged("ShadingCorrectionEnabled");
                });
        }

        /// <summary>
        /// The cryo mode decides which channels Channels returns, so the whole state is recomputed,
        /// through the dispatcher.
        /// </summary>
        void microscopeManager_CurrentCryoModeChanged(object sender, EventArgs e)
        {
            dispatcherService.BeginInvoke(UpdateState);
        }

        /// <summary>
        /// Any parameter change rebuilds the focus text, the channel text and the shading
        /// description. A ZStackOption change first applies the focus-option restriction again, so
        /// the text rebuilt after it already shows the forced None.
        /// </summary>
        void acquisitionParameters_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("ZStackOption"))
            {
                UpdateAvailableFocusOptions();
            }
            ReadFocusOptionsFromLaAcquisitionParameters();
            ReadChannelsFromLaAcquisitionParameters();
            UpdateShadingCorrectionDescription();
            Debounce();
        }

        /// <summary>
        /// Job director and lock service events share this handler.
        /// </summary>
        private void DebounceEventHandler(object sender, EventArgs e)
        {
            // Update visibility and IsEnabled properties.
            Debounce();
        }

        /// <summary>
        /// Runs on any property change of a channel view model: the selection and channel settings
        /// are copied into the parameters, and the auto-focus choices are rebuilt.
        /// </summary>
        void ChannelPropertyChanged(object sender, EventArgs eventArgs)
        {
            UpdateLaAcquisitionChannels();
            RefreshAvailableFocusChannels();
        }

        /// <summary>
        /// Auto focus is enabled only while the live stream runs and the system is not locked.
        /// </summary>
        void laMicroscopeManager_LiveSteamIsRunningChanged(object sender, EventArgs<bool> e)
        {
            UpdateAutoFocusEnabled();
        }

        /// <summary>
        /// False only for the EnergyFiltered acquisition mode; EnsureCorrectShadingCorrection
        /// resets the choice to None whenever this is false.
        /// </summary>
        public bool ShadingCorrectionAvailable { get
            {
                return CurrentAcquisitionMode != LaAcquisitionMode.EnergyFiltered;
            } 
        }

        public string ShadingCorrectionDescription {
            get { return shadingCorrectionDescription; }
            set
            {
                if (shadingCorrectionDescription != value)
                {
                    shadingCorrectionDescription = value;
                    OnPropertyChanged("ShadingCorrectionDescription");
                }
            }
        }

        /// <summary>
        /// Only code in this class can set the flag, and UpdateState is what changes it. A change
        /// rebuilds the description before notifying.
        /// </summary>
        public bool ShadingCorrectionEnabled
        {
            get { return shadingCorrectionEnabled; }
            private set
            {
                if (shadingCorrectionEnabled != value)
                {
                    shadingCorrectionEnabled = value;
                    UpdateShadingCorrectionDescription();
                    OnPropertyChanged("ShadingCorrectionEnabled");
                }
            }
        }

        /// <summary>
        /// When correction is not allowed, the text lists the disallowed channels separated by
        /// commas: for [A, B] it ends in "A, B", and an empty list leaves only the prefix. Each
        /// append goes through the property setter, so the view is notified at each step. When
        /// correction is allowed, the text names the saved choice.
        /// </summary>
        private void UpdateShadingCorrectionDescription()
        {
            // Update the shading correction description.
            if (!ShadingCorrectionEnabled)
            {
                ShadingCorrectionDescription = "Shading correction not valid with the following channel(s): ";
                var addComma  = false;
                foreach (var channelName in shadingCorrectionDisallowedChannels)
                {
                    if (addComma)
                    {
                        ShadingCorrectionDescription += ", ";
                    }
                    ShadingCorrectionDescription += channelName;
                    addComma = true;
                }
            }
            else if (laAcquisitionParameters != null)
            {
                // Any choice other than Corrected or Both, including None, reads as "None".
                switch (laAcquisitionParameters.ShadingCorrectionChoice)
                {
                    case ShadingCorrectionSaveChoice.Corrected:
                        ShadingCorrectionDescription = "Corrected";
                        break;
                    case ShadingCorrectionSaveChoice.Both:
                        ShadingCorrectionDescription = "Both";
                        break;
                    default:
                        ShadingCorrectionDescription = "None";
                        break;

                }
            }
        }

        /// <summary>
        /// Reads true only for Corrected, so a Both choice shows as unchecked. Writing false stores
        /// None, which also replaces Both.
        /// </summary>
        public bool UseShadingCorrection
        {
            get { return LaAcquisitionParameters.ShadingCorrectionChoice == ShadingCorrectionSaveChoice.Corrected; }
            set
            {
                LaAcquisitionParameters.ShadingCorrectionChoice = value ? ShadingCorrectionSaveChoice.Corrected : ShadingCorrectionSaveChoice.None;
                OnPropertyChanged("UseShadingCorrection");
            }
        }

        /// <summary>
        /// Writes None only when correction is not valid, so a Corrected or Both choice stays while
        /// it is; either way the view re-reads UseShadingCorrection.
        /// </summary>
        private void EnsureCorrectShadingCorrection()
        {
            //limit usage of shading correction well when it will not be valid
            if (ShadingCorrectionEnabled && ShadingCorrectionAvailable)
            {
                // The stored choice is kept; only the view is told to re-read it.
                OnPropertyChanged("UseShadingCorrection");
            }
            else
            {
                // Writes None through the setter, discarding a Corrected or Both choice.
                UseShadingCorrection = false;
            }
        }

        /// <summary>
        /// The getter looks the objective up from the stored immersion and magnification on every
        /// read and returns null when nothing matches. The setter ignores null.
        /// </summary>
        public LaObjective CurrentObjective
        {
            get
            {
                return CreateObjectiveFromParameters();
            }
            set
            {
                if (value != null)
                {
                    // Must run before immersion and magnification are overwritten. It reads
                    // CurrentObjective as the old objective, and after the writes below that
                    // lookup would return the new one and give a ratio of 1.
                    UpdateHFWFromNewObjective(value);

                    LaAcquisitionParameters.ObjectiveImmersion = value.Immersion;
                    LaAcquisitionParameters.ObjectiveMagnification = value.Magnification;

                    // Step sizes are refreshed from the new objective only while the microscope is
                    // connected; otherwise the previous list stays.
                    UpdateAutoFocusStepSizes(value);

                    OnPropertyChanged("CurrentObjective");
                }
            }
        }

        /// <summary>
        /// Converts each objective z step, given in meters, to a Length and assigns the whole list
        /// at once, so the AvailableFocusSteps setter can keep the selection at the same position.
        /// </summary>
        private void UpdateAutoFocusStepSizes(LaObjective objective)
        {
            if (microscopeManager != null && microscopeManager.IsConnected)
            {
                var steps = new List<LaFocusStepSize>();
                foreach (var step in objective.ZSteps)
                {
                    steps.Add(new LaFocusStepSize(new Length(step.Meters, LinearUnit.Meters)));
                }
                AvailableFocusSteps = steps;
            }
        }

        public IList<LaObjective> AvailableObjectives
        {
            get { return availableObjectives; }
        }

        public IList<LaAcquisitionMode> CurrentAcquisitionModeOptions
        {
            get { return currentAcquisitionModeOptions; }
        }

        /// <summary>
        /// Reads and writes the mode on the parameters, so it expects parameters to exist. A change
        /// re-filters Channels, rewrites the saved channel list from the newly visible channels,
        /// rebuilds the auto-focus choices and then makes sure one channel is selected.
        /// </summary>
        public LaAcquisitionMode CurrentAcquisitionMode
        { 
            get {return LaAcquisitionParameters.AcquisitionMode;}
            set
            {
                if (value != LaAcquisitionParameters.AcquisitionMode)
                {
                    LaAcquisitionParameters.AcquisitionMode = value;
                    OnPropertyChanged("CurrentAcquisitionMode");
                    OnPropertyChanged("ShadingCorrectionAvailable");
                    OnPropertyChanged("Channels");
                    // Channels of the previous mode are not in the filtered list, so this drops
                    // them from the saved channel list.
                    UpdateLaAcquisitionChannels();
                    RefreshAvailableFocusChannels();
                    // Any PropertyChanged the newly selected channel raises reaches
                    // ChannelPropertyChanged, which rewrites the saved channel list again.
                    EnsureOneChannelSelected();
                }
            }
        }

        /// <summary>
        /// Collection (for UI user)
        /// </summary>
        public IList<ChannelViewModel> Channels
        {
            get
            {
                // A channel shows when it belongs to the current acquisition mode and its cryo
                // flags share at least one bit with the microscope's current cryo mode. A new list
                // is built on every read, holding the same channel view model instances, so
                // IndexOf on it still finds them.
                var channels  = availableChannels
                    .Where(channel => channel.AcquisitionMode == CurrentAcquisitionMode &&
                                      (microscopeManager.CurrentCryoMode & channel.CryoOption) != CryoOption.None);
                return channels.ToList();
            }
        }

        /// <summary>
        /// Declares a minimum of 1 for data-annotation validation; without parameters the getter
        /// returns 0.
        /// </summary>
        [Range(1, int.MaxValue, ErrorMessage = "Time Series Loop value must be at least 1.")]
        public int TimeFrames
        {
            get { return LaAcquisitionParameters?.TimeFrames ?? 0; }
            set
            {
                if (LaAcquisitionParameters != null)
                {
                    LaAcquisitionParameters.TimeFrames = value;
                }
                OnPropertyChanged("TimeFrames");
            }
        }

        /// <summary>
        /// The interval is stored on the parameters as milliseconds and wrapped in a new Dwell on
        /// each read. A null value is not stored, but the notification is still raised.
        /// </summary>
        public Dwell TimeInterval
        {
            get
            {
                return LaAcquisitionParameters != null ? new Dwell(LaAcquisitionParameters.TimeIntervalMS, TimeUnit.MilliSeconds) : null;
            }
            set
            {
                if (LaAcquisitionParameters != null)
                {
                    if(value != null)
                        LaAcquisitionParameters.TimeIntervalMS = value.GetValue(TimeUnit.MilliSeconds);
                }
                OnPropertyChanged("TimeInterval");
            }
        }

        public Limits<Length> FocusStepSizeLimits { get; }

        /// <summary>
        /// The command is created on first read and reused afterwards; the three focus point
        /// commands below work the same way.
        /// </summary>
        public RelayCommand SetFixedFocusCommand
        {
            get
            {
                if (setFixedFocusCommand == null)
                {
                    setFixedFocusCommand = new RelayCommand(param => SetFixedFocus());
                }
                return setFixedFocusCommand;
            }
        }
        /// <summary>
        /// Copies the microscope's current focus into Focus only when parameters exist and the
        /// microscope is connected; otherwise Focus is left unchanged.
        /// </summary>
        private void SetFixedFocus()
        {
            if (LaAcquisitionParameters != null && microscopeManager != null && microscopeManager.IsConnected)
            {
                Focus = microscopeManager.CurrentFocus.ToRendarioType();
            }
        }

        public ZStackConfigViewModel ZStackVM { get; private set; }

        public RelayCommand SetFocus1Command
        {
            get
            {
                if (setFocus1Command == null)
                {
                    setFocus1Command = new RelayCommand(param => SetFocusPoint1());
                }
                return setFocus1Command;
            }
        }

        public RelayCommand SetFocus2Command
        {
            get
            {
                if (setFocus2Command == null)
                {
                    setFocus2Command = new RelayCommand(param => SetFocusPoint2());
                }
                return setFocus2Command;
            }
        }

        public RelayCommand SetFocus3Command
        {
            get
            {
                if (setFocus3Command == null)
                {
                    setFocus3Command = new RelayCommand(param => SetFocusPoint3());
                }
                return setFocus3Command;
            }
        }
        
        /// <summary>
        /// These flags check only the distance, while the interpolated description counts
        /// positions; the point commands always set or clear both together.
        /// </summary>
        public bool FocusPoint1Set
        {
            get { return LaAcquisitionParameters.WDInterpolationData != null && LaAcquisitionParameters.WDInterpolationData.Point1Distance.HasValue; }
        }
        public bool FocusPoint2Set
        {
            get { return LaAcquisitionParameters.WDInterpolationData != null && LaAcquisitionParameters.WDInterpolationData.Point2Distance.HasValue; }
        }
        public bool FocusPoint3Set
        {
            get { return LaAcquisitionParameters.WDInterpolationData != null && LaAcquisitionParameters.WDInterpolationData.Point3Distance.HasValue; }
        }


        /// <summary>
        /// Toggles point 1: a set point is cleared, and an unset one takes the microscope's current
        /// focus and stage position. The overlay is redrawn either way. Points 2 and 3 below follow
        /// the same steps.
        /// </summary>
        private void SetFocusPoint1()
        {
            if (LaAcquisitionParameters != null)
            {
                if (FocusPoint1Set)
                {
                    LaAcquisitionParameters.WDInterpolationData.Point1Distance = null;
                    LaAcquisitionParameters.WDInterpolationData.Point1Position = null;
                }
                else
                {
                    LaAcquisitionParameters.WDInterpolationData.Point1Distance = microscopeManager.CurrentFocus;
                    LaAcquisitionParameters.WDInterpolationData.Point1Position = microscopeManager.CurrentStagePosition;
                }

                ShowWDInterpolation(viewerObjectsService, LaAcquisitionParameters.WDInterpolationData, CurrentTileLayer);
            }
        }

        private void SetFocusPoint2()
        {
            if (LaAcquisitionParameters != null)
            {
                if (FocusPoint2Set)
                {
                    LaAcquisitionParameters.WDInterpolationData.Point2Distance = null;
                    LaAcquisitionParameters.WDInterpolationData.Point2Position = null;

                }
                else
                {
                    LaAcquisitionParameters.WDInterpolationData.Point2Distance = microscopeManager.CurrentFocus;
                    LaAcquisitionParameters.WDInterpolationData.Point2Position = microscopeManager.CurrentStagePosition;

                }

                ShowWDInterpolation(viewerObjectsService, LaAcquisitionParameters.WDInterpolationData, CurrentTileLayer);
            }
        }

        private void SetFocusPoint3()
        {
            if (LaAcquisitionParameters != null)
            {
                if (FocusPoint3Set)
                {
                    LaAcquisitionParameters.WDInterpolationData.Point3Distance = null;
                    LaAcquisitionParameters.WDInterpolationData.Point3Position = null;

                }
                else
                {
                    LaAcquisitionParameters.WDInterpolationData.Point3Distance = microscopeManager.CurrentFocus;
                    LaAcquisitionParameters.WDInterpolationData.Point3Position = microscopeManager.CurrentStagePosition;

                }
                ShowWDInterpolation(viewerObjectsService, LaAcquisitionParameters.WDInterpolationData, CurrentTileLayer);
            }
        }

        /// <summary>
        /// Recomputed from the live stream and lock state whenever the live stream event fires.
        /// </summary>
        private void UpdateAutoFocusEnabled()
        {
            AutoFocusEnabled = microscopeManager.LiveStreamIsRunning && !systemLockService.IsLocked;
        }

        public bool AutoFocusEnabled
        {
            get { return autoFocusEnabled; }
            set
            {
                if (autoFocusEnabled != value)
                {
                    autoFocusEnabled = value;
                    OnPropertyChanged("AutoFocusEnabled");
                }
            }
        }

        #region Focus
        /// <summary>
        /// The setter writes the option first. If Focus still equals Length.Empty and the option
        /// needs a focus value, it tries to take one from the microscope before rebuilding the
        /// description.
        /// </summary>
        public LaFocusOption CurrentFocusOption
        {
            get { return LaAcquisitionParameters.FocusOption; }
            set
            {
                LaAcquisitionParameters.FocusOption = value;

                if (Focus.Equals(Length.Empty))
                {
                    //if needed, set sensible fixed focus value
                    if (value == LaFocusOption.Fixed || value == LaFocusOption.AutoFocus || value == LaFocusOption.SingleAutoFocus)
                    {
                        SetFixedFocus();
                    }
                }

                // Rebuilds the description and shows or hides the interpolation overlay to match
                // the new option.
                ReadFocusOptionsFromLaAcquisitionParameters();
                OnPropertyChanged("CurrentFocusOption");
            }
        }


        public IList<LaFocusOption> AvailableFocusOptions
        {
            get { return availableFocusOptions; }
            set
            {
                if (availableFocusOptions != value)
                {
                    availableFocusOptions = value;
                    OnPropertyChanged("AvailableFocusOptions");
                }
            }
        }

        /// <summary>
        /// Selecting a step by Guid writes its size to both the field and the parameters. A Guid
        /// with no match, such as Guid.Empty, changes only the selection and leaves the size as it
        /// was.
        /// </summary>
        public Guid CurrentFocusStepGuid
        {
            get { return currentFocusStepGuid; }
            set
            {
                if (currentFocusStepGuid != value)
                {
                    currentFocusStepGuid = value;
                    OnPropertyChanged("CurrentFocusStepGuid");
                    LaFocusStepSize step = null;
                    if (AvailableFocusSteps != null)
                    {
                        step = AvailableFocusSteps.FirstOrDefault(obj => obj.Guid == currentFocusStepGuid);
                    }
                    if (step != null)
                    {
                        autoFocusStepSize = step.Step;
                        LaAcquisitionParameters.AutoFocusStepSize = step.Step;
                        OnPropertyChanged("AutoFocusStepSize");
                    }
                }
            }
        }

        /// <summary>
        /// Size of a step to be taken away from focus point to score focus.
        /// </summary>
        public Length AutoFocusStepSize
        {
            get
            {
                if (LaAcquisitionParameters == null) return autoFocusStepSize;
                return LaAcquisitionParameters.AutoFocusStepSize;
            }
            set
            {
                // The change check compares with the field, which the constructor loaded from the
                // parameters. A null value is kept in the field but not written to the parameters.
                if (autoFocusStepSize != value)
                {
                    autoFocusStepSize = value;
                    if (autoFocusStepSize != null)
                    {
                        LaAcquisitionParameters.AutoFocusStepSize = autoFocusStepSize;
                    }
                    OnPropertyChanged("AutoFocusStepSize");

                    if (AvailableFocusSteps != null && autoFocusStepSize != null)
                    {
                        // The matching Guid is written to the field rather than through
                        // CurrentFocusStepGuid, whose setter would write the size to the
                        // parameters a second time.
                        var stepGuid = AvailableFocusSteps.FirstOrDefault(obj => obj.Step == autoFocusStepSize);
                        if (stepGuid != null)
                        {
                            currentFocusStepGuid = stepGuid.Guid;
                        }else
                        {
                            currentFocusStepGuid = Guid.Empty;
                        }
                    }else
                    {
                        currentFocusStepGuid = Guid.Empty;
                    }
                    OnPropertyChanged("CurrentFocusStepGuid");

                }
            }
        }

        /// <summary>
        /// Keeps the selection at the same position when the list is replaced. For example, with 1
        /// µm selected from the default list (index 2) and a new list of four steps, the third new
        /// step is selected and becomes the step size. A new list of two steps, or an old size
        /// missing from the old list, sets the selection to Guid.Empty and leaves the size
        /// unchanged.
        /// </summary>
        public IList<LaFocusStepSize> AvailableFocusSteps
        {
            get { return availableFocusSteps; }
            set
            {
                if (availableFocusSteps != value)
                {
                    Length previousStep = null;
                    int index = -1;
                    if (autoFocusStepSize != null)
                    {
                        previousStep = autoFocusStepSize;
                        // Searches the old list, which has not been replaced yet. With no match,
                        // IndexOf is given null and returns -1.
                        var currentStep = AvailableFocusSteps.FirstOrDefault(obj => obj.Step == previousStep);
                        index = AvailableFocusSteps.IndexOf(currentStep);
                    }
                    availableFocusSteps = value;
                    OnPropertyChanged("AvailableFocusSteps");
                    if (availableFocusSteps != null && index >= 0)
                    {
                        if (index < availableFocusSteps.Count)
                        {
                            CurrentFocusStepGuid = availableFocusSteps[index].Guid;
                        }
                        else
                        {
                            CurrentFocusStepGuid = Guid.Empty;
                        }
                    }
                    else
                    {
                        CurrentFocusStepGuid = Guid.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// RefreshAvailableFocusChannels replaces this with a new collection each time rather than
        /// changing it in place.
        /// </summary>
        public ObservableCollection<ChannelViewModel> AvailableAutoFocusChannels
        {
            get { return availableAutoFocusChannels; }
            set
            {
                if (availableAutoFocusChannels != value)
                {
                    availableAutoFocusChannels = value;
                    OnPropertyChanged("AvailableAutoFocusChannels");
                }
            }
        }
        
        public ChannelViewModel AutoFocusChannel
        {
            get
            {
                // The saved value is an index into the filtered Channels list, not into the
                // auto-focus list. An index outside that list, including -1, yields null, and a
                // change of mode or cryo mode can make the same index point at a different
                // channel.
                if (LaAcquisitionParameters == null || Channels.Count <= LaAcquisitionParameters.AutoFocusChannel || LaAcquisitionParameters.AutoFocusChannel < 0) { return null; }
                return Channels[LaAcquisitionParameters.AutoFocusChannel];
            }
            set
            {
                // A channel not in Channels gives IndexOf -1; that value is stored and later reads
                // back as null.
                if (LaAcquisitionParameters.AutoFocusChannel != Channels.IndexOf(value))
                {
                    LaAcquisitionParameters.AutoFocusChannel = Channels.IndexOf(value);
                    OnPropertyChanged("AutoFocusChannel");
                }
            }
        }

        public Limits<Length> FocusLimits { get; }

        /// <summary>
        /// Stage focus in Meters.
        /// </summary>
        public Length Focus
        {
            // Null when there are no parameters; the setter expects parameters to exist.
            get { return LaAcquisitionParameters?.Focus; }
            set
            {
                if (LaAcquisitionParameters.Focus != value)
                {
                    LaAcquisitionParameters.Focus = value;
                    OnPropertyChanged("Focus");
                }
            }
        }
        #endregion
        
        #region Acquisition Parameters
        /// <summary>
        /// Rebuilds the saved channel list from the selected channels of the filtered list, copying
        /// name, exposure, intensity and contrast method. Selected channels hidden by the mode or
        /// cryo mode are left out, and without parameters nothing happens.
        /// </summary>
        private void UpdateLaAcquisitionChannels()
        {
            if (LaAcquisitionParameters != null)
            {
                List<ChannelParameters> channelParamList = new List<ChannelParameters>();
                foreach (var channel in Channels)
                {
                    if (channel.Selected && channel.AcquisitionMode == CurrentAcquisitionMode)
                    {
                        ChannelParameters channelParams = new ChannelParameters()
                        {
                            Name = channel.Name,
                            Exposure = channel.Exposure,
                            Intensity = channel.Intensity,
                            ContrastEnhancementMethod = channel.ContrastEnhancementMethod

                        };
                        channelParamList.Add(channelParams);
                    }
                }
                LaAcquisitionParameters.Channels = channelParamList;
            }
        }
        #endregion

        #region Focus Options
        /// <summary>
        /// Builds the focus text from the stored option, formatting focus and step sizes with
        /// "#.##". The interpolation overlay is shown only for the interpolated option and hidden
        /// otherwise, including when there are no parameters. An option outside the handled values
        /// throws NotSupportedException.
        /// </summary>
        private void ReadFocusOptionsFromLaAcquisitionParameters()
        {
            var showInterpolation = false;
            if (LaAcquisitionParameters != null)
            {
                switch (LaAcquisitionParameters.FocusOption)
                {
                    case LaFocusOption.Fixed:
                        FocusOptionDescription = String.Format("Fixed: {0}",
                            LaAcquisitionParameters.Focus.ToString("#.##"));
                        break;
                    case LaFocusOption.AutoFocus:
                        FocusOptionDescription = String.Format("Auto Focus{2}{0}{2}{1} step",
                            LaAcquisitionParameters.Focus.ToString("#.##"),
                            LaAcquisitionParameters.AutoFocusStepSize.ToString("#.##"), Environment.NewLine);
                        break;
                    case LaFocusOption.SingleAutoFocus:
                        FocusOptionDescription = String.Format("Single Auto Focus{2}{0}{2}{1} step",
                            LaAcquisitionParameters.Focus.ToString("#.##"),
                            LaAcquisitionParameters.AutoFocusStepSize.ToString("#.##"), Environment.NewLine);
                        break;
                    case LaFocusOption.InterpolateWfwDistance:
                        // Points are counted by their stored positions; with points 1 and 3 set,
                        // the text reads "Interpolated", a line break, then "2 point(s) set".
                        var numPoints = 0;
                        if (LaAcquisitionParameters.WDInterpolationData != null)
                        {
                            if (LaAcquisitionParameters.WDInterpolationData.Point1Position.HasValue)
                            {
                                numPoints += 1;
                            }
                            if (LaAcquisitionParameters.WDInterpolationData.Point2Position.HasValue)
                            {
                                numPoints += 1;
                            }
                            if (LaAcquisitionParameters.WDInterpolationData.Point3Position.HasValue)
                            {
                                numPoints += 1;
                            }
                        }
                        FocusOptionDescription = String.Format("Interpolated{1}{0} point(s) set", numPoints, Environment.NewLine);

                        showInterpolation = true;
                        break;
                    case LaFocusOption.None:
                        FocusOptionDescription = "None";
                        break;
                    default:
                        throw new NotSupportedException("Unknown focus option: " + LaAcquisitionParameters.FocusOption);
                }
            }
            // Runs even without parameters, so the auto-focus choices always follow the current
            // channel selection.
            RefreshAvailableFocusChannels();
            if (showInterpolation)
            {
                ShowWDInterpolation(viewerObjectsService, LaAcquisitionParameters.WDInterpolationData, CurrentTileLayer);
            }
            else
            {
                HideWDInterpolation(viewerObjectsService);
            }
        }

        /// <summary>
        /// Offers the selected visible channels for auto focus. If the saved index picks no
        /// channel, the first selected channel is chosen: Channels [A unselected, B selected] with
        /// a saved index of 5 gives null, so B is chosen and index 1 is saved. With nothing
        /// selected, the saved index is left alone.
        /// </summary>
        private void RefreshAvailableFocusChannels()
        {
            var autoFocusChannels = new ObservableCollection<ChannelViewModel>();
            foreach(var channel in Channels) {
                if (channel.Selected) autoFocusChannels.Add(channel);
            }
            AvailableAutoFocusChannels = autoFocusChannels;
            if (AutoFocusChannel == null && autoFocusChannels.Count > 0)
            {
                AutoFocusChannel = autoFocusChannels[0];
            }
        }

        public string FocusOptionDescription
        {
            get { return focusOptionDescription; }
            set
            {
                if (focusOptionDescription != value)
                {
                    focusOptionDescription = value;
                    OnPropertyChanged("FocusOptionDescription");
                }
            }
        }
        #endregion

        #region Channels
        /// <summary>
        /// Rebuilds the channel text and stitching choices from the saved channel list, one name
        /// per line. It then marks each visible channel view model as selected when a saved channel
        /// has its name. Saved channels A and B give the text A, a line break, B, and the choices
        /// [A, B].
        /// </summary>
        private void ReadChannelsFromLaAcquisitionParameters()
        {
            if (LaAcquisitionParameters != null)
            {
                var tempStitchingChoices = new List<string>();
                // The Channel Description.
                var channelDescriptionTemp = string.Empty;
                var totalChannels = 0;
                foreach (var channelParameter in LaAcquisitionParameters.Channels)
                {
                    if (totalChannels > 0)
                    {
                        channelDescriptionTemp += Environment.NewLine;
                    }
                    channelDescriptionTemp += channelParameter.Name;
                    tempStitchingChoices.Add(channelParameter.Name);
                    totalChannels++;
                }
                ChannelDescription = channelDescriptionTemp;
                StitchingChannelChoices = tempStitchingChoices;
                // A negative reference index is reset before it is copied into the stitching
                // index.
                if (CurrentTileLayer.ReferenceChannelIndex < 0)
                {
                    CurrentTileLayer.ReferenceChannelIndex = 0; //first one defaults to 0, which is same as Maps
                }
                StitchingChannelIndex = CurrentTileLayer.ReferenceChannelIndex;

                foreach (var channelViewModel in Channels)
                {
                    // The handler is detached while Selected changes, so syncing the selection
                    // from the parameters cannot call ChannelPropertyChanged and write the channel
                    // list back in the middle of the read. It is attached again right after.
                    channelViewModel.PropertyChanged -= ChannelPropertyChanged;
                    if (LaAcquisitionParameters.Channels.FirstOrDefault(chan => chan.Name == channelViewModel.Name) != null)
                    {
                        channelViewModel.Selected = true;
                    }
                    else
                    {
                        channelViewModel.Selected = false;
                    }
                    channelViewModel.PropertyChanged += ChannelPropertyChanged;
                }
            }
        }

        public string ChannelDescription
        {
            get { return channelDescription; }
            set
            {
                if (channelDescription != value)
                {
                    channelDescription = value;
                    OnPropertyChanged("ChannelDescription");
                }
            }
        }

        #endregion

        public IList<string> StitchingChannelChoices
        {
            get { return stitchingChannelChoices; }
            set
            {
                if (stitchingChannelChoices != value)
                {
                    stitchingChannelChoices = value;
                    OnPropertyChanged("StitchingChannelChoices");
                }
            }
        }
        /// <summary>
        /// Writes through to the tile layer's ReferenceChannelIndex; the equality check also stops
        /// the echo coming back through OnCurrentTileLayerPropertyChanged.
        /// </summary>
        public int StitchingChannelIndex
        {
            get { return stitchingChannelIndex; }
            set
            {
                if (stitchingChannelIndex != value)
                {
                    stitchingChannelIndex = value;
                    if (CurrentTileLayer != null)
                    {
                        CurrentTileLayer.ReferenceChannelIndex = stitchingChannelIndex;
                    }
                    OnPropertyChanged("StitchingChannelIndex");
                }
            }
        }

        #region Objective

        /// <summary>
        /// Re-selects the stored objective through the CurrentObjective setter, which also
        /// refreshes the step sizes. Because the old and new objectives are the same entry, the HFW
        /// ratio is 1 and the width is unchanged. Nothing happens without a stored immersion or
        /// when no objective matches.
        /// </summary>
        private void ReadCurrentObjectiveFromLaAcquisitionParameters()
        {
            var mag = LaAcquisitionParameters.ObjectiveMagnification;
            var immersion = LaAcquisitionParameters.ObjectiveImmersion;
            if (immersion != null)
            {
                var choice = AvailableObjectives
                    .FirstOrDefault(obj => obj.Immersion == immersion.Value && obj.Magnification.Equals(mag));

                CurrentObjective = choice;
            }
        }

        /// <summary>
        /// Matches the immersion exactly and compares the magnification with Equals against the
        /// objective's magnification string. Returns null without parameters, without a stored
        /// immersion, or when nothing matches.
        /// </summary>
        private LaObjective CreateObjectiveFromParameters()
        {
            if (LaAcquisitionParameters != null)
            {
                if (LaAcquisitionParameters.ObjectiveImmersion != null)
                {
                    var mag = LaAcquisitionParameters.ObjectiveMagnification;
                    var immersion = LaAcquisitionParameters.ObjectiveImmersion.Value;
                    var selectedObjective = AvailableObjectives
                        .FirstOrDefault(objective => objective.Immersion == immersion && objective.Magnification.Equals(mag));
                    return selectedObjective;
                }
            }
            return null;
        }

        #endregion

        /// <summary>
        /// Rebuilds the channel view models without copying exposure, intensity or contrast method
        /// from the parameters, so those keep what the ChannelViewModel constructor gives them
        /// while the saved selection is kept. The base class then applies its own settings. Any
        /// exception is logged and reported through the dialog service instead of propagating.
        /// </summary>
        protected override void ApplySettingsFromMicroscope()
        {
            try
            {
                availableChannels.Clear();
                LoadChannelsFromMicroscope(false);
                base.ApplySettingsFromMicroscope();
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception caught in ApplySettingsFromMicroscope.", "InternalError", "TileSetEditViewModel", ex);
                dialogService.ShowUnexpectedError("Unable to apply microscope settings.", ex);
            }
        }

        /// <summary>
        /// Selection comes from the saved channel list by name whether or not the flag is set; the
        /// flag only decides whether saved exposure, intensity and contrast method overwrite the
        /// new view model's values. Each view model is attached to ChannelPropertyChanged only
        /// after its values are set, so loading does not write back to the parameters.
        /// </summary>
        private void LoadChannelsFromMicroscope(bool loadFromAcquisitionParameters)
        {
            if (microscopeManager.AvailableAcquisitionChannels != null)
            {
                foreach (IAcquisitionChannel channel in microscopeManager.AvailableAcquisitionChannels)
                {
                    var channelVM = new ChannelViewModel(channel);
                    if (LaAcquisitionParameters != null)
                    {
                        var selectedChannel = LaAcquisitionParameters.Channels.FirstOrDefault(chan => chan.Name == channelVM.Name);
                        if (selectedChannel != null)
                        {
                            channelVM.Selected = true;
                            if (loadFromAcquisitionParameters)
                            {
                                channelVM.Exposure = selectedChannel.Exposure;
                                channelVM.Intensity = selectedChannel.Intensity;
                                channelVM.ContrastEnhancementMethod = selectedChannel.ContrastEnhancementMethod;
                            }
                        }
                    }
                    channelVM.PropertyChanged += ChannelPropertyChanged;
                    availableChannels.Add(channelVM);

                }
            }
        }

        /// <summary>
        /// Looks only at visible channels; if none is selected, the first visible one is selected.
        /// </summary>
        private void EnsureOneChannelSelected()
        {
            if (Channels.Count > 0)
            {
                var nothingSelected = Channels.All(item => !item.Selected);
                if (nothingSelected)
                {
                    Channels[0].Selected = true;
                }
            }
        }

        /// <summary>
        /// Rescales the tile HFW by the old magnification over the new one. For example, going from
        /// 10 to 40 gives a ratio of 0.25, so an HFW of 400 µm becomes 100 µm.
        /// </summary>
        private void UpdateHFWFromNewObjective(LaObjective newObjective)
        {
            if (CurrentObjective != null)
            {
                // Magnification is a string parsed with the current culture; Double.Parse throws
                // if it is not numeric. CurrentObjective resolves to null when the stored
                // immersion and magnification match no available objective, as on a new tile
                // set, and then there is no old magnification to rescale from.
                var oldMagnification = Double.Parse(CurrentObjective.Magnification);
                var newMagnification = Double.Parse(newObjective.Magnification);
                var ratio = oldMagnification / newMagnification;
                TileSetLockFieldsVm.TileHfw = TileSetLockFieldsVm.TileHfw * ratio;
            }
        }

        #region Validation
        /// <summary>
        /// An empty string means the selection is valid; UpdateState raises a notification for this
        /// property after each recompute.
        /// </summary>
        public string ChannelError
        {
            get
            {
                // the purpose of this is to implicitly identify channel selection as an error, almost like additional validation
                var channel = Channels.FirstOrDefault(item=>item.Selected);
                if (channel == null)
                {
                    return ("At least one acquisition channel must be selected.");
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Publishes the combined error list for this tile layer whenever the z-stack view model's
        /// errors change.
        /// </summary>
        void ZStackVM_ErrorsChanged(object sender, EventArgs args)
        {
            if (CurrentTileLayer != null)
            {
                eventAggregator.PublishOnCurrentThread(new ValidationUpdated(CurrentTileLayer.Guid, this.GetAllErrors()));
            }
        }
        /// <summary>
        /// Union merges the base errors with the z-stack errors and drops duplicates, so a message
        /// reported by both appears once.
        /// </summary>
        public List<string> GetAllErrors()
        {
            return ZStackVM == null ? base.GetAllErrors() : base.GetAllErrors().Union(ZStackVM.GetAllErrors()).ToList();
        }
        #endregion
    }
}
