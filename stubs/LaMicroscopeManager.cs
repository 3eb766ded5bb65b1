// Stand-in for the LA instrument: LaMicroscopeManager is a simulated microscope that keeps its state
// in memory, with its acquisition channels, live-imaging source and navigation camera. Each Set call
// changes that state and raises the matching event; actions with nothing to read back are recorded
// in Actions. The host's part connects and disconnects it.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.La.Interfaces;
using Rendario.Types;
using Maps.Plugins.Interfaces;
using Length = Rendario.Applications.Perseus.Base.Types.Length;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    public class LaMicroscopeManager : ILaMicroscopeManager, ILaMicroscopeSettings
    {
        private readonly List<string> actions = new List<string>();
        private bool isConnected;
        private IList<string> predefinedExperiments = new List<string> { "Overview_Scan", "Time_Lapse" };
        private IList<LaFocusOption> availableFocusOptions = Enum.GetValues(typeof(LaFocusOption)).Cast<LaFocusOption>().ToList();
        private CryoOption currentCryoMode = CryoOption.Ambient;

        public LaMicroscopeManager()
        {
            AvailableObjectives = new List<LaObjective>
            {
                new LaObjective("10", Immersion.Air, new DisplayColor(System.Drawing.Color.Yellow), Micrometers(1, 5, 10)),
                new LaObjective("40", Immersion.Oil, new DisplayColor(System.Drawing.Color.LightBlue), Micrometers(0.2, 0.5, 1))
            };
            CurrentObjective = AvailableObjectives[0];
            Channels = new List<SimulatedAcquisitionChannel>
            {
                new SimulatedAcquisitionChannel("DAPI", System.Drawing.Color.Blue, LaAcquisitionMode.Default, CryoOption.Ambient | CryoOption.Cryo, false),
                new SimulatedAcquisitionChannel("GFP", System.Drawing.Color.Green, LaAcquisitionMode.Default, CryoOption.Ambient, false),
                new SimulatedAcquisitionChannel("Brightfield", System.Drawing.Color.White, LaAcquisitionMode.Default, CryoOption.Ambient | CryoOption.Cryo, true),
                new SimulatedAcquisitionChannel("Energy filtered", System.Drawing.Color.Orange, LaAcquisitionMode.EnergyFiltered, CryoOption.Ambient, false)
            };
            SetAcquisitionChannel(this, Channels[0]);
            LiveImaging = new SimulatedLiveImagingSource(this);
            NavCam = new SimulatedNavCam(this);
        }

        /// <summary>Read and written by the main menu; applies to every manager.</summary>
        public static bool SparseTilesViaPrivateEngine { get; set; }

        /// <summary>What the instrument was asked to do, in order.</summary>
        public List<string> Actions
        {
            get { lock (actions) return new List<string>(actions); }
        }

        public SimulatedLiveImagingSource LiveImaging { get; }

        public SimulatedNavCam NavCam { get; }

        public bool IsConnected
        {
            get { return isConnected; }
            set
            {
                if (isConnected != value)
                {
                    isConnected = value;
                    IsConnectedChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler IsConnectedChanged;

        public IList<CustomButtonDescription> CustomButtons { get; set; } = new List<CustomButtonDescription>
        {
            new CustomButtonDescription { Tag = 1, ToolTip = "Lamp on/off" },
            new CustomButtonDescription { Tag = 2, ToolTip = "Open shutter" }
        };

        public void PressCustomButton(int tag)
        {
            if (CustomButtons.All(button => button.Tag != tag))
            {
                throw new ArgumentException("The instrument has no custom button " + tag);
            }
            Record("PressCustomButton " + tag);
        }

        public IEnumerable<InfoBoardDescription> InfoBoards { get; set; } = new List<InfoBoardDescription>
        {
            new InfoBoardDescription { Tag = 1, Label = "Stage", Active = true },
            new InfoBoardDescription { Tag = 2, Label = "Vacuum", Active = true }
        };

        public event EventHandler<InfoBoardChangedEventArgs> InfoBoardChanged;

        /// <summary>The instrument writes a message on one of its boards.</summary>
        public void PostInfoBoardMessage(int tag, string message)
        {
            InfoBoardChanged?.Invoke(this, new InfoBoardChangedEventArgs(tag, message));
        }

        public IList<LaObjective> AvailableObjectives { get; }

        public LaObjective CurrentObjective { get; private set; }

        public event EventHandler<EventArgs<LaObjective>> CurrentObjectiveChanged;

        /// <summary>The immersion that the queued jobs were set up with, or null when none is queued.</summary>
        public Immersion? QueuedImmersion { get; set; }

        public bool CheckConsistentImmersionInQueue(Immersion immersion) => QueuedImmersion == null || QueuedImmersion == immersion;

        public void SetCurrentObjective(object sender, LaObjective objective)
        {
            CurrentObjective = objective;
            CurrentObjectiveChanged?.Invoke(sender, new EventArgs<LaObjective>(objective));
        }

        public List<SimulatedAcquisitionChannel> Channels { get; }

        public IEnumerable<IAcquisitionChannel> AvailableAcquisitionChannels => Channels;

        public IAcquisitionChannel CurrentAcquisitionChannel { get; private set; }

        public event EventHandler<EventArgs<IAcquisitionChannel>> CurrentAcquisitionChannelChanged;

        public void SetAcquisitionChannel(object sender, IAcquisitionChannel channel)
        {
            CurrentAcquisitionChannel = channel;
            foreach (var each in Channels)
            {
                each.IsActive = each == channel;
            }
            CurrentAcquisitionChannelChanged?.Invoke(sender, new EventArgs<IAcquisitionChannel>(channel));
        }

        public IList<LaAcquisitionMode> AvailableAcquisitionModes { get; } = new List<LaAcquisitionMode> { LaAcquisitionMode.Default, LaAcquisitionMode.EnergyFiltered };

        public LaAcquisitionMode CurrentAcquisitionMode => CurrentAcquisitionChannel?.AcquisitionMode ?? LaAcquisitionMode.Default;

        public CryoOption CurrentCryoMode
        {
            get { return currentCryoMode; }
            set
            {
                currentCryoMode = value;
                CurrentCryoModeChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler CurrentCryoModeChanged;

        public Limits<Length> FocusLimits { get; } = new Limits<Length> { Min = Length.FromMeters(1e-3), Max = Length.FromMeters(20e-3) };

        public Limits<Length> FocusStepSizeLimits { get; } = new Limits<Length> { Min = Length.FromMeters(50e-9), Max = Length.FromMeters(500e-6) };

        public Length CurrentFocus { get; private set; } = Length.FromMeters(10e-3);

        public event EventHandler<EventArgs<Length>> CurrentFocusChanged;

        public void SetCurrentFocus(object sender, Length focus)
        {
            if (focus.Meters < FocusLimits.Min.Meters || focus.Meters > FocusLimits.Max.Meters)
            {
                throw new ArgumentOutOfRangeException(nameof(focus), "Focus is outside the instrument's limits.");
            }
            CurrentFocus = focus;
            CurrentFocusChanged?.Invoke(sender, new EventArgs<Length>(focus));
        }

        public Length FocusStepSize { get; private set; } = Length.FromMeters(1e-6);

        public void SetFocusStepSize(Length stepSize)
        {
            FocusStepSize = stepSize;
            FocusStepSizeChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler FocusStepSizeChanged;

        /// <summary>Half the finest focus step of the current objective, sampling its depth of field twice.</summary>
        public Length GetNyquistZStep() => Length.FromMeters(CurrentObjective.ZSteps.Min(step => step.Meters) / 2);

        public void StartAutofocus(object sender)
        {
            if (!LiveStreamIsRunning)
            {
                throw new InvalidOperationException("Autofocus needs the live stream.");
            }
            Record("StartAutofocus");
        }

        public Position CurrentStagePosition { get; set; }

        public bool LiveStreamIsRunning { get; private set; }

        public event EventHandler<EventArgs<bool>> LiveSteamIsRunningChanged;

        internal void SetLiveStream(bool running)
        {
            if (running && !IsConnected)
            {
                throw new InvalidOperationException("The instrument is not connected.");
            }
            LiveStreamIsRunning = running;
            LiveSteamIsRunningChanged?.Invoke(this, new EventArgs<bool>(running));
        }

        public void ApplyTileSetDefinition(object sender, ITileLayer tileLayer)
        {
            Record("ApplyTileSetDefinition " + tileLayer.Guid);
        }

        public void ApplyMicroscopeSettings(ITileLayer tileLayer)
        {
            Record("ApplyMicroscopeSettings " + tileLayer.Guid);
        }

        public FeatureSupport FeatureSupport { get; set; } = new FeatureSupport(true);

        public IList<string> PredefinedExperiments
        {
            get { return predefinedExperiments; }
            set
            {
                predefinedExperiments = value;
                PredefinedExperimentsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public IEnumerable<string> GetPredefinedExperiments() => PredefinedExperiments;

        public void EditPredefinedExperiment(string experimentName)
        {
            if (!PredefinedExperiments.Contains(experimentName))
            {
                throw new ArgumentException("No predefined experiment " + experimentName);
            }
            Record("EditPredefinedExperiment " + experimentName);
        }

        public event EventHandler PredefinedExperimentsChanged;

        public bool HasInterlock { get; set; } = true;

        public void ResetInterlock()
        {
            if (!HasInterlock)
            {
                throw new InvalidOperationException("The instrument has no interlock.");
            }
            Record("ResetInterlock");
        }

        public bool ShadingCorrectionSupported { get; set; } = true;

        /// <summary>Shading is corrected on fluorescence channels, not on transmitted light.</summary>
        public bool CanCorrectAcquisitionChannel(string channelName) => Channels.Any(channel => channel.Name == channelName && !channel.IsTransmittedLight);

        public IEnumerable<LaFocusOption> AvailableFocusOptions
        {
            get { return availableFocusOptions; }
            set
            {
                availableFocusOptions = value.ToList();
                AvailableFocusOptionsChanged?.Invoke(this, new EventArgs<IList<LaFocusOption>>(availableFocusOptions));
            }
        }

        public event EventHandler<EventArgs<IList<LaFocusOption>>> AvailableFocusOptionsChanged;

        internal void Record(string action)
        {
            lock (actions) actions.Add(action);
        }

        private static IEnumerable<Length> Micrometers(params double[] values) => values.Select(value => Length.FromMeters(value * 1e-6)).ToList();
    }

    public class SimulatedAcquisitionChannel : IAcquisitionChannel
    {
        private bool isActive;
        private Dwell exposure = new Dwell(100, TimeUnit.MilliSeconds);
        private Percentage intensity = new Percentage(50);
        private ContrastEnhancementMethod contrastEnhancementMethod;
        private ushort pixelMin;
        private ushort pixelMax = ushort.MaxValue;

        public SimulatedAcquisitionChannel(string name, System.Drawing.Color color, LaAcquisitionMode mode, CryoOption cryo, bool transmittedLight)
        {
            Name = name;
            Color = new DisplayColor(color);
            AcquisitionMode = mode;
            Cryo = cryo;
            IsTransmittedLight = transmittedLight;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; }

        public DisplayColor Color { get; }

        public bool CanTLContrast => IsTransmittedLight;

        public bool IsActive
        {
            get { return isActive; }
            internal set { Set(ref isActive, value, nameof(IsActive)); }
        }

        public bool IsTransmittedLight { get; }

        public LaAcquisitionMode AcquisitionMode { get; }

        public CryoOption Cryo { get; }

        public Limits<Percentage> IntensityLimits { get; } = new Limits<Percentage> { Min = new Percentage(1), Max = new Percentage(100) };

        public Limits<Dwell> ExposureLimits { get; } = new Limits<Dwell> { Min = new Dwell(1, TimeUnit.MilliSeconds), Max = new Dwell(10000, TimeUnit.MilliSeconds) };

        public Dwell Exposure { get { return exposure; } set { Set(ref exposure, value, nameof(Exposure)); } }

        public Percentage Intensity { get { return intensity; } set { Set(ref intensity, value, nameof(Intensity)); } }

        public ContrastEnhancementMethod ContrastEnhancementMethod { get { return contrastEnhancementMethod; } set { Set(ref contrastEnhancementMethod, value, nameof(ContrastEnhancementMethod)); } }

        public ushort PixelMin { get { return pixelMin; } set { Set(ref pixelMin, value, nameof(PixelMin)); } }

        public ushort PixelMax { get { return pixelMax; } set { Set(ref pixelMax, value, nameof(PixelMax)); } }

        private void Set<T>(ref T field, T value, string propertyName)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>The instrument's live stream.</summary>
    public class SimulatedLiveImagingSource : ILiveImagingSource
    {
        private readonly LaMicroscopeManager manager;

        public SimulatedLiveImagingSource(LaMicroscopeManager manager)
        {
            this.manager = manager;
        }

        public bool IsRunning => manager.LiveStreamIsRunning;

        public void Start() => manager.SetLiveStream(true);

        public void Stop() => manager.SetLiveStream(false);
    }

    /// <summary>The navigation camera; an acquisition completes at once, failing while Fault is set.</summary>
    public class SimulatedNavCam : INavCamAcquisition
    {
        private readonly LaMicroscopeManager manager;

        public SimulatedNavCam(LaMicroscopeManager manager)
        {
            this.manager = manager;
        }

        public event EventHandler<NavCamAcquisitionCompleteEventArgs> NavCamAcquisitionComplete;

        public bool IsAvailable { get; set; } = true;

        /// <summary>The camera's fault, or null when it works.</summary>
        public string Fault { get; set; }

        public void AcquireNavCamImage()
        {
            manager.Record("AcquireNavCamImage");
            NavCamAcquisitionComplete?.Invoke(this, new NavCamAcquisitionCompleteEventArgs(Fault == null, Fault));
        }
    }
}
