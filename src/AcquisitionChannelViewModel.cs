/*
 * Presents one acquisition channel to the UI: most properties read straight from the wrapped
 * IAcquisitionChannel, and writes go through range checks before reaching it. The channel's
 * PropertyChanged events are relayed, renaming the three whose view-model names differ. Activation
 * drives expansion, so an active channel shows its settings. Selecting runs on a thread-pool
 * thread and asks the microscope manager to make this channel the acquisition channel, with any
 * error logged and shown in a dialog. The step commands move intensity or exposure by one unit,
 * clamp to the channel's own limits and then assign through the checked setters.
 */
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.LA.Manager;
using Rendario.Types;
using Maps.Common.Utils.Logging;
using Maps.Common.Various;
using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using System.Windows.Media;

namespace Rendario.Applications.Perseus.Plugin.LA.ViewModels
{
    public class AcquisitionChannelViewModel : ViewModelBase
    {
        private readonly IAcquisitionChannel acquisitionChannel;
        private readonly ILaMicroscopeManager laMicroscopeManager;
        private readonly IDialogService dialogService;

        /// <summary>
        /// Computed once from the channel colour when the view model is built.
        /// </summary>
        private Color textColor;
        private bool isEnabled;
        private bool isActive;
        private bool isExpanded;
        private RelayCommand selectedCommand;

        private ICommand incrementIntensityCommand;
        private ICommand decrementIntensityCommand;
        private ICommand incrementExposureTimeCommand;
        private ICommand decrementExposureTimeCommand;
        /// <summary>
        /// Inclusive bounds applied by the ExposureTime and Intensity setters: 1 ms to 3600000 ms,
        /// and 1% to 100%. They are separate from the channel's own ExposureLimits and
        /// IntensityLimits, which only the step commands use.
        /// </summary>
        private Limits<Dwell> exposureLimits = new Limits<Dwell>() { Min = new Dwell("1 ms"), Max = new Dwell("3600000 ms") };
        private Limits<Percentage> intensityLimits = new Limits<Percentage>() { Min = new Percentage("1%"), Max = new Percentage("100%") };
        /// <summary>
        /// Each intensity step moves by one percent and each exposure step by one millisecond.
        /// </summary>
        private readonly Percentage intensityStep = new Percentage(1);
        private readonly Dwell exposureStep = new Dwell(1, TimeUnit.MilliSeconds);

        public AcquisitionChannelViewModel(IAcquisitionChannel acquisitionChannel, ILaMicroscopeManager laMicroscopeManager, IDialogService dialogService)
        {
            this.dialogService = dialogService;
            this.acquisitionChannel = acquisitionChannel;
            // Assigned through the property so IsExpanded starts out matching the channel's state;
            // an inactive channel leaves both false.
            IsActive = acquisitionChannel.IsActive;
            this.textColor = ColorUtilities.DetermineTextColor(acquisitionChannel.Color);
            this.laMicroscopeManager = laMicroscopeManager;
            // Keeps the UI in step with changes made to the channel from elsewhere.
            this.acquisitionChannel.PropertyChanged += acquisitionChannel_PropertyChanged;
        }

        private void acquisitionChannel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Exposure, PixelMin and PixelMax are raised under this class's ExposureTime,
            // MinPixelValue and MaxPixelValue names; every other name, such as Intensity or Color,
            // is raised unchanged.
            switch (e.PropertyName)
            {
                case nameof(IAcquisitionChannel.IsActive):
                    // Goes through the setter so expansion follows activation here too.
                    IsActive = acquisitionChannel.IsActive;
                    break;
                case nameof(IAcquisitionChannel.Exposure):
                    OnPropertyChanged(nameof(ExposureTime));
                    break;
                case nameof(IAcquisitionChannel.PixelMin):
                    OnPropertyChanged(nameof(MinPixelValue));
                    break;
                case nameof(IAcquisitionChannel.PixelMax):
                    OnPropertyChanged(nameof(MaxPixelValue));
                    break;
                default:
                    OnPropertyChanged(e.PropertyName);
                    break;
            }
        }

        public string Name
        {
            get
            {
                return acquisitionChannel.Name; 
            }
        }

        public bool IsTransmittedLight
        {
            get
            {
                return acquisitionChannel.IsTransmittedLight;
            }
        }

        public Color Color
        {
            get
            {
                return acquisitionChannel.Color;
            }
        }

        public Color TextColor
        {
            get
            {
                return this.textColor;
            }
        }

        /// <summary>
        /// Gets or sets whether this channel can be selected and its settings changed.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                return this.isEnabled;
            }
            set
            {
                if (this.isEnabled != value)
                {
                    this.isEnabled = value;
                    OnPropertyChanged(nameof(IsEnabled));
                }
            }
        }

        /// <summary>
        /// Gets or sets whether this is a selected channel: one of those used for image acquisition.
        /// </summary>
        public bool IsActive
        {
            get
            {
                return this.isActive;
            }
            set
            {
                if (this.isActive != value)
                {
                    isActive = value;
                    // Activating a channel expands it and deactivating collapses it; expansion can
                    // still be changed on its own afterwards.
                    IsExpanded = isActive;
                    OnPropertyChanged(nameof(IsActive));
                }
            }
        }

        /// <summary>
        /// Is this channel expanded? Showing all its settings or not?
        /// </summary>
        public bool IsExpanded
        {
            get
            {
                return isExpanded;
            }
            set
            {
                if (isExpanded != value)
                {
                    isExpanded = value;
                    OnPropertyChanged(nameof(IsExpanded));
                }
            }
        }

        /// <summary>
        /// What to do when clicking the channel.
        /// </summary>
        public RelayCommand SelectedCommand
        {
            get
            {
                if (this.selectedCommand == null)
                {
                    // Created on first access and then reused, so bindings get the same command
                    // each time.
                    selectedCommand = new RelayCommand(param =>
                    {
                        Select();
                    });
                }

                return this.selectedCommand;
            }
        }

        public void Select()
        {
            // The manager call runs on a thread-pool thread, so the caller, such as a UI click,
            // returns at once.
            ThreadPool.QueueUserWorkItem(Select);
        }

        private void Select(object o)
        {

            try
            {
                // Clicking an already active channel does nothing, and so does a missing manager.
                if (!IsActive && this.laMicroscopeManager != null)
                {
                    this.laMicroscopeManager.SetAcquisitionChannel(this, acquisitionChannel);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the manager is handled here instead of escaping the
                // thread-pool thread; it is logged and reported with the message text prefixed.
                var errorMessage = "Error setting acquisition channel: " + ex.Message;
                Log.WriteException(errorMessage, LogEntryCategory.InternalError, "AcquisitionChannelViewModel", ex);
                dialogService.ShowMessage("Error", errorMessage, MessageDialog.ButtonPreset.OK, MessageDialog.DialogIcon.Error);
            }
        }

        #region Settings

        /// <summary>
        /// Does this channel allow Contrast Enhancement?
        /// </summary>
        public bool CanTLContrast
        {
            get
            {
                return acquisitionChannel.CanTLContrast;
            }
        }

        public ContrastEnhancementMethod ContrastEnhancementMethod
        {
            get
            {
                return acquisitionChannel.ContrastEnhancementMethod;
            }
            set
            {
                // Compares against the channel's current value, so assigning the same method again
                // neither writes nor notifies.
                if (this.ContrastEnhancementMethod != value)
                {
                    acquisitionChannel.ContrastEnhancementMethod = value;
                    OnPropertyChanged(nameof(ContrastEnhancementMethod));
                }
            }
        }

        /// <summary>
        /// Offers every enum value, whatever CanTLContrast says.
        /// </summary>
        public IEnumerable<ContrastEnhancementMethod> AvailableContrastEnhancementMethods => Enum.GetValues(typeof(ContrastEnhancementMethod)).Cast<ContrastEnhancementMethod>();

        public Dwell ExposureTime
        {
            get
            {
                return acquisitionChannel.Exposure;
            }
            set
            {
                // A value equal to the current exposure returns before any check; otherwise null
                // or out-of-range input throws ValidationException and the channel keeps its old
                // exposure.
                if (this.ExposureTime != value)
                {
                    if (value == null)
                    {
                        throw new ValidationException("Input was not valid.");
                    }

                    // Both ends are allowed: exactly 1 ms or 3600000 ms passes.
                    if (value < exposureLimits.Min || value > exposureLimits.Max)
                    {
                        throw new ValidationException(String.Format("Exposure must be between {0} and {1}", exposureLimits.Min, exposureLimits.Max));
                    }

                    acquisitionChannel.Exposure = value;
                    OnPropertyChanged(nameof(ExposureTime));
                }
            }
        }

        public Percentage Intensity
        {
            get
            {
                return acquisitionChannel.Intensity;
            }
            set
            {

                // There is no equality check here, so every valid assignment writes to the channel
                // and raises a change notification, even when the value is unchanged.
                if (value == null)
                {
                    throw new ValidationException("Input was not valid.");
                }
                if (value < intensityLimits.Min || value > intensityLimits.Max)
                {
                    throw new ValidationException(String.Format("Intensity must be between {0} and {1}", intensityLimits.Min, intensityLimits.Max));
                }

                acquisitionChannel.Intensity = value;
                OnPropertyChanged(nameof(Intensity));
            }
        }

        /// <summary>
        /// Gets the command for incrementing the intensity.
        /// </summary>
        public ICommand IncrementIntensityCommand
        {
            get
            {
                if (this.incrementIntensityCommand == null)
                {
                    this.incrementIntensityCommand = new RelayCommand(param => this.IncrementIntensity());
                }
                return incrementIntensityCommand;
            }
        }

        private void IncrementIntensity()
        {
            // Example: 42% becomes 43%; if the channel's IntensityLimits.Max were 40%, 43% would
            // become 40%. The setter then applies its own 1% to 100% check and can throw
            // ValidationException, which nothing here catches.
            var value = Intensity + intensityStep;
            if (value > acquisitionChannel.IntensityLimits.Max)
            {
                value = acquisitionChannel.IntensityLimits.Max;
            }
            Intensity = value;
        }

        /// <summary>
        /// Gets the command for decrementing the intensity.
        /// </summary>
        public ICommand DecrementIntensityCommand
        {
            get
            {
                if (this.decrementIntensityCommand == null)
                {
                    this.decrementIntensityCommand = new RelayCommand(param => this.DecrementIntensity());
                }
                return decrementIntensityCommand;
            }
        }
        private void DecrementIntensity()
        {
            // Mirror of IncrementIntensity: one percent down, clamped to the channel's minimum,
            // then checked by the setter.
            var value = Intensity - intensityStep;
            if (value < acquisitionChannel.IntensityLimits.Min)
            {
                value = acquisitionChannel.IntensityLimits.Min;
            }
            Intensity = value;
        }


        /// <summary>
        /// Gets the command for incrementing the exposure time.
        /// </summary>
        public ICommand IncrementExposureTimeCommand
        {
            get
            {
                if (this.incrementExposureTimeCommand == null)
                {
                    this.incrementExposureTimeCommand = new RelayCommand(param => this.IncrementExposureTime());
                }
                return incrementExposureTimeCommand;
            }
        }

        private void IncrementExposureTime()
        {
            // Example: 10 ms becomes 11 ms, or the channel's ExposureLimits.Max if that is lower.
            // The setter's 1 ms to 3600000 ms check still applies afterwards, and its exception is
            // not caught here.
            var value = ExposureTime + exposureStep;
            if (value > acquisitionChannel.ExposureLimits.Max)
            {
                value = acquisitionChannel.ExposureLimits.Max;
            }
            ExposureTime = value;
        }

        /// <summary>
        /// Gets the command for decrementing the exposure time.
        /// </summary>
        public ICommand DecrementExposureTimeCommand
        {
            get
            {
                if (this.decrementExposureTimeCommand == null)
                {
                    this.decrementExposureTimeCommand = new RelayCommand(param => this.DecrementExposureTime());
                }
                return decrementExposureTimeCommand;
            }
        }
        private void DecrementExposureTime()
        {
            // One millisecond down, held at the channel's ExposureLimits.Min; a result below 1 ms
            // is then rejected by the setter.
            var value = ExposureTime - exposureStep;
            if (value < acquisitionChannel.ExposureLimits.Min)
            {
                value = acquisitionChannel.ExposureLimits.Min;
            }
            ExposureTime = value;
        }


        public ushort MinPixelValue
        {
            get
            {
                return acquisitionChannel.PixelMin;
            }
            set
            {
                // Passed to the channel as is, with only unchanged values skipped; the ushort type
                // limits it to 0 to 65535.
                if (acquisitionChannel.PixelMin != value)
                {
                    acquisitionChannel.PixelMin = value;
                    OnPropertyChanged(nameof(MinPixelValue));
                }
            }
        }

        public ushort MaxPixelValue
        {
            get
            {
                return acquisitionChannel.PixelMax;
            }
            set
            {
                if (acquisitionChannel.PixelMax != value)
                {
                    acquisitionChannel.PixelMax = value;
                    OnPropertyChanged(nameof(MaxPixelValue));
                }
            }
        }

        /// <summary>
        /// Gives code in the same assembly the wrapped channel itself.
        /// </summary>
        internal IAcquisitionChannel Channel => acquisitionChannel;

        #endregion


    }
}
